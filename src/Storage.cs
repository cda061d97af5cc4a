using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace MusicPlaylists;

/* Папки мода и библиотека музыки: файлы копируются сюда и играют отсюда. */
public static class Storage
{
    private static readonly string[] AudioExtensions = { ".ogg", ".wav", ".mp3" };

    /// <summary>
    /// Under BepInEx/config rather than BepInEx/plugins, so updating the mod leaves the music alone.
    /// The plug-in makes it and its folders at start, so the window's every-frame reads touch no disk
    /// beyond the listing.
    /// </summary>
    public static string Root => Path.Combine(Paths.ConfigPath, "MusicPlaylists");

    public static string LibraryDir => Path.Combine(Root, "music");
    public static string ImportDir => Path.Combine(Root, "Import");

    public static string FullPath(string name) { return Path.Combine(LibraryDir, name.Replace('/', Path.DirectorySeparatorChar)); }
    public static bool Exists(string name) { return File.Exists(FullPath(name)); }
    public static long SizeOf(string name) { return Exists(name) ? new FileInfo(FullPath(name)).Length : 0; }

    private static bool IsAudio(string path) { return AudioExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()); }

    private static List<string> AudioIn(string dir, SearchOption depth)
    {
        // Sorted, so a list and an import go in the same order on every system.
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*", depth).Where(IsAudio).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
    }

    /// <summary>
    /// Library names are relative to LibraryDir, with '/' separators on every system.
    /// </summary>
    public static List<string> LibraryFiles()
    {
        string root = LibraryDir;
        return AudioIn(root, SearchOption.AllDirectories)
            .Select(f => f.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/')).ToList();
    }

    public static bool Delete(string name)
    {
        try
        {
            File.Delete(FullPath(name));
            return true;
        }
        catch (Exception e)
        {
            Plugin.Warn($"Cannot delete '{name}': {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Copies one audio file, or the audio files of a folder, into the library and returns their
    /// library names; a name already there is copied over. error is "empty", "notfound", "format",
    /// "noaudio" or an exception's message, and the files copied before a failure are still returned.
    /// </summary>
    public static List<string> Import(string path, out string error)
    {
        error = null;
        var added = new List<string>();
        path = path?.Trim();
        if (string.IsNullOrEmpty(path)) { error = "empty"; return added; }
        try
        {
            List<string> files;
            if (File.Exists(path)) files = new List<string> { path };
            else if (Directory.Exists(path)) files = AudioIn(path, SearchOption.TopDirectoryOnly);
            else { error = "notfound"; return added; }

            if (files.Count == 0) error = "noaudio";
            else if (!IsAudio(files[0])) error = "format";
            else
            {
                Directory.CreateDirectory(LibraryDir);
                foreach (string f in files)
                {
                    string name = Path.GetFileName(f);
                    File.Copy(f, FullPath(name), true);
                    added.Add(name);
                }
            }
        }
        catch (Exception e) { error = e.Message; }
        return added;
    }

    /// <summary>
    /// Moves what was dropped into the Import folder into the library.
    /// </summary>
    public static List<string> TakeFromImportFolder()
    {
        var taken = new List<string>();
        Directory.CreateDirectory(LibraryDir);
        foreach (string f in AudioIn(ImportDir, SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(f);
            try
            {
                // File.Move of .NET Framework cannot overwrite.
                File.Delete(FullPath(name));
                File.Move(f, FullPath(name));
                taken.Add(name);
            }
            catch (Exception e) { Plugin.Warn($"Cannot take '{name}': {e.Message}"); }
        }
        return taken;
    }

    public static void OpenFolder(string dir)
    {
        Directory.CreateDirectory(dir);
        Application.OpenURL(new Uri(dir).AbsoluteUri);
    }
}

/* Плейлисты на диске: один текстовый файл, строка на запись, поля через табуляцию. */
public static class PlaylistStore
{
    private static PlaylistDb _db;

    private static string FilePath => Path.Combine(Storage.Root, "playlists.txt");

    public static PlaylistDb Db => _db ??= Load();

    /// <summary>
    /// Writes db, makes it the live database and has the driver preload its tracks again.
    /// </summary>
    public static void Save(PlaylistDb db)
    {
        var lines = new List<string>();
        foreach (var p in db.playlists)
        {
            lines.Add(string.Join("\t", "playlist", p.biome, Flag(p.enabled), Flag(p.shuffle), Flag(p.continuous)));
            lines.AddRange(p.tracks.Select(t => "track\t" + t));
        }
        lines.AddRange(db.trackVolumes.Select(kv => "volume\t" + kv.Key + "\t" + kv.Value.ToString("R", CultureInfo.InvariantCulture)));
        File.WriteAllLines(FilePath, lines);
        _db = db;
        MusicDriver.MarkDirty();
    }

    private static string Flag(bool b) { return b ? "1" : "0"; }

    // Tracks belong to the playlist line above them; a line that does not parse is skipped.
    private static PlaylistDb Load()
    {
        var db = new PlaylistDb();
        if (!File.Exists(FilePath)) return db;
        Playlist current = null;
        foreach (string line in File.ReadAllLines(FilePath))
        {
            string[] f = line.Split('\t');
            if (f[0] == "playlist" && f.Length == 5)
                db.playlists.Add(current = new Playlist { biome = f[1], enabled = f[2] == "1", shuffle = f[3] == "1", continuous = f[4] == "1" });
            else if (f[0] == "track" && f.Length == 2 && current != null)
                current.tracks.Add(f[1]);
            else if (f[0] == "volume" && f.Length == 3 && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                db.trackVolumes[f[1]] = v;
        }
        return db;
    }
}
