/*
 * Calls the mod's services directly in the test process instead of through the host. The tests
 * cover Storage's import error codes and a partial import, Loc's reading of slot names and its
 * language fallback, and how ducking and unloading give each audio source back its level. Each
 * test builds its own game folder with Game. The storage test points Paths.BepInExRootPath at that
 * folder, the Loc test swaps Localization.instance, and the ducking test runs host commands
 * through Host.World so the live AudioSource objects can be read from Resources.
 */
using BepInEx;
using UnityEngine;

namespace MusicPlaylists.Tests;

/// <summary>Rules read straight off the mod's services; one class, as they share its static state.</summary>
public class InProcessTests
{
    [Fact]
    public void Storage_ImportErrorsAndAPartialImport()
    {
        var g = new Game();
        // Set before any Storage call, so the library the test inspects lies inside this test's
        // new folder.
        Paths.BepInExRootPath = Path.Combine(g.Dir, "BepInEx");
        string src = Path.Combine(g.Dir, "src");
        Game.Wav(Path.Combine(src, "album", "a.wav"), 1);
        Game.Wav(Path.Combine(src, "album", "b.wav"), 1);
        File.WriteAllText(Path.Combine(src, "notes.txt"), "x");
        Directory.CreateDirectory(Path.Combine(src, "empty"));
        // Keeps only the error code and drops the list of added files.
        string Error(string path) { Storage.Import(path, out string error); return error; }

        // In order: a blank path, a path that does not exist, a .txt file and a folder with no
        // audio.
        Assert.Equal(new[] { "empty", "notfound", "format", "noaudio" },
            new[] { " ", src + "/none", src + "/notes.txt", src + "/empty" }.Select(Error));
        // b.wav cannot be copied over a folder of that name: a.wav, copied before, is still returned.
        Directory.CreateDirectory(Path.Combine(Storage.LibraryDir, "b.wav"));
        var added = Storage.Import(Path.Combine(src, "album"), out string err);
        Assert.Equal(new[] { "a.wav" }, added);
        Assert.NotNull(err);
        Assert.Equal(new[] { "a.wav" }, Storage.LibraryFiles());
    }

    [Fact]
    public void Loc_SlotCategoriesPlacesTimesAndLanguage()
    {
        // Combat slots and boss slots count as combat, slots naming two places or a home count as
        // Other, and null also gives Other.
        Assert.Equal(
            new[] { Loc.Category.Menu, Loc.Category.Combat, Loc.Category.Combat, Loc.Category.Other, Loc.Category.Other, Loc.Category.Biome, Loc.Category.Other },
            new[] { "menu_combat", "crypt_combat", "boss_swamp", "swamp_crypt", "meadows_home", "blackforest_day", null }.Select(Loc.CategoryOf));
        // Only the part before the underscore names a biome; home and combat slots give null.
        Assert.Equal(new[] { "BlackForest", "Mistlands", "DeepNorth", "AshLands", null, null },
            new[] { "blackforest_day", "mistlands_night", "deepnorth_morning", "ashlands", "home", "combat" }.Select(Loc.BiomeFromSlot));
        Assert.Equal(new[] { "morning", "evening", "day", "" }, new[] { "night_morning", "swamp_evening", "plains_day", "combat" }.Select(Loc.TimeOfSlot));
        // With no Localization instance the English text is used.
        Localization.instance = null;
        Assert.Equal("MUSIC", Loc.T("title"));
        Localization.instance = new Localization { m_language = "Ukrainian" };
        Assert.Equal("Болото", Loc.BiomeName("Swamp"));
    }

    [Fact]
    public void Ducking_GivesBackTheOwnersLevel_AndUnloadingRestoresEverySource()
    {
        var g = new Game().Song("a.wav", 60).Playlists("Meadows on: a.wav");
        var world = new Host.World(g.Dir);
        // Music volume is 0.6. After 4 seconds in Meadows the playlist has taken over, so the game
        // music is silenced and the other mod is ducked to zero.
        foreach (string c in new[] { "volume 0.6", "othermod on", "wait 4" }) world.Run(c);
        var sources = Resources.FindObjectsOfTypeAll<AudioSource>();
        var other = sources.Single(s => s.gameObject.name == "OtherMusicMod");
        var game = sources.Single(s => s.gameObject.name == "_GameMain");
        Assert.Equal((0f, 0f), (other.volume, game.volume));

        // Its owner turns the other mod down while it is ducked; leaving the playlist gives that level back.
        other.volume = 0.3f;
        foreach (string c in new[] { "wait 1", "biome Swamp", "wait 6" }) world.Run(c);
        // Swamp has no playlist, so the game returns at the 0.6 music volume and the other mod
        // returns at the level its owner set.
        Assert.Equal((0.3f, 0.6f), (other.volume, game.volume));

        // Back in Meadows, then previewing a library song, which mutes both sources and leaves the
        // game's volume at zero.
        foreach (string c in new[] { "biome Meadows", "wait 4", "hub", "click Music Playlists", "click Library", "click >", "wait 0.2" }) world.Run(c);
        Assert.True(game.mute && other.mute && game.volume == 0f);
        // Quitting unloads the mod, which must unmute both sources and give back the levels they
        // had before ducking.
        world.Run("quit");
        Assert.False(game.mute || other.mute);
        Assert.Equal((0.3f, 0.6f), (other.volume, game.volume));
    }
}
