/*
 * Runs one scenario for each job through the host as a user would. Each test builds a throwaway
 * game folder with Game, adding songs, playlists and config lines. It then drives the host with a
 * script of text commands such as wait, click, type, scroll, biome, music and screen. Results are
 * read from the printed output, from the per-source audio snapshots that Game.Music parses out of
 * each music command, from the control lists that Game.Blocks cuts out of each screen command, and
 * from the config and playlists files on disk. g.Run starts a host, runs the script and quits in
 * one go. g.Start keeps one host alive across several Send calls, and Quit ends it before the
 * files are read.
 */
using System.Text.RegularExpressions;

namespace MusicPlaylists.Tests;

/// <summary>One test a job of JOBS.md, through the host as the README starts it.</summary>
public class JobTests
{
    /// <summary>
    /// Each biome is expected to list its four time-of-day slots in the Job01 output, lower-cased.
    /// </summary>
    private static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };

    [Fact]
    public void Job01_TheGameLoadsThePlugin()
    {
        var g = new Game().Song("a.wav", 5).Playlists("Meadows on: a.wav");
        // The short wait lets the plugin load before the hub opens and the screen is printed.
        string o = g.Run("wait 0.1\nhub\nscreen");
        Assert.Contains("Bound to the game music. Checks: biome=ok baseArea=ok shelter=ok homeFire=ok dungeon=ok musicSlider=ok", o);
        foreach (string b in Biomes.Select(b => b.ToLowerInvariant()))
            Assert.Matches($"Biome \\w+: {b}_morning, {b}_day, {b}_evening, {b}_night", o);
        Assert.Contains("Library: 1 files, 1 playlists", o);
        Assert.Contains("Enabled = true", File.ReadAllText(g.Cfg));
        Assert.True(Directory.Exists(Path.Combine(g.Mod, "Import")));
        // Blocks(o, "screen")[0] is the control list printed by the first screen command.
        Assert.Contains("button \"Music Playlists\"", Game.Blocks(o, "screen")[0]);
    }

    [Fact]
    public void Job02_OpenAndCloseTheWindow()
    {
        // The window is opened, "<" goes back to the hub, then it is reopened, Shuffle is changed
        // on Meadows and Close is clicked; the last screen is taken after reopening.
        string o = new Game().Run(Game.OpenWindow + "music\nclick <\nscreen\nclick Music Playlists\nclick Meadows\nclick Shuffle\nclick Close\nmusic\n"
            + Game.OpenWindow + "screen");
        var music = Game.Blocks(o, "music");
        var screens = Game.Blocks(o, "screen");
        Assert.Contains("game input blocked: yes", music[0]);
        Assert.Contains("button \"Music Playlists\"", screens[0]);
        Assert.DoesNotContain("MUSIC", screens[0]);
        Assert.Contains("game input blocked: no", music[1]);
        // A change made before Close is still there when the window opens again, unlike Cancel in
        // Job07.
        Assert.Contains("toggle \"Shuffle\" = 1", screens[1]);
    }

    [Fact]
    public void Job03_GeneralSettingsAreStagedUntilApply()
    {
        var g = new Game();
        var host = g.Start();
        string screen = host.Send(Game.OpenWindow + "click General settings\nclick Mod enabled\nclick Show track name\nclick Play over other\n"
            + "click Change music right away\nscreen");
        // Moves sliders 1 to 3 of that screen to 45 on 0–300, 5 on 0–15 and 1.5 on 0–15, which
        // become PauseSeconds, FadeIn and FadeOut below.
        host.Send(Game.Slide(screen, 1, 45f, 0f, 300f) + "\n" + Game.Slide(screen, 2, 5f, 0f, 15f) + "\n" + Game.Slide(screen, 3, 1.5f, 0f, 15f));
        // Nothing has been written yet: general settings stay staged until Apply.
        Assert.Contains("Enabled = true", File.ReadAllText(g.Cfg));
        host.Send("click Apply");
        host.Quit();
        string cfg = File.ReadAllText(g.Cfg);
        foreach (string line in new[] { "Enabled = false", "ShowTrackName = false", "DuckOtherMods = false", "SwitchImmediately = false", "PauseSeconds = 45", "FadeIn = 5", "FadeOut = 1.5" })
            Assert.Contains(line, cfg);

        // A fresh host reads the saved values back into the page.
        screen = Game.Blocks(g.Run(Game.OpenWindow + "click General settings\nscreen"), "screen")[0];
        Assert.Contains("toggle \"Mod enabled\" = 0", screen);
        Assert.Contains("box \"45\"", screen);
        Assert.Contains("Music slider (Settings → Audio).  100%", screen);
        Assert.Contains("Folder: " + g.Mod, screen);
    }

    [Fact]
    public void Job04_TheLibrary()
    {
        var g = new Game().Playlists("Meadows on: a.wav", "Swamp: a.wav");
        string src = Path.Combine(g.Dir, "src");
        Game.Wav(Path.Combine(src, "a.wav"), 64);
        Game.Wav(Path.Combine(src, "album", "b.wav"), 1);
        Game.Wav(Path.Combine(src, "album", "c.wav"), 1);
        File.WriteAllText(Path.Combine(src, "notes.txt"), "x");
        Directory.CreateDirectory(Path.Combine(src, "empty"));
        // Erases erase characters, then types the path. Each count is the length of the path typed
        // before it: src + "/none" is src.Length + 5 characters, and "/notes.txt" adds 10. The
        // album import erases nothing after the successful a.wav import.
        string Import(string path, int erase) => $"click File or folder path\ntype {Game.Erase(erase)}{path}\nclick Import\nscreen\n";

        var host = g.Start();
        string o = host.Send(Game.OpenWindow + "click Library\nclick Import\nscreen\n" + Import(src + "/none", 0) + Import(src + "/notes.txt", src.Length + 5)
            + Import(src + "/empty", src.Length + 10) + Import(src + "/a.wav", src.Length + 6) + Import(src + "/album", 0)
            + "click Take from Import folder\nscreen\nclick Open Library folder\nclick Open Import folder\nclick x\nscreen\nclick Click again to delete\nscreen\n"
            + "click x\nwait 3.1\nclick x\n");
        var screens = Game.Blocks(o, "screen");
        // One message per screen, in script order: the empty field, a missing path, the .txt file,
        // the empty folder, a.wav, the two-file album and then Take from Import with an empty
        // Import folder.
        string[] messages = { "Paste a path first.", "Nothing found at this path.", "Only .ogg, .wav and .mp3 are supported.", "No .ogg / .wav / .mp3 in this folder.", "Imported: 1", "Imported: 2", "The Import folder is empty." };
        for (int i = 0; i < messages.Length; i++) Assert.Contains($"label \"{messages[i]}\"", screens[i]);
        Assert.Contains("label \"0.5 MB  ·  2 playlists\"", screens[6]);
        Assert.Contains($"Open URL: {new Uri(g.Library).AbsoluteUri}", o);
        Assert.Contains($"Open URL: {new Uri(Path.Combine(g.Mod, "Import")).AbsoluteUri}", o);
        // The first x only asks for confirmation; the click on "Click again to delete" then
        // deletes a.
        Assert.Contains("button \"Click again to delete\"", screens[7]);
        Assert.Contains("Deleted from library: a", screens[8]);
        Assert.False(File.Exists(Path.Combine(g.Library, "a.wav")));
        // Deleting a song also removes it from every playlist in the file.
        Assert.DoesNotContain("a.wav", File.ReadAllText(g.PlaylistsFile));
        // b.wav survives an x, a 3.1-second wait and another x, so a confirmation does not outlast
        // that wait.
        Assert.True(File.Exists(Path.Combine(g.Library, "b.wav")));

        Game.Wav(Path.Combine(g.Mod, "Import", "d.wav"), 1);
        Assert.Contains("Imported: 1", host.Send("click Take from Import folder\nscreen"));
        host.Quit();
        Assert.True(File.Exists(Path.Combine(g.Library, "d.wav")));
        // Take from Import moves the files: d.wav is in the library and the Import folder is left
        // empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(g.Mod, "Import")));
    }

    [Fact]
    public void Job05_Preview()
    {
        var g = new Game().Song("a.wav", 4).Song("b.wav", 30).Playlists("Meadows on: b.wav");
        File.WriteAllText(Path.Combine(g.Library, "broken.ogg"), "not audio");
        // a is 4 seconds long. It is previewed, then stopped with ||, then previewed again and
        // left to end during a 5-second wait, and then the third row, broken.ogg, is tried.
        string o = g.Run(Game.OpenWindow + "click Library\nwait 1\nclick >\nwait 0.2\nmusic\nscreen\nclick ||\nwait 0.05\nmusic\nclick >\nwait 5\nmusic\nclick > 3\nwait 0.2\nscreen");
        var music = Game.Music(o);
        var screens = Game.Blocks(o, "screen");
        Assert.Equal(("a", "playing"), (music[0]["MusicPlaylists_Preview"].Clip, music[0]["MusicPlaylists_Preview"].State));
        // While a preview plays, both the game music and the mod's player are muted.
        Assert.True(music[0]["_GameMain"].Muted && music[0]["MusicPlaylists_Player"].Muted);
        Assert.Contains("button \"||\"", screens[0]);
        // After a stop and after a preview runs out, nothing stays muted.
        foreach (var m in music.Skip(1))
        {
            Assert.Equal("stopped", m["MusicPlaylists_Preview"].State);
            Assert.False(m["_GameMain"].Muted || m["MusicPlaylists_Player"].Muted);
        }
        Assert.Contains("broken: cannot play", screens[1]);
    }

    [Fact]
    public void Job06_APlacesPage()
    {
        // Meadows holds a, b, a missing gone.wav and an unreadable bad.ogg, with the mod switched
        // off in the config.
        var g = new Game().Song("a.wav", 5).Song("b.wav", 5).Song("c.wav", 5).Playlists("Meadows on: a.wav b.wav gone.wav bad.ogg", "Swamp:")
            .Config("[General]; Enabled = false");
        File.WriteAllText(Path.Combine(g.Library, "bad.ogg"), "x");
        Game.Wav(Path.Combine(g.Dir, "d.wav"), 1);
        var host = g.Start();
        string o = host.Send(Game.OpenWindow + "click Meadows\nscreen\nclick Turn the mod on\nwait 0.05\nscreen\nwait 0.5\nscreen\nclick v\nscreen\nclick x 3\nscreen");
        var s = Game.Blocks(o, "screen");
        Assert.Contains("Silences game music: meadows_morning (morning), meadows_day (day), meadows_evening (evening), meadows_night (night)", s[0]);
        Assert.Contains("toggle \"My playlist on\" = 1", s[0]);
        Assert.Contains("toggle \"Shuffle\" = 0", s[0]);
        Assert.Contains("toggle \"No pauses (next track right away)\" = 0", s[0]);
        Assert.Contains("The mod is switched off in General settings: nothing plays.", s[0]);
        // The fourth row is below the fold of the list.
        Assert.Equal(3, s[0].Split('\n').Count(l => l.StartsWith("  slider")));
        Assert.Contains("label \"file missing\"", s[0]);
        // Read after the whole script: "Turn the mod on" writes Enabled at once, unlike General
        // settings, which waits for Apply.
        Assert.Contains("Enabled = true", File.ReadAllText(g.Cfg));
        // Right after the mod is turned on, bad.ogg shows loading; 0.5 seconds later it shows
        // cannot play.
        Assert.Contains("label \"loading...\"", s[1]);
        Assert.Contains("label \"cannot play\"", s[2]);
        // v moves a down one row, so the order becomes b, a, gone, bad.
        Assert.True(s[3].IndexOf("label \"b\"") < s[3].IndexOf("label \"a\""));
        // "x 3" removes the third row, gone, leaving 3 of the 4 tracks.
        Assert.Contains("Tracks (3)", s[4]);
        Assert.DoesNotContain("label \"gone\"", s[4]);

        // Scrolling by 20 brings Home and Dungeons into view and -20 scrolls back up to Swamp.
        // There a library song is added, and then a path outside the library is typed and added.
        o = host.Send("scroll 500 600 20\nclick Home / base\nscreen\nclick Dungeons\nscreen\nscroll 500 600 -20\nclick Swamp\nclick + From library\nclick +\nscreen\n"
            + $"click File or folder path\ntype {g.Dir}/d.wav\nclick Add\nscreen");
        s = Game.Blocks(o, "screen");
        Assert.Contains("Plays while you are inside your house", s[0]);
        Assert.Contains("Starts by itself when you enter any dungeon", s[1]);
        // Swamp started without "on"; once a track is added its toggle reads on, and exactly one
        // library row is marked as in the playlist.
        Assert.Contains("toggle \"My playlist on\" = 1", s[2]);
        Assert.Single(s[2].Split('\n'), l => l.Contains("\"in playlist\""));
        Assert.Contains("Added to playlist: 1", s[3]);
        Assert.Contains("Tracks (2)", s[3]);
        host.Quit();
    }

    [Fact]
    public void Job07_AllVanillaCancelApply()
    {
        var g = new Game().Song("a.wav", 5).Playlists("Meadows on: a.wav", "Swamp on: a.wav");
        var host = g.Start();
        // Cancel undoes the Shuffle change that was staged on the Meadows page.
        string screen = Game.Blocks(host.Send(Game.OpenWindow + "click Meadows\nclick Shuffle\nclick Cancel\nscreen"), "screen")[0];
        Assert.Contains("toggle \"Shuffle\" = 0", screen);
        Assert.Contains("Changes undone.", screen);
        // Sets slider 1 of the Meadows page to 1.5 on a 0.05–2 scale; it shows as 150% after
        // reopening. A single Apply then commits this page, Show track name and All vanilla
        // together.
        host.Send(Game.Slide(screen, 1, 1.5f, 0.05f, 2f) + "\nclick General settings\nclick Show track name\nclick All vanilla\nclick Apply");
        host.Quit();
        string file = File.ReadAllText(g.PlaylistsFile);
        // All vanilla switches both playlists off (the trailing 0) but keeps their tracks: a.wav
        // is still listed under each.
        Assert.Contains("playlist\tMeadows\t0", file);
        Assert.Contains("playlist\tSwamp\t0", file);
        Assert.Equal(2, file.Split('\n').Count(l => l == "track\ta.wav"));
        Assert.Contains("ShowTrackName = false", File.ReadAllText(g.Cfg));

        screen = Game.Blocks(g.Run(Game.OpenWindow + "click Meadows\nscreen"), "screen")[0];
        Assert.Contains("toggle \"My playlist on\" = 0", screen);
        Assert.Contains("label \"150%\"", screen);
    }

    [Fact]
    public void Job08_ABiomesPlaylistPlaysInsteadOfTheGamesMusic()
    {
        // a has volume 1.5 and b 0.5, with a 2-second pause and 1-second fades.
        var g = new Game().Song("a.wav", 10).Song("b.wav", 10).Playlists("Meadows on: a.wav b.wav", "volume a.wav 1.5", "volume b.wav 0.5")
            .Config("[Playback]; PauseSeconds = 2; FadeIn = 1; FadeOut = 1");
        string o = g.Run("volume 0.8\nwait 0.5\nmusic\nwait 4\nmusic\nwait 6\nmusic\nwait 3\nmusic");
        var m = Game.Music(o);
        Assert.Contains("HUD TopLeft: Now playing: a", o);
        // At 0.5 seconds a is still fading in.
        Assert.InRange(m[0]["MusicPlaylists_Player"].Volume, 0.01f, 0.9f);
        // At 4.5 seconds, 1.5 × 0.8 music volume = 1.2 reads as 1, and the game music stays
        // silent.
        Assert.Equal(("a", 1f, 0f), (m[1]["MusicPlaylists_Player"].Clip, m[1]["MusicPlaylists_Player"].Volume, m[1]["_GameMain"].Volume));
        // At 10.5 seconds the 10-second a has ended; during the pause there is no player and the
        // game stays at zero.
        Assert.False(m[2].ContainsKey("MusicPlaylists_Player"));
        Assert.Equal(0f, m[2]["_GameMain"].Volume);
        Assert.Equal("b", m[3]["MusicPlaylists_Player"].Clip);
        // At 13.5 seconds b plays at 0.5 × 0.8 = 0.4.
        Assert.Equal(0.4f, m[3]["MusicPlaylists_Player"].Volume, 0.002f);

        // Shuffle: a new round never starts with the song just played.
        g.Song("a.wav", 2).Song("b.wav", 2).Playlists("Meadows on shuffle continuous: a.wav b.wav");
        var played = Regex.Matches(g.Run("wait 90"), @"Playing (\w)\.wav").Select(p => p.Groups[1].Value).ToList();
        // 90 seconds of 2-second songs with no pauses gives well over 30 plays. With two songs and
        // no repeat at a round's start, they must strictly alternate.
        Assert.True(played.Count > 30);
        for (int i = 1; i < played.Count; i++) Assert.NotEqual(played[i - 1], played[i]);
    }

    [Fact]
    public void Job09_HomeAndDungeons()
    {
        var g = new Game().Song("a.wav", 60).Song("h.wav", 60).Song("d.wav", 60).Playlists("Meadows on: a.wav", "Home on: h.wav", "Dungeon on: d.wav");
        // Snapshots are taken at 2 s (a, home not yet in), then with base and shelter (h), inside
        // a dungeon (d), with only the home fire on (h) and with nothing left (a).
        var m = Game.Music(g.Run("wait 1\nbase on\nshelter on\nwait 1\nmusic\nwait 3\nmusic\ndungeon on\nwait 3\nmusic\n"
            + "dungeon off\nbase off\nshelter off\nfire on\nwait 5\nmusic\nfire off\nwait 5\nmusic"));
        Assert.Equal(new[] { "a", "h", "d", "h", "a" }, m.Select(s => s["MusicPlaylists_Player"].Clip));

        // With no Dungeon playlist, entering a dungeon hands the music back to the game at full
        // volume.
        m = Game.Music(g.Playlists("Meadows on: a.wav").Run("wait 2\ndungeon on\nwait 6\nmusic"));
        Assert.False(m[0].ContainsKey("MusicPlaylists_Player"));
        Assert.Equal(1f, m[0]["_GameMain"].Volume);
    }

    [Fact]
    public void Job10_ChangingPlace()
    {
        var g = new Game().Song("a.wav", 8).Song("b.wav", 60).Playlists("Meadows on: a.wav", "BlackForest on: b.wav").Config("[Playback]; SwitchFade = 1");
        // With a 1-second switch fade, a is still fading out 0.7 seconds after the change and b
        // plays 1.5 seconds later.
        var m = Game.Music(g.Run("wait 2\nbiome BlackForest\nwait 0.7\nmusic\nwait 1.5\nmusic"));
        Assert.Equal("a", m[0]["MusicPlaylists_Player"].Clip);
        Assert.InRange(m[0]["MusicPlaylists_Player"].Volume, 0.01f, 0.9f);
        Assert.Equal("b", m[1]["MusicPlaylists_Player"].Clip);

        // Without SwitchImmediately, the 8-second a plays on at full volume, and b starts only
        // after a ends.
        m = Game.Music(g.Config("[Playback]; SwitchImmediately = false").Run("wait 2\nbiome BlackForest\nwait 3\nmusic\nwait 4\nmusic"));
        Assert.Equal(("a", 1f), (m[0]["MusicPlaylists_Player"].Clip, m[0]["MusicPlaylists_Player"].Volume));
        Assert.Equal("b", m[1]["MusicPlaylists_Player"].Clip);
        Assert.InRange(m[1]["MusicPlaylists_Player"].Time, 0.1f, 1.5f);
    }

    [Fact]
    public void Job11_Combat()
    {
        var g = new Game().Song("a.wav", 60).Playlists("Meadows on: a.wav");
        var m = Game.Music(g.Run("wait 3\ncombat on\nwait 3\nmusic\ncombat off\nwait 0.1\nmusic\nwait 3\nmusic"));
        // During combat the player is paused, not stopped, while the game's combat music plays at
        // full volume.
        var paused = m[0]["MusicPlaylists_Player"];
        Assert.Equal("paused", paused.State);
        Assert.Equal(("combat", 1f), (m[0]["_GameMain"].Clip, m[0]["_GameMain"].Volume));
        Assert.Equal("playing", m[1]["MusicPlaylists_Player"].State);
        // 0.1 seconds after combat ends, playback resumes from where it paused, within 0.06
        // seconds.
        Assert.Equal(paused.Time + 0.1f, m[1]["MusicPlaylists_Player"].Time, 0.06f);
        Assert.Equal((1f, 0f), (m[2]["MusicPlaylists_Player"].Volume, m[2]["_GameMain"].Volume));
    }

    [Fact]
    public void Job12_OtherMusicMods()
    {
        var g = new Game().Song("a.wav", 60).Playlists("Meadows on: a.wav");
        var m = Game.Music(g.Run("othermod on\nwait 4\nmusic\nbiome Swamp\nwait 6\nmusic"));
        // While the playlist plays, the other mod is ducked to zero; in Swamp, which has no
        // playlist, it is back at 0.8.
        Assert.Equal(0f, m[0]["OtherMusicMod"].Volume);
        Assert.Equal(0.8f, m[1]["OtherMusicMod"].Volume, 0.001f);

        // With DuckOtherMods off, the player and the other mod play side by side.
        m = Game.Music(g.Config("[Playback]; DuckOtherMods = false").Run("othermod on\nwait 4\nmusic"));
        Assert.Equal("playing", m[0]["MusicPlaylists_Player"].State);
        Assert.Equal(0.8f, m[0]["OtherMusicMod"].Volume, 0.001f);
    }

    [Fact]
    public void Job13_ModOff()
    {
        var g = new Game().Song("a.wav", 60).Playlists("Meadows on: a.wav");
        // Turning the mod off with Apply removes the player and gives the game music its full
        // volume.
        var m = Game.Music(g.Run("wait 3\n" + Game.OpenWindow + "click General settings\nclick Mod enabled\nclick Apply\nwait 5\nmusic"));
        Assert.False(m[0].ContainsKey("MusicPlaylists_Player"));
        Assert.Equal(1f, m[0]["_GameMain"].Volume);
    }

    [Fact]
    public void Job14_Language()
    {
        // German has no translation here, so the English title is expected.
        var s = Game.Blocks(new Game().Run(Game.OpenWindow + "lang Russian\nwait 0.05\nscreen\nlang Ukrainian\nwait 0.05\nscreen\nlang German\nwait 0.05\nscreen"), "screen");
        Assert.Contains("label \"МУЗЫКА\"", s[0]);
        Assert.Contains("button \"Общие настройки\"", s[0]);
        Assert.Contains("label \"МУЗИКА\"", s[1]);
        Assert.Contains("label \"MUSIC\"", s[2]);
    }

    [Fact]
    public void Job15_AudioFiles()
    {
        // The playlist is continuous, so each file follows the one before with no pause;
        // broken.ogg comes first.
        var g = new Game().Song("c.wav", 2.5f).Playlists("Meadows on continuous: broken.ogg ogg_song.ogg mp3_song.mp3 c.wav");
        File.Copy(Path.Combine("data", "tone.ogg"), Path.Combine(g.Library, "ogg_song.ogg"));
        File.Copy(Path.Combine("data", "tone.mp3"), Path.Combine(g.Library, "mp3_song.mp3"));
        File.WriteAllText(Path.Combine(g.Library, "broken.ogg"), "x");
        // Snapshots are at 2 s, 5.2 s and 8.4 s. broken.ogg is skipped, so the 3-second ogg, the
        // mp3 and the 2.5-second c follow one another.
        string o = g.Run("wait 2\nmusic\nwait 3.2\nmusic\nwait 3.2\nmusic\n" + Game.OpenWindow + "click Meadows\nscreen");
        var m = Game.Music(o).Select(s => s["MusicPlaylists_Player"]).ToList();
        Assert.Equal(("ogg_song", 3f), (m[0].Clip, m[0].Length));
        Assert.Equal("mp3_song", m[1].Clip);
        // The decoded mp3 length is allowed a small range around 3 seconds.
        Assert.InRange(m[1].Length, 2.95f, 3.15f);
        Assert.Equal(("c", 2.5f), (m[2].Clip, m[2].Length));
        Assert.Contains("Cannot load 'broken.ogg'", o);
        Assert.Contains("label \"cannot play\"", Game.Blocks(o, "screen")[0]);
    }
}
