global using Xunit;
using System.Diagnostics;
using System.Globalization;

namespace MusicPlaylists.Tests;

/// <summary>A game folder of its own, and runs of the host with a script of commands on it.</summary>
public sealed class Game
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "musicplaylists-" + Guid.NewGuid().ToString("N"));
    public string Mod => Path.Combine(Dir, "BepInEx", "config", "MusicPlaylists");
    public string Library => Path.Combine(Mod, "music");
    public string Cfg => Path.Combine(Dir, "BepInEx", "config", "fentafen.musicplaylists.cfg");
    public string PlaylistsFile => Path.Combine(Mod, "playlists.txt");

    /// <summary>A silent 8 kHz mono .wav of the given length.</summary>
    public static void Wav(string path, float seconds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        int n = (int)(seconds * 8000);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + n); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
        w.Write("data"u8); w.Write(n); w.Write(Enumerable.Repeat((byte)128, n).ToArray());
    }

    public Game Song(string name, float seconds) { Wav(Path.Combine(Library, name), seconds); return this; }

    /// <summary>Playlist lines as PlaylistStore writes them: "Meadows on shuffle continuous: a.wav b.wav", volumes as "volume a.wav 1.5".</summary>
    public Game Playlists(params string[] specs)
    {
        Directory.CreateDirectory(Mod);
        var lines = new List<string>();
        foreach (string spec in specs)
        {
            if (spec.StartsWith("volume ")) { lines.Add(spec.Replace(' ', '\t')); continue; }
            string[] head = spec.Split(':')[0].Split(' ');
            string F(string flag) => head.Contains(flag) ? "1" : "0";
            lines.Add(string.Join('\t', "playlist", head[0], F("on"), F("shuffle"), F("continuous")));
            lines.AddRange(spec.Split(':')[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t => "track\t" + t));
        }
        File.WriteAllLines(PlaylistsFile, lines);
        return this;
    }

    /// <summary>The .cfg as the player left it: "[General]; Enabled = false".</summary>
    public Game Config(string settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        File.WriteAllText(Cfg, settings.Replace("; ", "\n"));
        return this;
    }

    /// <summary>Runs the host on this folder with the script, then quits; returns all it printed.</summary>
    public string Run(string script)
    {
        var host = Start();
        string head = host.Send(script);
        return head + host.Quit();
    }

    /// <summary>Starts the host on this folder, as the README's start command does.</summary>
    public HostProcess Start() => new(Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Host.World).Assembly.Location}\" --dir \"{Dir}\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true }));

    public sealed class HostProcess(Process p)
    {
        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Send(string commands)
        {
            p.StandardInput.WriteLine(commands + "\nwait 0");
            p.StandardInput.Flush();
            var output = new System.Text.StringBuilder();
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null && line != "> wait 0") output.AppendLine(line);
            return output.ToString();
        }

        public string Quit()
        {
            p.StandardInput.WriteLine("quit");
            p.StandardInput.Close();
            string rest = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Dispose();
            return rest;
        }
    }

    /// <summary>What the host printed for each use of the command, in order.</summary>
    public static List<string> Blocks(string output, string command) =>
        output.Split("\n> ").Skip(1).Where(b => b.StartsWith(command + "\n")).Select(b => b.Substring(command.Length + 1)).ToList();

    public record Source(string Clip, float Time, float Length, string State, float Volume, bool Muted);

    /// <summary>Each "music" block as object name -> its source.</summary>
    public static List<Dictionary<string, Source>> Music(string output) =>
        Blocks(output, "music").Select(b => b.Split('\n').Where(l => l.StartsWith("  ") && l.Contains('/')).ToDictionary(
            l => l.Trim().Split(':')[0],
            l =>
            {
                string[] f = l.Split(": ", 2)[1].Split(' ');
                string[] t = f[1].Split('/');
                float N(string s) => float.Parse(s, CultureInfo.InvariantCulture);
                return new Source(f[0], N(t[0]), N(t[1]), f[2], N(f[4]), f.Length > 5);
            })).ToList();

    /// <summary>The host's text for backspace, n times.</summary>
    public static string Erase(int n) => string.Concat(Enumerable.Repeat("\\b", n));

    /// <summary>A click on the Nth slider of a screen block where it gives value.</summary>
    public static string Slide(string screen, int n, float value, float min, float max)
    {
        string rect = screen.Split('\n').Where(l => l.StartsWith("  slider")).ElementAt(n - 1).Split(" @ ")[1];
        float[] r = rect.Replace('x', ',').Replace(' ', ',').Split(',').Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray();
        return string.Create(CultureInfo.InvariantCulture, $"clickat {r[0] + (value - min) / (max - min) * r[2]:0.0} {r[1] + r[3] / 2:0.0}");
    }

    public const string OpenWindow = "hub\nclick Music Playlists\n";
}
