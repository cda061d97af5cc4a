/*
 * Binds the mod's settings in its BepInEx config file, creates the library and import folders,
 * logs the counts of library files and playlists, and registers _menu.Open with ModHubAPI under
 * the plugin's GUID. After that the engine's callbacks drive everything: Update runs
 * MusicDriver.Tick before the menu's Update, LateUpdate runs MusicDriver.LateTick, OnGUI draws the
 * menu, and OnDestroy closes the menu and then calls MusicDriver.RestoreAll.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ModHub;

namespace MusicPlaylists;

/* Точка входа: BepInEx создаёт плагин, он крутит драйвер музыки и рисует окно. */
[BepInPlugin(Guid, "Music Playlists", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "fentafen.musicplaylists";

    /// <summary>
    /// Set first thing in Awake; Log and Warn reach the logger through it with ?., so a call made
    /// before then is dropped instead of throwing.
    /// </summary>
    public static Plugin Instance { get; private set; }

    /// <summary>
    /// Static so other classes can read the settings directly; each stays null until Awake binds
    /// it, so nothing may read them before the plugin has woken.
    /// </summary>
    public static ConfigEntry<bool> ModEnabled, ShowTrackName, SwitchImmediately, DuckOtherMods;
    public static ConfigEntry<float> PauseSeconds, FadeIn, FadeOut, SwitchFade;

    private PlaylistMenu _menu;

    private void Awake()
    {
        Instance = this;
        // The defaults sit inside the ranges of the window's sliders.
        ModEnabled = Config.Bind("General", "Enabled", true, "Play your playlists in place of the game's music");
        ShowTrackName = Config.Bind("General", "ShowTrackName", true, "Show the track's name on the HUD when it starts");
        PauseSeconds = Config.Bind("Playback", "PauseSeconds", 30f, "Silence between two tracks of a playlist without \"No pauses\" (0..300 s)");
        FadeIn = Config.Bind("Playback", "FadeIn", 3f, "Fade-in at the start of each track (0..15 s)");
        FadeOut = Config.Bind("Playback", "FadeOut", 3f, "Fade-out at the end of each track (0..15 s)");
        SwitchImmediately = Config.Bind("Playback", "SwitchImmediately", true, "Change the music right away when the place changes");
        SwitchFade = Config.Bind("Playback", "SwitchFade", 2f, "Fade when the place changes (0.5..10 s)");
        DuckOtherMods = Config.Bind("Playback", "DuckOtherMods", true, "Turn other mods' music down while a playlist plays");

        // Both folders exist before the library is listed for the log line below.
        Directory.CreateDirectory(Storage.LibraryDir);
        Directory.CreateDirectory(Storage.ImportDir);
        Log($"Library: {Storage.LibraryFiles().Count} files, {PlaylistStore.Db.playlists.Count} playlists");

        _menu = new PlaylistMenu();
        ModHubAPI.Register(Guid, "Music Playlists", _menu.Open);
    }

    private void Update()
    {
        MusicDriver.Tick();
        _menu.Update();
    }

    // After the game's MusicMan has set its volume for the frame.
    private void LateUpdate() { MusicDriver.LateTick(); }

    private void OnGUI() { _menu.OnGUI(); }

    private void OnDestroy()
    {
        _menu.Close();
        MusicDriver.RestoreAll();
    }

    public static void Log(string msg) { Instance?.Logger.LogInfo(msg); }
    public static void Warn(string msg) { Instance?.Logger.LogWarning(msg); }
}
