/* The game stand-in: the game's world built from stubs/Game, the plug-in loaded as BepInEx loads it,
   and the host commands that change the world, run frames of the engine stand-in and show the
   screen and the music. */
using System.Globalization;
using System.Reflection;
using BepInEx;
using ModHub;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace Host;

public class World
{
    public const float FrameSeconds = 0.05f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly GameObject _plugin;
    private readonly EnvMan _env;
    private readonly MusicMan _music;
    private readonly Player _player;
    private readonly AudioMixerGroup _musicGroup = new() { name = "Music" };
    private GameObject _base, _otherMod;

    public World(string dir)
    {
        Paths.BepInExRootPath = Path.GetFullPath(Path.Combine(dir, "BepInEx"));
        Localization.instance = new Localization();

        var game = new GameObject("_GameMain");
        _env = game.AddComponent<EnvMan>();
        _music = game.AddComponent<MusicMan>();
        _music.GetComponent<AudioSource>().outputAudioMixerGroup = _musicGroup;
        foreach (var biome in Enum.GetValues<Heightmap.Biome>().Skip(1))
        {
            string b = biome.ToString().ToLowerInvariant();
            _env.m_biomes.Add(new BiomeEnvSetup { m_biome = biome, m_musicMorning = b + "_morning", m_musicDay = b + "_day", m_musicEvening = b + "_evening", m_musicNight = b + "_night" });
            foreach (string time in new[] { "_morning", "_day", "_evening", "_night" }) AddMusic(b + time);
        }
        foreach (string slot in new[] { "combat", "boss_bonemass", "home", "menu" }) AddMusic(slot);

        _player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = _player;
        _env.m_currentBiome = Heightmap.Biome.Meadows;

        // As BepInEx does: each class of the plug-in's assembly that carries BepInPlugin becomes a
        // component of one manager object.
        _plugin = new GameObject("BepInEx_Manager");
        // BepInEx's own loader finds plug-ins in the DLLs of its plugins folder and orders them by
        // their declared dependencies; this takes only the assembly that holds
        // MusicPlaylists.Plugin, with no such ordering.
        foreach (var type in typeof(MusicPlaylists.Plugin).Assembly.GetTypes())
            if (type.GetCustomAttribute<BepInPlugin>() != null) _plugin.AddComponent(type);
    }

    private void AddMusic(string slot) =>
        _music.m_music.Add(new MusicMan.NamedMusic { m_name = slot, m_clip = AudioClip.Create(slot, 44100 * 180, 2, 44100, false) });

    public static void Frames(float seconds)
    {
        for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--) EngineLoop.RunFrame(FrameSeconds);
    }

    /// <summary>Runs one command; false once the host should end.</summary>
    public bool Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string arg = line.Substring(w[0].Length).Trim();
        bool on = arg == "on";
        switch (w[0])
        {
            case "biome": _env.m_currentBiome = Enum.Parse<Heightmap.Biome>(arg, true); break;
            case "base":
                if (_base != null) Object.Destroy(_base);
                if (on)
                {
                    _base = new GameObject("PlayerBase");
                    _base.transform.position = _player.transform.position;
                    _base.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
                }
                break;
            case "shelter": _player.m_inShelter = on; break;
            case "fire": _player.m_safeInHome = on; break;
            case "dungeon": _player.m_inInterior = on; break;
            case "combat": _music.m_fightMusic = on ? "combat" : null; break;
            case "othermod":
                if (_otherMod != null) Object.Destroy(_otherMod);
                if (on)
                {
                    _otherMod = new GameObject("OtherMusicMod");
                    var src = _otherMod.AddComponent<AudioSource>();
                    src.outputAudioMixerGroup = _musicGroup;
                    src.clip = AudioClip.Create("other_mod_song", 44100 * 300, 2, 44100, false);
                    src.loop = true;
                    src.volume = 0.8f;
                    src.Play();
                }
                break;
            case "volume": MusicMan.m_masterMusicVolume = float.Parse(arg, Inv); break;
            case "lang": Localization.instance.m_language = arg; break;
            case "wait": Frames(float.Parse(arg, Inv)); break;
            case "hub": ModHubAPI.OpenHub(); Frames(FrameSeconds); break;
            case "click": Click(w); break;
            case "clickat": Input(EventType.MouseDown, float.Parse(w[1], Inv), float.Parse(w[2], Inv)); break;
            case "scroll": Input(EventType.ScrollWheel, float.Parse(w[1], Inv), float.Parse(w[2], Inv), float.Parse(w[3], Inv)); break;
            case "type":
                // \b in the text stands for the backspace key.
                foreach (char c in arg.Replace("\\b", "\b")) EngineLoop.Queue(new Event { type = EventType.KeyDown, character = c });
                Frames(FrameSeconds);
                break;
            case "screen":
                foreach (var c in EngineLoop.Drawn.Where(c => c.Text.Length > 0 || c.Kind != "box"))
                    Console.WriteLine($"  {c.Kind} \"{c.Text}\"" + (c.Kind is "toggle" or "slider" ? " = " + c.Value.ToString("0.##", Inv) : "") + " @ " + c.Rect);
                break;
            case "music":
                foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>().Where(s => s.clip != null))
                    Console.WriteLine($"  {s.gameObject.name}: {s.clip.name} {s.time.ToString("0.00", Inv)}/{s.clip.length.ToString("0.00", Inv)} "
                        + (s.isPlaying ? "playing" : s.time > 0f ? "paused" : "stopped") + " volume " + s.volume.ToString("0.000", Inv) + (s.mute ? " muted" : ""));
                Console.WriteLine("  game input blocked: " + (ModHubAPI.InputBlocked ? "yes" : "no"));
                break;
            case "quit":
                Object.Destroy(_plugin);
                return false;
            default: Console.WriteLine("  unknown command: " + w[0]); break;
        }
        return true;
    }

    // click TEXT [N]: the Nth control of the last frame whose text is TEXT, else contains it.
    private static void Click(string[] w)
    {
        var words = w.Skip(1).ToList();
        int n = 1;
        if (words.Count > 1 && int.TryParse(words[^1], out int k)) { n = k; words.RemoveAt(words.Count - 1); }
        string text = string.Join(' ', words);
        var exact = EngineLoop.Drawn.Where(c => string.Equals(c.Text, text, StringComparison.OrdinalIgnoreCase)).ToList();
        var hits = exact.Count > 0 ? exact : EngineLoop.Drawn.Where(c => c.Text.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hits.Count < n)
        {
            Console.WriteLine($"  nothing on the screen says \"{text}\"");
            return;
        }
        var at = hits[n - 1].Rect.center;
        Input(EventType.MouseDown, at.x, at.y);
    }

    private static void Input(EventType type, float x, float y, float dy = 0f)
    {
        EngineLoop.Queue(new Event { type = type, mousePosition = new Vector2(x, y), delta = new Vector2(0f, dy) });
        Frames(FrameSeconds);
    }
}
