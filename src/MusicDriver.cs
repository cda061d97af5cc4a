/*
 * Plays user playlists in place of the game's biome music by running a separate AudioSource beside
 * MusicMan. Each frame Tick binds to the current MusicMan, maps biome names to the game's music
 * slots through reflection on EnvMan, samples the player's place twice a second, keeps tracks
 * loaded, and lets Drive choose, fade, pause, resume or advance a playlist. LateTick then turns
 * Drive's fade values into real volumes and turns down the game's source and other mods' music
 * through the shared _duck factor. Each ducked source keeps the volume it had before our write, so
 * RestoreAll and a full _duck can hand that volume back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace MusicPlaylists;

/// <summary>
/// All state is static, so one driver serves the whole process; Tick and LateTick are its per-frame
/// entry points.
/// </summary>
public static class MusicDriver
{
    // music slots of each biome (from EnvMan)
    private static readonly Dictionary<string, List<string>> _biomeSlots = new();
    /// <summary>
    /// Publicly listed playlist keys; Home and Dungeon are places set by TrackBiome's checks, not
    /// biomes reported by EnvMan.
    /// </summary>
    public static readonly string[] Biomes =
        { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean", "Home", "Dungeon" };

    public const string Home = "Home";
    public const string Dungeon = "Dungeon";
    /// <summary>
    /// True only for the two keys that come from the place checks rather than from EnvMan's biome.
    /// </summary>
    public static bool IsSpecial(string b) => b == Home || b == Dungeon;

    // ------------------------------------------------------------------
    // The preload only runs again when the playlists or the audio cache
    // have changed.
    // ------------------------------------------------------------------
    private static bool _dirty = true;
    /// <summary>
    /// Tick compares this with AudioCache.Version and calls Preload when they differ or _dirty is
    /// set; Preload stores the version it handled.
    /// </summary>
    private static int _appliedCacheVersion = -1;

    /// <summary>
    /// Forces a Preload on the next Tick.
    /// </summary>
    public static void MarkDirty() => _dirty = true;

    /// <summary>
    /// Per playlist key, the play order and position, kept across stops so a playlist continues its
    /// round instead of restarting.
    /// </summary>
    private static readonly Dictionary<string, Order> _orders = new();

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------
    private static MusicMan _bound;
    /// <summary>
    /// MapBiomes runs again only when EnvMan.instance differs from this or Bind clears _mapped.
    /// </summary>
    private static UnityEngine.Object _mappedEnv;
    private static bool _mapped;
    private static string _currentBiome;
    private static bool _inDungeon;
    private static bool _atHome;
    /// <summary>
    /// Unscaled time of the next place sample, so TrackBiome does its reflection calls at most
    /// twice a second, even while the game is paused.
    /// </summary>
    private static float _nextBiomeCheck;

    /// <summary>
    /// Moved by Drive toward 0 or 1 over the switch fade time and passed through Smooth by
    /// DuckVanilla and DuckOthers before use.
    /// </summary>
    private static float _duck = 1f; // 0 = no other music, 1 = undisturbed

    // the music of other mods, which lives in their own components and
    // bypasses the game's MusicMan, is turned down while our own
    // playlists play
    private class DuckState
    {
        public bool Written;     // we changed the source's volume
        public float Base;       // that source's real volume ...
        public float Value;      // ... and what we wrote on the last frame
        /// <summary>
        /// Set when we wrote mute for the preview, so the next change and RestoreAll know to undo
        /// it.
        /// </summary>
        public bool Muted;
    }
    /// <summary>
    /// Keys are Unity objects; destroyed ones compare equal to null and ScanOthers prunes them.
    /// </summary>
    private static readonly Dictionary<AudioSource, DuckState> _others = new();
    /// <summary>
    /// IsMusicMod skips components from this assembly so our own objects are never taken for
    /// another mod.
    /// </summary>
    private static readonly string _ownAssembly = typeof(MusicDriver).Assembly.GetName().Name;
    private static float _nextScan;

    /// <summary>
    /// Created once by EnsureSource and kept across scene loads.
    /// </summary>
    private static AudioSource _src;
    private static string _playingKey;
    private static string _playingTrack;
    private static string _lastPlayed;     // outlives StopOwn, for the next shuffle round
    private static bool _paused;
    private static float _fade;            // current 0..1 of our own volume
    /// <summary>
    /// Last playback position seen while playing; Drive uses it to tell a finished track from one
    /// the engine stopped early.
    /// </summary>
    private static float _lastTime;

    private static string _gapKey;         // pause between two songs
    /// <summary>
    /// Unscaled time until which Drive holds back PlayNext for _gapKey.
    /// </summary>
    private static float _gapUntil;

    private static AudioSource _duckSrc;   // source we are ducking
    private static bool _duckWritten;      // our last write is still the value
    private static float _duckBase;        // that source's latest own volume
    private static float _duckValue;       // our last write of it

    private static string _loggedWant = "-";
    /// <summary>
    /// The last logged decision string; Drive logs again only when it differs.
    /// </summary>
    private static string _loggedState = "";

    private static bool _previewMute;        // the single-song preview is playing
    /// <summary>
    /// Whether the game's source currently has our preview mute written; reset when that source
    /// object changes.
    /// </summary>
    private static bool _previewMuteApplied;

    /// <summary>
    /// Seconds; used both to debounce the home state and as the tail within which a stopped track
    /// counts as finished.
    /// </summary>
    private const float HomeDelay = 1.5f;
    /// <summary>
    /// Latest unsmoothed home reading and the time it last flipped; TrackBiome only adopts it after
    /// it has held for HomeDelay.
    /// </summary>
    private static bool _homeRaw;
    private static float _homeRawSince;

    /// <summary>
    /// Private game fields found by name; a missing one yields null, which each use checks before
    /// reading.
    /// </summary>
    private static readonly FieldInfo _fSource = AccessTools.Field(typeof(MusicMan), "m_musicSource");
    private static readonly FieldInfo _fCurrent = AccessTools.Field(typeof(MusicMan), "m_currentMusic");
    private static readonly FieldInfo _fMasterVol = AccessTools.Field(typeof(MusicMan), "m_masterMusicVolume");
    /// <summary>
    /// Bind logs which of these lookups were found; a missing one turns its check off rather than
    /// failing.
    /// </summary>
    private static readonly MethodInfo _mGetCurrentBiome = AccessTools.Method(typeof(EnvMan), "GetCurrentBiome");
    private static readonly MethodInfo _mInInterior = AccessTools.Method(typeof(Character), "InInterior");
    private static readonly MethodInfo _mInsideArea = FindInsideArea();
    private static readonly MethodInfo _mSafeInHome = SafeMethod(typeof(Player), "IsSafeInHome");
    /// <summary>
    /// SafeMethod only sees methods declared on the type itself, so InShelter is tried on Player
    /// and then on Character.
    /// </summary>
    private static readonly MethodInfo _mInShelter = SafeMethod(typeof(Player), "InShelter") ?? SafeMethod(typeof(Character), "InShelter");
    /// <summary>
    /// Log text describing which home conditions held at the last sample.
    /// </summary>
    private static string _homeHow = "";
    /// <summary>
    /// Boxed PlayerBase enum value, parsed once from the found method's own parameter type.
    /// </summary>
    private static object _playerBaseType;

    /// <summary>
    /// Set by the song preview; LateTick, DuckOthers and DuckVanilla apply it to every source they
    /// control.
    /// </summary>
    public static bool MuteForPreview
    {
        get => _previewMute;
        set => _previewMute = value;
    }

    public static float GameMusicVolume
    {
        // Prefers the static master volume field; if it is missing, not static or unreadable,
        // falls back to the MusicVolume preference (default 1), clamped to 0..1 either way.
        get
        {
            try
            {
                if (_fMasterVol != null && _fMasterVol.IsStatic)
                    return Mathf.Clamp01(Convert.ToSingle(_fMasterVol.GetValue(null)));
            }
            catch { /* fall back */ }
            return Mathf.Clamp01(PlayerPrefs.GetFloat("MusicVolume", 1f));
        }
    }

    public static string CurrentBiome => _currentBiome;
    /// <summary>
    /// Dungeon outranks home, home outranks the biome; null while no biome is known.
    /// </summary>
    public static string CurrentPlace => _inDungeon ? Dungeon : _atHome ? Home : _currentBiome;
    /// <summary>
    /// Null while paused or while nothing is loaded.
    /// </summary>
    public static string PlayingKey => _src != null && _src.clip != null && !_paused ? _playingKey : null;

    /// <summary>
    /// The biome's own slots (not the virtual fallback chain).
    /// </summary>
    public static IReadOnlyList<string> SlotsOf(string biome) =>
        _biomeSlots.TryGetValue(biome, out var l) ? l : (IReadOnlyList<string>)Array.Empty<string>();

    public static AudioSource Source
    {
        // Null without a MusicMan; otherwise its m_musicSource, or its own AudioSource component
        // when that field is missing or empty.
        get
        {
            var mm = MusicMan.instance;
            if (mm == null) return null;
            var src = _fSource?.GetValue(mm) as AudioSource;
            return src != null ? src : mm.GetComponent<AudioSource>();
        }
    }

    public static string NowPlayingSlot
    {
        // Name of the NamedMusic entry MusicMan has as current, or null when unknown.
        get
        {
            var mm = MusicMan.instance;
            if (mm == null || _fCurrent == null) return null;
            var nm = _fCurrent.GetValue(mm) as MusicMan.NamedMusic;
            return nm?.m_name;
        }
    }

    // ------------------------------------------------------------------
    // Driver
    // ------------------------------------------------------------------
    public static void Tick()
    {
        // Order matters: Bind resets the caches MapBiomes refills, TrackBiome and Preload update
        // what Drive reads, and EnsureSource creates the _src that Drive uses without null checks.
        var mm = MusicMan.instance;
        if (mm == null)
        {
            // Without a MusicMan, for example while leaving a world, our own track is stopped.
            StopOwn();
            return;
        }

        if (mm != _bound) Bind(mm);
        MapBiomes(mm);
        TrackBiome();
        EnsureSource();
        if (_dirty || _appliedCacheVersion != AudioCache.Version) Preload();
        Drive();
    }

    /// <summary>
    /// A new MusicMan means a new game source and possibly a new EnvMan, so the biome map and the
    /// duck tracking are dropped and a Preload is requested.
    /// </summary>
    private static void Bind(MusicMan mm)
    {
        Plugin.Log("Bound to the game music. Checks: biome=" +
            (_mGetCurrentBiome != null ? "ok" : "MISSING") +
            " baseArea=" + (_mInsideArea != null ? "ok" : "MISSING") +
            " shelter=" + (_mInShelter != null ? "ok" : "MISSING") +
            " homeFire=" + (_mSafeInHome != null ? "ok" : "MISSING") +
            " dungeon=" + (_mInInterior != null ? "ok" : "MISSING") +
            " musicSlider=" + (_fMasterVol != null ? "ok" : "MISSING"));
        _bound = mm;
        _mapped = false;
        _mappedEnv = null;
        _duckSrc = null;
        _duckWritten = false;
        _dirty = true;
    }

    /// <summary>
    /// Creates our source once, then on every call routes it through the game music's mixer group
    /// and copies its pause and reverb behavior.
    /// </summary>
    private static void EnsureSource()
    {
        if (_src == null)
        {
            var go = new GameObject("MusicPlaylists_Player");
            Object.DontDestroyOnLoad(go);
            _src = go.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.loop = false;
            // Fully 2D, so the player's position does not change the volume.
            _src.spatialBlend = 0f;
            // Priority 0 is the highest in Unity, which keeps the source from being culled when
            // voices run out.
            _src.priority = 0;
        }

        var vanilla = Source;
        if (vanilla != null)
        {
            if (_src.outputAudioMixerGroup != vanilla.outputAudioMixerGroup)
                _src.outputAudioMixerGroup = vanilla.outputAudioMixerGroup;
            // behave like the game's music when the game pauses
            _src.ignoreListenerPause = vanilla.ignoreListenerPause;
            _src.bypassReverbZones = vanilla.bypassReverbZones;
        }
    }

    /// <summary>
    /// Rebuilds _biomeSlots: each EnvMan biome entry links its morning, day, evening and night slot
    /// names, when MusicMan has them, to the biome's name.
    /// </summary>
    private static void MapBiomes(MusicMan mm)
    {
        var env = EnvMan.instance;
        if (_mapped && env == _mappedEnv) return;
        _mapped = true;
        _mappedEnv = env;

        _biomeSlots.Clear();
        // Only slot names MusicMan actually has are linked; null entries and empty names are left
        // out.
        var known = new HashSet<string>(mm.m_music.Where(m => m != null && !string.IsNullOrEmpty(m.m_name)).Select(m => m.m_name));

        if (env != null)
        {
            // Read by reflection on the runtime type, so any field that is missing just yields
            // null and is skipped.
            var biomesField = AccessTools.Field(env.GetType(), "m_biomes");
            if (biomesField?.GetValue(env) is System.Collections.IEnumerable biomes)
            {
                foreach (var eb in biomes)
                {
                    if (eb == null) continue;
                    var bt = eb.GetType();
                    // The biome enum's text is the key, for example "Meadows".
                    var biome = AccessTools.Field(bt, "m_biome")?.GetValue(eb)?.ToString();
                    if (string.IsNullOrEmpty(biome)) continue;

                    foreach (var fieldName in new[] { "m_musicMorning", "m_musicDay", "m_musicEvening", "m_musicNight" })
                    {
                        var slot = AccessTools.Field(bt, fieldName)?.GetValue(eb) as string;
                        if (!string.IsNullOrEmpty(slot) && known.Contains(slot)) Link(biome, slot);
                    }
                }
            }
        }

        // slots that are not part of a biome entry at all
        foreach (var slot in known)
        {
            // Only slots Loc files under the biome category are considered, and only when Loc can
            // derive a biome from the name.
            if (Loc.CategoryOf(slot) != Loc.Category.Biome) continue;
            var b = Loc.BiomeFromSlot(slot);
            if (b != null) Link(b, slot);
        }

        foreach (var kv in _biomeSlots)
            Plugin.Log("Biome " + kv.Key + ": " + string.Join(", ", kv.Value));
    }

    /// <summary>
    /// Creates the list on first use and ignores duplicates, so a slot used for both day and
    /// evening is listed once, in first-seen order.
    /// </summary>
    private static void Link(string biome, string slot)
    {
        if (!_biomeSlots.TryGetValue(biome, out var list))
            _biomeSlots[biome] = list = new List<string>();
        if (!list.Contains(slot)) list.Add(slot);
    }

    private static MethodInfo SafeMethod(Type t, string name)
    {
        try
        {
            // First parameterless method with that name declared on the type itself; null when
            // none exists or reflection throws.
            return AccessTools.GetDeclaredMethods(t).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
        }
        catch { return null; }
    }

    // EffectArea.IsPointInsideArea(point, type [, hysteresis]) — tolerant
    // of the overload chosen at compile time.
    private static MethodInfo FindInsideArea()
    {
        // Takes the first static overload whose first parameter is a Vector3 and second an enum;
        // null makes IsAtBase return false.
        try
        {
            return AccessTools.GetDeclaredMethods(typeof(EffectArea))
                .FirstOrDefault(m =>
                {
                    if (m.Name != "IsPointInsideArea" || !m.IsStatic) return false;
                    var ps = m.GetParameters();
                    return ps.Length >= 2 && ps[0].ParameterType == typeof(Vector3) && ps[1].ParameterType.IsEnum;
                });
        }
        catch { return null; }
    }

    // is the point inside a player base area
    private static bool IsAtBase(Vector3 pos)
    {
        if (_mInsideArea == null) return false;
        try
        {
            var ps = _mInsideArea.GetParameters();
            if (_playerBaseType == null) _playerBaseType = Enum.Parse(ps[1].ParameterType, "PlayerBase");
            // For a three-parameter overload 0f is passed as the third argument; a mismatched
            // parameter type throws and ends in the catch as false.
            var args = ps.Length >= 3 ? new object[] { pos, _playerBaseType, 0f } : new object[] { pos, _playerBaseType };
            // Any non-null result counts as being inside a base area.
            return _mInsideArea.Invoke(null, args) != null;
        }
        catch { return false; }
    }

    private static void TrackBiome()
    {
        // Samples at most every 0.5 s of unscaled time; between samples Drive keeps using the last
        // values.
        if (Time.unscaledTime < _nextBiomeCheck) return;
        _nextBiomeCheck = Time.unscaledTime + 0.5f;

        string biome = null;
        try
        {
            if (Player.m_localPlayer != null && EnvMan.instance != null && _mGetCurrentBiome != null)
                biome = _mGetCurrentBiome.Invoke(EnvMan.instance, null)?.ToString();
        }
        catch { biome = null; }

        // "None" means no biome and becomes null, so WantedKey finds no biome playlist.
        var raw = biome == "None" ? null : biome;

        bool inside = false;
        bool atHome = false;
        var p = Player.m_localPlayer;
        if (p != null)
        {
            // Any reflection failure counts as being outside an interior.
            try { inside = _mInInterior != null && (bool)_mInInterior.Invoke(p, null); }
            catch { inside = false; }

            // Inside an interior the home check is skipped and atHome stays false, without
            // touching the debounce state.
            if (!inside)
            {
                // at home: at the base and in shelter, or safe at a fire;
                // a change only counts once it has lasted HomeDelay
                bool nearBase = IsAtBase(p.transform.position);

                bool shelter = false;
                try { shelter = _mInShelter != null && (bool)_mInShelter.Invoke(p, null); } catch { /* ignore */ }
                bool fire = false;
                try { fire = _mSafeInHome != null && (bool)_mSafeInHome.Invoke(p, null); } catch { /* ignore */ }

                // && binds tighter than ||, so this is (shelter and base area) or a safe fire.
                bool wanted = shelter && nearBase || fire;
                if (wanted != _homeRaw) { _homeRaw = wanted; _homeRawSince = Time.unscaledTime; }
                // Example: the reading turns true at t=10; the samples at 10.5 and 11 keep the old
                // _atHome, and from 11.5 on it is true; a flip back before then restarts the
                // timer.
                atHome = Time.unscaledTime - _homeRawSince >= HomeDelay ? wanted : _atHome;
                _homeHow = (shelter ? "shelter" : "no shelter") + (nearBase ? "+area" : "") + (fire ? "+fire" : "");
            }
        }

        // Written together at the end so Drive sees one consistent snapshot.
        _currentBiome = raw;
        _inDungeon = inside;
        _atHome = atHome;
    }

    private static string DescribePlaylists() =>
        string.Join(", ", PlaylistStore.Db.playlists.Select(p => p.biome + ":" + (p.enabled ? "on" : "off") + "/" + p.tracks.Count +
            (p.tracks.Count > 0 && p.tracks.All(AudioCache.IsFailed) ? "/broken" : "")));

    private static Playlist ActivePlaylist(string key)
    {
        // Null unless the playlist exists, is enabled and has a track not marked failed; tracks
        // still loading count as usable.
        if (key == null) return null;
        var p = PlaylistStore.Db.Find(key);
        return p != null && p.enabled && p.tracks.Any(t => !AudioCache.IsFailed(t)) ? p : null;
    }

    private static string WantedKey()
    {
        // Priority: mod off or no player gives none, then a dungeon playlist, then a home
        // playlist, then the biome. At home in Meadows with only a Meadows playlist, the result is
        // "Meadows".
        if (!Plugin.ModEnabled.Value || Player.m_localPlayer == null) return null;
        if (_inDungeon && ActivePlaylist(Dungeon) != null) return Dungeon;
        if (_atHome && ActivePlaylist(Home) != null) return Home;
        if (_inDungeon) return null; // dungeon without own playlist: vanilla, never the overland biome
        return ActivePlaylist(_currentBiome) != null ? _currentBiome : null;
    }

    private static bool VanillaPriority()
    {
        // True while the game's source is playing a combat slot; our music then yields to it.
        var src = Source;
        if (src == null || !src.isPlaying) return false;
        return Loc.CategoryOf(NowPlayingSlot) == Loc.Category.Combat;
    }

    private static void Preload()
    {
        // Flags are cleared first, so the next Preload happens only after another MarkDirty or
        // cache version change.
        _dirty = false;
        _appliedCacheVersion = AudioCache.Version;
        var keep = new HashSet<string>();
        // With the mod enabled, every track of an enabled playlist is kept and requested if not
        // loaded; the playing and previewed tracks are added in any case before handing the set to
        // AudioCache.Retain.
        if (Plugin.ModEnabled.Value)
            foreach (var p in PlaylistStore.Db.playlists)
                if (p.enabled)
                    foreach (var t in p.tracks)
                    {
                        keep.Add(t);
                        if (!AudioCache.IsLoaded(t)) AudioCache.Request(t);
                    }
        if (_playingTrack != null) keep.Add(_playingTrack);
        if (PlaylistMenu.PreviewTrack != null) keep.Add(PlaylistMenu.PreviewTrack);
        AudioCache.Retain(keep);
    }

    private static void Drive()
    {
        float dt = Time.unscaledDeltaTime;
        // At least 0.1 s so the rate never divides by zero; with SwitchFade 2, _fade moves 0.5 per
        // second.
        float fadeTime = Mathf.Max(0.1f, Plugin.SwitchFade.Value);
        string want = WantedKey();
        bool vanillaPriority = VanillaPriority();

        // log the decision only when something changed, and name the playlists we know
        string state = (_currentBiome ?? "-") + "|" + _atHome + "|" + _inDungeon + "|" + (want ?? "-") + "|" + Plugin.ModEnabled.Value;
        if (state != _loggedState)
        {
            _loggedState = state;
            _loggedWant = want;
            Plugin.Log("Place: biome=" + (_currentBiome ?? "-") +
                " base=" + _atHome + (_homeHow.Length > 0 ? " (" + _homeHow + ")" : "") +
                " dungeon=" + _inDungeon + " mod=" + (Plugin.ModEnabled.Value ? "on" : "OFF") +
                " playlists=[" + DescribePlaylists() + "] -> playlist " + (want ?? "none (vanilla)"));
        }

        bool hasClip = _src.clip != null;
        // With SwitchImmediately off, a changed playlist does not silence the current track; it
        // plays to its end and OnTrackEnded then picks the new key.
        bool wantAudible = hasClip && !vanillaPriority && Plugin.ModEnabled.Value && Player.m_localPlayer != null &&
                           // fade out when the playlist changes so the new one is not covered
                           (_playingKey == want || !Plugin.SwitchImmediately.Value);

        float target = wantAudible ? 1f : 0f;
        // A linear ramp; LateTick applies Smooth to it when setting the volume.
        _fade = Mathf.MoveTowards(_fade, target, dt / fadeTime);

        if (hasClip)
        {
            if (!wantAudible && _fade <= 0.001f)
            {
                // Paused only while the wanted playlist is still the one playing, so it resumes
                // mid-track after the fight; any other reason drops the clip.
                if (vanillaPriority && _playingKey == want && Plugin.ModEnabled.Value)
                {
                    // fight/raid above our own playlist: hand over without a gap, resume once it is over
                    if (!_paused)
                    {
                        _src.Pause();
                        _paused = true;
                    }
                }
                else
                    StopOwn();
            }
            else if (wantAudible && _paused)
            {
                _src.UnPause();
                _paused = false;
            }
            else if (!_paused)
            {
                if (_src.isPlaying)
                    _lastTime = _src.time;
                else if (_lastTime >= _src.clip.length - HomeDelay)
                    OnTrackEnded(want);
                else if (Application.isFocused)
                {
                    // the engine paused itself while we were in the menu:
                    // continue where we were, but only when the player is
                    // back in the game and we are still supposed to play
                    _src.time = Mathf.Clamp(_lastTime, 0f, _src.clip.length - 0.1f);
                    _src.Play();
                }
            }
        }

        // With nothing loaded, the wanted playlist starts unless a fight has priority or a gap is
        // pending for that same key.
        if (_src.clip == null && want != null && !vanillaPriority)
        {
            // wait out the pause between two songs
            if (!(_gapKey == want && Time.unscaledTime < _gapUntil))
                PlayNext(want);
        }
        // Dropping the gap when the wanted key changes means returning to that playlist later
        // starts it without waiting.
        if (want != _gapKey) _gapKey = null;

        // Others are turned down while a playlist is wanted, even before its first track has
        // loaded, or while our clip plays unpaused, but never while a fight has priority.
        bool duckWanted = !vanillaPriority && (want != null || (_src.clip != null && !_paused));
        _duck = Mathf.MoveTowards(_duck, duckWanted ? 0f : 1f, dt / fadeTime);
    }

    private static void OnTrackEnded(string want)
    {
        // The ended key is read before StopOwn clears it.
        string ended = _playingKey;
        StopOwn();
        if (want == null) return;

        var p = ActivePlaylist(want);
        // Same playlist still wanted and not continuous: wait PauseSeconds (negative values count
        // as 0); otherwise, for example after moving to another biome mid-track, play the next one
        // at once.
        if (want == ended && p != null && !p.continuous)
        {
            _gapKey = want;
            _gapUntil = Time.unscaledTime + Mathf.Max(0f, Plugin.PauseSeconds.Value);
        }
        else
            PlayNext(want);
    }

    /// <summary>
    /// Signature identifies the track list and shuffle flag the order was built from; Pos is the
    /// index of the next track.
    /// </summary>
    private class Order
    {
        public string Signature;
        public List<string> Tracks = new();
        public int Pos;
    }

    private static bool PlayNext(string key)
    {
        var p = ActivePlaylist(key);
        if (p == null) return false;

        // Tracks a and b shuffled give "a|b#s"; any change to the list, its order or the flag
        // rebuilds the order from the start.
        var sig = string.Join("|", p.tracks) + (p.shuffle ? "#s" : "#o");
        if (!_orders.TryGetValue(key, out var o) || o.Signature != sig)
        {
            o = new Order { Signature = sig, Tracks = new List<string>(p.tracks), Pos = 0 };
            if (p.shuffle) Shuffle(o.Tracks, null);
            _orders[key] = o;
        }

        // try every track once; skip ones that are broken
        for (int tried = 0; tried < o.Tracks.Count; tried++)
        {
            if (o.Pos >= o.Tracks.Count)
            {
                o.Pos = 0;
                // A new round is reshuffled so the last played track does not open it and play
                // twice in a row.
                if (p.shuffle) Shuffle(o.Tracks, _lastPlayed);
            }

            var track = o.Tracks[o.Pos];
            var clip = AudioCache.Get(track);
            if (clip == null)
            {
                AudioCache.Request(track);
                // Still loading: return with Pos unchanged so Drive retries the same track on a
                // later frame.
                if (AudioCache.IsLoading(track)) return false; // wait for it
                o.Pos++;                                       // broken: skip
                continue;
            }

            o.Pos++;
            _src.clip = clip;
            _src.time = 0f;
            _src.loop = false;
            // LateTick sets the real volume; _fade=1 means a new track only gets its own fade-in,
            // not the switch fade as well.
            _src.volume = 0f;
            _src.Play();
            _playingKey = key;
            _playingTrack = _lastPlayed = track;
            _paused = false;
            _fade = 1f;
            _lastTime = 0f;
            _gapKey = null;

            Plugin.Log("Playing " + track + " (" + key + ")");
            if (Plugin.ShowTrackName.Value && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Loc.T("now_playing") + ": " + clip.name);
            return true;
        }

        // Reached when every tried track is broken.
        return false;
    }

    private static void StopOwn()
    {
        // Works before _src exists; _lastPlayed and _orders are kept so the next round and a
        // resumed playlist continue where they were.
        if (_src != null)
        {
            _src.Stop();
            _src.clip = null;
        }
        _playingKey = null;
        _playingTrack = null;
        _paused = false;
        _fade = 0f;
        _lastTime = 0f;
    }

    // ------------------------------------------------------------------
    // Late pass: fades and the vanilla duck
    //
    // This runs after the game's own MusicMan has set the real music
    // volume for the frame, so our writes are not overwritten.
    // ------------------------------------------------------------------
    public static void LateTick()
    {
        // Volume is min(1, game volume × track volume) × Smooth(track fade) × Smooth(_fade); each
        // track fade is capped at a third of the clip, so a 6 s clip fades in over at most 2 s.
        if (_src != null)
        {
            float vol = 0f;
            var clip = _src.clip;
            if (clip != null)
            {
                float len = clip.length;
                float pos = Mathf.Clamp(_src.time, 0f, len);
                float trackFade = 1f;
                float fadeIn = Mathf.Min(Plugin.FadeIn.Value, len / 3f);
                // With FadeIn 3, at 1.5 s the fade is 0.5, and Smooth(0.5) is 0.5.
                if (fadeIn > 0.01f) trackFade *= Mathf.Clamp01(pos / fadeIn);
                float fadeOut = Mathf.Min(Plugin.FadeOut.Value, len / 3f);
                if (fadeOut > 0.01f) trackFade *= Mathf.Clamp01((len - pos) / fadeOut);
                // Game volume 0.8 with track volume 1.5 gives min(1, 1.2) = 1, so a boost never
                // goes past full.
                vol = Mathf.Min(1f, GameMusicVolume * TrackVolume(_playingTrack)) * Smooth(trackFade) * Smooth(_fade);
            }
            _src.volume = vol;
            // the single-song preview is played separately: keep our own
            // audio silent while it sounds
            _src.mute = _previewMute;
        }

        DuckOthers();
        DuckVanilla();
    }

    /// <summary>
    /// Finds the music sources of other mods so they can be turned down
    /// while our own playlists play. They are recognized by the game's
    /// music mixer group or by an audio component of their own.
    /// </summary>
    private static void ScanOthers()
    {
        // Scans at most once a second; a source already tracked is kept until destroyed, so its
        // DuckState persists.
        if (Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + 1f;

        foreach (var dead in _others.Keys.Where(k => k == null).ToList()) _others.Remove(dead);

        var vanilla = Source;
        var musicGroup = vanilla != null ? vanilla.outputAudioMixerGroup : null;

        AudioSource[] all;
        // FindObjectsOfTypeAll also returns inactive objects and assets, which the scene check
        // below filters out.
        try { all = Resources.FindObjectsOfTypeAll<AudioSource>(); }
        catch { return; }

        foreach (var src in all)
        {
            if (src == null || src == _src || src == vanilla || _others.ContainsKey(src)) continue;
            var go = src.gameObject;
            if (!go.scene.IsValid()) continue;                  // prefab, not in a scene
            // Objects created by this driver carry this prefix.
            if (go.name.StartsWith("MusicPlaylists_")) continue;
            if (src.spatialBlend > 0.5f) continue;              // only background music, not SFX

            // A source is taken as music if it shares the game music's mixer group or belongs to
            // another mod's music component.
            bool isMusic = musicGroup != null && src.outputAudioMixerGroup == musicGroup;
            if (!isMusic) isMusic = IsMusicMod(go);
            if (!isMusic) continue;

            _others[src] = new DuckState();
            Plugin.Log("Other music source found: " + go.name + " (silenced while your playlist plays)");
        }
    }

    private static bool IsMusicMod(GameObject go)
    {
        // Walks the object and each parent; components from this assembly or assemblies starting
        // with "assembly_" or "UnityEngine" are ignored, and any other counts when its assembly
        // name contains music or audio, or its type name contains music, ignoring case.
        for (var t = go.transform; t != null; t = t.parent)
        {
            foreach (var b in t.GetComponents<MonoBehaviour>())
            {
                if (b == null) continue;
                var type = b.GetType();
                var asm = type.Assembly.GetName().Name;
                if (asm == _ownAssembly || asm.StartsWith("assembly_") || asm.StartsWith("UnityEngine")) continue; // the game's own

                if (asm.IndexOf("music", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    asm.IndexOf("audio", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.Name.IndexOf("music", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }
        return false;
    }

    private static void DuckOthers()
    {
        // Scanning happens only while the feature is on; when it is off f is 1, so earlier writes
        // are handed back.
        bool want = Plugin.DuckOtherMods.Value && Plugin.ModEnabled.Value;
        if (want) ScanOthers();
        if (_others.Count == 0) return;

        float f = want ? Smooth(_duck) : 1f;

        foreach (var kv in _others)
        {
            var src = kv.Key;
            var st = kv.Value;
            if (src == null) continue;

            if (_previewMute != st.Muted)
            {
                src.mute = _previewMute;
                st.Muted = _previewMute;
            }

            // If the volume still equals our last write, the owner has not changed it and its real
            // volume is st.Base. Example: base 0.8 at f 0.5 writes 0.4; reading 0.4 next frame
            // gives 0.8, while a new 0.6 from the owner becomes the base and 0.3 is written.
            float cur = st.Written && Mathf.Approximately(src.volume, st.Value) ? st.Base : src.volume;

            // 0.999 or more counts as full volume, leaving the source to its owner.
            if (f >= 0.999f)
            {
                if (st.Written)
                {
                    src.volume = cur; // hand it back untouched
                    st.Written = false;
                }
                continue;
            }

            st.Base = cur;
            st.Value = cur * f;
            src.volume = st.Value;
            st.Written = true;
        }
    }

    private static void DuckVanilla()
    {
        var src = Source;
        // A different source object resets the tracking, so an old base volume is never written
        // onto a new source.
        if (src != _duckSrc)
        {
            _duckSrc = src;
            _duckWritten = false;
            _previewMuteApplied = false;
        }
        if (src == null) return;

        // keep the game's music silent while the preview plays
        if (_previewMute != _previewMuteApplied)
        {
            src.mute = _previewMute;
            _previewMuteApplied = _previewMute;
        }

        float cur = _duckWritten && Mathf.Approximately(src.volume, _duckValue) ? _duckBase : src.volume;
        // Smooth eases the linear _duck: 0.5 stays 0.5, 0.2 becomes 0.104.
        float f = Smooth(_duck);

        if (f >= 0.999f)
        {
            // full volume is the game's business again – never write it
            if (_duckWritten)
            {
                src.volume = cur;
                _duckWritten = false;
            }
            return;
        }

        _duckBase = cur;
        _duckValue = cur * f;
        src.volume = _duckValue;
        _duckWritten = true;
    }

    public static float TrackVolume(string libName)
    {
        var db = PlaylistMenu.EditingDb ?? PlaylistStore.Db; // volumes being edited apply right away
        return db.TrackVolume(libName);
    }

    /// <summary>
    /// Smoothstep 3x² − 2x³: 0 and 1 map to themselves with a flat slope at both ends; inputs are
    /// expected in 0..1.
    /// </summary>
    private static float Smooth(float x) => x * x * (3f - 2f * x);

    private static void Shuffle(List<string> list, string avoidFirst)
    {
        // Fisher–Yates shuffle; the integer Random.Range excludes its upper bound, so j runs from
        // 0 to i.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
        // If the avoided track came first, it is swapped with the last one.
        if (avoidFirst != null && list.Count > 1 && list[0] == avoidFirst)
            (list[0], list[list.Count - 1]) = (list[list.Count - 1], list[0]);
    }

    public static void RestoreAll()
    {
        // Stops our track, writes back base volumes and unmutes only where we wrote, resets _duck
        // to 1 and forgets the tracked sources.
        StopOwn();

        var src = Source;
        if (src != null)
        {
            if (_duckWritten) src.volume = _duckBase;
            if (_previewMuteApplied) src.mute = false;
        }
        _duckWritten = false;
        _previewMuteApplied = false;
        _duck = 1f;

        foreach (var kv in _others)
        {
            if (kv.Key == null) continue;
            if (kv.Value.Written) kv.Key.volume = kv.Value.Base;
            if (kv.Value.Muted) kv.Key.mute = false;
        }
        _others.Clear();
    }
}
