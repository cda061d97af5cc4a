/*
 * A modal editor for per-biome music playlists and the mod's general settings, drawn by OnGUI only
 * while open. BeginEdit clones the stored playlist database into _edit and copies the Plugin
 * config values into the _g fields; the General, Library and Slot views change only these copies.
 * ApplyEdits writes them back and CancelEdits takes a fresh snapshot. Deleting a library file and
 * the "turn on" button in a slot are the exceptions: both write saved state at once. Track preview
 * runs through a private AudioSource that Update starts once AudioCache has the clip, muting the
 * game's music while it plays. Open and Close must be paired, because they set and release the
 * hub's input block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ModHub;
using UnityEngine;
using GUI = UnityEngine.GUI;

namespace MusicPlaylists
{
    /// <summary>
    /// The mod's only UI - drawn by the ModHub hub as a window in the hub's style:
    /// three tabs, the lists bounded to their area by real scroll views, and the
    /// Vanilla / Cancel / Save line at the foot of the window where a dialog puts it.
    ///
    /// Settings and playlists are edited in memory and written out by Save alone.
    /// </summary>
    public class PlaylistMenu
    {
        /// <summary>
        /// Set only by Open and Close. OnGUI draws nothing while this is false, but Update keeps
        /// driving the preview.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// None shows a hint in the right pane. Slot uses _slot as the key into the working
        /// database.
        /// </summary>
        private enum View { None, General, Library, Slot }
        private View _view = View.None;
        /// <summary>
        /// The biome or special key picked in the left list. It means something only while _view is
        /// View.Slot.
        /// </summary>
        private string _slot;
        /// <summary>
        /// True when the slot view shows the library picker instead of the slot's own track list.
        /// Select resets it.
        /// </summary>
        private bool _picker;
        // Text of the add-by-path line, shared by the library and playlist views.
        private string _path = "";

        /// <summary>
        /// _rightScroll is shared by the library, track and picker lists, so Select and the picker
        /// toggle reset it to the top.
        /// </summary>
        private Vector2 _leftScroll, _rightScroll;
        /// <summary>
        /// The status line shows while Time.unscaledTime is below _statusUntil. Unscaled time keeps
        /// the countdown running when the game's timeScale is zero.
        /// </summary>
        private string _status;
        private bool _statusErr;
        private float _statusUntil;
        /// <summary>
        /// A library file waiting for the second click of a delete. _confirmUntil is the moment,
        /// three seconds after the first click, when that click stops counting.
        /// </summary>
        private string _confirmDelete;
        private float _confirmUntil;

        /// <summary>
        /// The same key is passed when the input block is set in Open and released in Close.
        /// </summary>
        private const string BlockOwner = Plugin.Guid;
        /// <summary>
        /// Window size handed to HubUI.Centered. The pane and button offsets in OnGUI and
        /// DrawBottom are fixed numbers sized against it.
        /// </summary>
        private const float W = 1120f, H = 720f;
        /// <summary>
        /// TrackH is both the height of a 40-unit list row and a general vertical step between
        /// lines.
        /// </summary>
        private const float RowH = 52f, TrackH = 40f;
        // Playlist rows are two lines tall: the track, and a volume slider under it.
        private const float TrackRowH = 74f;

        // A private source - never the game's - so previewing can play even when
        // the game has no music system at all.
        private AudioSource _preview;
        /// <summary>
        /// False from the moment a track is requested until Update has found its clip and started
        /// it.
        /// </summary>
        private bool _previewStarted;
        /// <summary>
        /// Records whether this menu set MusicDriver.MuteForPreview, so StopPreview clears only a
        /// mute it set itself.
        /// </summary>
        private bool _mutedMusic;
        /// <summary>
        /// The library name of the track being previewed or still loading, or null when none. List
        /// rows compare against it to show the "||" button and highlight.
        /// </summary>
        public static string PreviewTrack { get; private set; }

        // Stock GUIStyles with clipping on, so text cannot spill onto the arrow
        // buttons. Cached: looking the style up every OnGUI allocates.
        private GUIStyle _nameStyle, _dimStyle, _wrapDimStyle;

        /// <summary>
        /// Keeps an existing working copy, so edits left unsaved when the menu was closed are still
        /// there on reopening, until Save or Cancel.
        /// </summary>
        public void Open()
        {
            if (IsOpen) return;
            if (_edit == null) BeginEdit();
            IsOpen = true;
            EditingDb = _edit;
            ModHubAPI.SetInputBlock(BlockOwner, true);
        }

        /// <summary>
        /// Leaves _edit and the _g fields as they are; only the preview, focus and input block are
        /// released.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            EditingDb = null;
            // Stopping here also lifts the mute on the game's music.
            StopPreview();
            // Drop keyboard focus so a half-typed path is not still being edited.
            GUI.FocusControl(null);
            ModHubAPI.SetInputBlock(BlockOwner, false);
        }

        private void BackToHub()
        {
            // Close runs first, so the input block and preview are released before the hub opens.
            Close();
            // Back to the hub's card list.
            ModHubAPI.OpenHub();
        }

        // --- General edits staged until Save -------------------------------

        private bool _gEnabled, _gShowName;
        private float _gPause, _gFadeIn, _gFadeOut, _gSwitchFade;
        private bool _gSwitchNow, _gDuckOthers;
        /// <summary>
        /// The working clone of PlaylistStore.Db. It is null until the first BeginEdit.
        /// </summary>
        private PlaylistDb _edit;

        /// <summary>
        /// Throws away every staged change by recloning the stored database and rereading each
        /// config value. Open, OnGUI, ApplyEdits and CancelEdits all call it.
        /// </summary>
        private void BeginEdit()
        {
            _edit = PlaylistStore.Db.Clone();
            // Only while open, because Close sets EditingDb to null and Open points it at the
            // working copy.
            if (IsOpen) EditingDb = _edit;
            _gEnabled = Plugin.ModEnabled.Value;
            _gShowName = Plugin.ShowTrackName.Value;
            _gPause = Plugin.PauseSeconds.Value;
            _gFadeIn = Plugin.FadeIn.Value;
            _gFadeOut = Plugin.FadeOut.Value;
            _gSwitchNow = Plugin.SwitchImmediately.Value;
            _gSwitchFade = Plugin.SwitchFade.Value;
            _gDuckOthers = Plugin.DuckOtherMods.Value;
        }

        // The database being edited while the menu is open.
        public static PlaylistDb EditingDb { get; private set; }

        /// <summary>
        /// Config values are written first, then the working playlists are saved through
        /// PlaylistStore.
        /// </summary>
        private void ApplyEdits()
        {
            Plugin.ModEnabled.Value = _gEnabled;
            Plugin.ShowTrackName.Value = _gShowName;
            Plugin.PauseSeconds.Value = _gPause;
            Plugin.FadeIn.Value = _gFadeIn;
            Plugin.FadeOut.Value = _gFadeOut;
            Plugin.SwitchImmediately.Value = _gSwitchNow;
            Plugin.SwitchFade.Value = _gSwitchFade;
            Plugin.DuckOtherMods.Value = _gDuckOthers;
            PlaylistStore.Save(_edit);
            // Re-snapshot so a later Cancel reverts to what was just saved.
            BeginEdit();
            Status(Loc.T("applied"), false);
        }

        private void CancelEdits()
        {
            // Discards the staged settings and playlist edits alike.
            BeginEdit();
            Status(Loc.T("reverted"), false);
        }

        /// <summary>
        /// Only the working copy changes, so this takes effect on Save and is undone by Cancel.
        /// </summary>
        private void AllVanilla()
        {
            // Every playlist is switched off; their tracks stay.
            foreach (var pl in _edit.playlists) pl.enabled = false;
            Status(Loc.T("vanilla_done"), false);
        }

        // --- Preview ---------------------------------------------------------

        // Advances the preview's state and its volume every frame, also while
        // the menu is closed.
        public void Update()
        {
            // Nothing is previewing or loading.
            if (PreviewTrack == null) return;

            // Checked before the clip, so a track that failed to load is reported and cleared
            // instead of waiting forever.
            if (AudioCache.IsFailed(PreviewTrack))
            {
                Status(Track(PreviewTrack) + ": " + Loc.T("failed"), true);
                StopPreview();
                return;
            }

            // While the clip is null and playback has not started, no branch below runs, and the
            // check repeats next frame.
            var clip = AudioCache.Get(PreviewTrack);
            if (!_previewStarted && clip != null)
            {
                EnsurePreviewSource();
                _preview.clip = clip;
                _preview.volume = PreviewVolume();
                _preview.Play();
                _previewStarted = true;

                // The game's music is muted only once the preview is actually audible, not while
                // it loads.
                MusicDriver.MuteForPreview = true;
                _mutedMusic = true;
            }
            else if (_previewStarted && (_preview == null || !_preview.isPlaying))
                StopPreview();
            else if (_previewStarted)
                _preview.volume = PreviewVolume();
        }

        /// <summary>
        /// Created once, on first play, and kept across scene loads by DontDestroyOnLoad.
        /// </summary>
        private void EnsurePreviewSource()
        {
            if (_preview != null) return;
            var go = new GameObject("MusicPlaylists_Preview");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _preview = go.AddComponent<AudioSource>();
            _preview.playOnAwake = false;
            // spatialBlend 0 makes the source fully 2D, so its loudness does not depend on where
            // the listener is.
            _preview.spatialBlend = 0f;
            _preview.loop = false;
            // Join the game's music group, so the game's volume settings govern it.
            var game = MusicDriver.Source;
            // With no game source, the output group is left unset.
            if (game != null) _preview.outputAudioMixerGroup = game.outputAudioMixerGroup;
        }

        /// <summary>
        /// Pressing play on the track already previewing stops it. Pressing play on any other track
        /// replaces the current preview.
        /// </summary>
        private void TogglePreview(string track)
        {
            if (PreviewTrack == track)
            {
                StopPreview();
                return;
            }
            StopPreview();
            PreviewTrack = track;
            // Update starts the new clip once AudioCache delivers it.
            _previewStarted = false;
            // A track that failed once is retryable when someone presses play.
            AudioCache.Retry(track);
            AudioCache.Request(track);
        }

        /// <summary>
        /// Also called when nothing is previewing; each step checks its own state first.
        /// </summary>
        private void StopPreview()
        {
            if (_preview != null) _preview.Stop();
            PreviewTrack = null;
            _previewStarted = false;
            if (_mutedMusic)
            {
                MusicDriver.MuteForPreview = false;
                _mutedMusic = false;
            }
        }

        // --- Window --------------------------------------------------------

        public void OnGUI()
        {
            // Drawing only; the preview keeps going through Update while closed.
            if (!IsOpen) return;

            // Covers OnGUI running before any Open has taken a snapshot.
            if (_edit == null) BeginEdit();

            HubUI.Ensure();
            EnsureStyles();
            // EndScaled sits in the finally block, so the scaling is undone even on the early
            // returns after the back and close buttons.
            var prev = HubUI.BeginScaled();
            try
            {
                var win = HubUI.Centered(prev, W, H);
                HubUI.Window(win, Loc.T("title"), false);

                // Back home is the button in the corner, not small text under the title.
                if (HubUI.Button(new Rect(win.x + 18, win.y + 18, 42, 42), "<"))
                {
                    BackToHub();
                    return;
                }
                if (HubUI.CloseButton(win)) { Close(); return; }

                // 88 units are left for the title and 104 for the status line and buttons. For a W
                // by H window, the left pane is 340 wide and the right pane 1120 - 24 - 364 - 24 =
                // 708 wide, both 528 tall.
                float top = win.y + 88f;
                float bottom = win.yMax - 104f;
                var left = new Rect(win.x + 24f, top, 340f, bottom - top);
                var right = new Rect(left.xMax + 24f, top, win.xMax - 24f - (left.xMax + 24f), bottom - top);

                DrawLeft(left);
                DrawRight(right);
                DrawBottom(win);
            }
            finally
            {
                HubUI.EndScaled();
            }
        }

        /// <summary>
        /// Built once and then reused. OnGUI calls this after HubUI.Ensure, and the styles derive
        /// from HubUI's label styles.
        /// </summary>
        private void EnsureStyles()
        {
            if (_nameStyle != null) return;
            _nameStyle = new GUIStyle(HubUI.NoWrap(HubUI.LabelStyle)) { clipping = TextClipping.Clip };
            _dimStyle = new GUIStyle(HubUI.NoWrap(HubUI.LabelDimStyle)) { clipping = TextClipping.Clip };
            _wrapDimStyle = new GUIStyle(HubUI.LabelDimStyle) { wordWrap = true };
        }

        // --- Left: the three tabs ----------------------------------------

        private void DrawLeft(Rect r)
        {
            float y = r.y;
            if (HubUI.Button(new Rect(r.x, y, r.width, 38f), Loc.T("general"))) Select(View.General, null);
            y += 44f;
            if (HubUI.Button(new Rect(r.x, y, r.width, 38f),
                Loc.T("library") + " (" + Storage.LibraryFiles().Count + ")")) Select(View.Library, null);
            y += 50f;

            HubUI.Header(new Rect(r.x, y, r.width, 32f), Loc.T("biomes"));
            y += TrackH;

            string[] biomes = MusicDriver.Biomes;
            var view = new Rect(r.x, y, r.width, r.yMax - y);
            // Each biome takes 56 units (RowH plus a 4-unit gap), plus TrackH for the "special"
            // header. For example, 10 biomes give 600. The content is at least as tall as the
            // view, so a short list still fills it.
            var content = new Rect(0, 0, view.width - 18f, Mathf.Max(biomes.Length * 56f + TrackH, view.height - 2f));
            _leftScroll = GUI.BeginScrollView(view, _leftScroll, content);
            float ry = 0f;
            // The "special" header goes before the first key that IsSpecial accepts, and only
            // once.
            bool specialHeader = false;
            for (int i = 0; i < biomes.Length; i++)
            {
                string key = biomes[i];
                if (!specialHeader && MusicDriver.IsSpecial(key))
                {
                    specialHeader = true;
                    HubUI.Header(new Rect(0, ry + 4f, content.width, 30f), Loc.T("special"));
                    ry += TrackH;
                }
                var row = new Rect(0, ry, content.width, RowH);
                ry += RowH + 4f;
                // Inside a scroll view the mouse position is in content coordinates, matching the
                // row rectangles.
                bool hover = row.Contains(Event.current.mousePosition);
                bool sel = _view == View.Slot && _slot == key;
                HubUI.Slot(row, hover, sel);

                var pl = _edit.Find(key);
                // The gold dot means the working copy has this playlist enabled with at least one
                // track.
                bool has = pl != null && pl.enabled && pl.tracks.Count > 0;
                HubUI.Dot(new Vector2(row.x + 16f, row.center.y), 10f, has ? HubUI.GoldBright : HubUI.TextDim);
                // Two lines. The name on top, "you are here" small and dimmed under
                // it, so the user can see where they themselves are while looking at
                // a list that otherwise has no "current" item.
                GUI.Label(new Rect(row.x + 30f, row.y + 4f, row.width - 80f, 26f),
                    Loc.BiomeName(key), _nameStyle);
                if (key == MusicDriver.CurrentPlace || key == MusicDriver.CurrentBiome)
                    GUI.Label(new Rect(row.x + 30f, row.y + 27f, row.width - 80f, 20f),
                        Loc.T("you_are_here"), _dimStyle);
                // The track count is shown even when the playlist is switched off.
                if (pl != null && pl.tracks.Count > 0)
                    GUI.Label(new Rect(row.xMax - 48f, row.y, TrackH, row.height), pl.tracks.Count.ToString(), _dimStyle);
                // An invisible button over the whole row, drawn after the labels, makes any click
                // on the row select it.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) Select(View.Slot, key);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Switching views also closes the picker, scrolls the right pane to the top and cancels a
        /// pending delete.
        /// </summary>
        private void Select(View v, string slot)
        {
            _view = v;
            _slot = slot;
            _picker = false;
            _rightScroll = Vector2.zero;
            _confirmDelete = null;
        }

        // --- Right: depends on the tab ------------------------------------

        private void DrawRight(Rect r)
        {
            switch (_view)
            {
                case View.General: DrawGeneral(r); break;
                case View.Library: DrawLibrary(r); break;
                case View.Slot: DrawSlot(r); break;
                default:
                    GUI.Label(new Rect(r.x, r.y + TrackH, r.width, 60f), Loc.T("pick_biome"), _nameStyle);
                    GUI.Label(new Rect(r.x, r.y + 80f, r.width, 80f), Loc.T("biome_hint"), _wrapDimStyle);
                    break;
            }
        }

        // Settings are staged here and written out by Save.
        private void DrawGeneral(Rect r)
        {
            // Every control reads and writes the _g fields, never the config entries.
            float y = r.y;
            HubUI.Header(new Rect(r.x, y, r.width, 36f), Loc.T("general"));
            y += 48f;

            _gEnabled = HubUI.Toggle(new Rect(r.x, y, r.width, 32f), _gEnabled, Loc.T("mod_enabled"));
            y += TrackH;
            _gShowName = HubUI.Toggle(new Rect(r.x, y, r.width, 32f), _gShowName, Loc.T("show_name"));
            y += TrackH;
            _gDuckOthers = HubUI.Toggle(new Rect(r.x, y, r.width, 32f), _gDuckOthers, Loc.T("duck_others"));
            y += TrackH;

            // Read-only: the game's own music volume as a percentage, e.g. 0.75 gives 75%.
            GUI.Label(new Rect(r.x, y, r.width, 30f),
                Loc.T("volume_game") + "  " + Mathf.RoundToInt(MusicDriver.GameMusicVolume * 100f) + "%",
                _dimStyle);
            y += 36f;

            // Slider values are snapped to steps: five seconds for the pause, half
            // a second for the fades.
            _gPause = Mathf.Round(HubUI.SliderText(new Rect(r.x, y, r.width, 34f), Loc.T("pause_len"),
                _gPause, 0f, 300f, Seconds(_gPause), "0", 260f) / 5f) * 5f;
            y += 44f;
            _gFadeIn = Mathf.Round(HubUI.SliderText(new Rect(r.x, y, r.width, 34f), Loc.T("fade_in"),
                _gFadeIn, 0f, 15f, Seconds(_gFadeIn), "0.#", 260f) * 2f) / 2f;
            y += 44f;
            _gFadeOut = Mathf.Round(HubUI.SliderText(new Rect(r.x, y, r.width, 34f), Loc.T("fade_out"),
                _gFadeOut, 0f, 15f, Seconds(_gFadeOut), "0.#", 260f) * 2f) / 2f;
            y += 44f;

            _gSwitchNow = HubUI.Toggle(new Rect(r.x, y, r.width, 32f), _gSwitchNow, Loc.T("switch_now"));
            y += TrackH;
            // The switch-fade slider shows only when switching is immediate. y still advances, so
            // the text below stays put either way.
            if (_gSwitchNow)
            {
                _gSwitchFade = Mathf.Round(HubUI.SliderText(new Rect(r.x, y, r.width, 34f), Loc.T("switch_fade"),
                    _gSwitchFade, 0.5f, 10f, _gSwitchFade.ToString("0.#") + " " + Loc.T("sec"), "0.#", 260f) * 2f) / 2f;
            }
            y += 44f;

            GUI.Label(new Rect(r.x, y, r.width, 76f), Loc.T("storage_info"), _wrapDimStyle);
            y += 78f;
            GUI.Label(new Rect(r.x, y, r.width, TrackH), Loc.T("folder") + " " + Storage.Root, _wrapDimStyle);
        }

        // --- The library: everything in music/, import, manage, delete -----

        private void DrawLibrary(Rect r)
        {
            // Read from Storage on every repaint, so files added or removed outside the game show
            // up without a refresh.
            var files = Storage.LibraryFiles();
            float y = r.y;

            HubUI.Header(new Rect(r.x, y, r.width, 36f), Loc.T("library") + " (" + files.Count + ")");
            y += 46f;

            DrawPathLine(new Rect(r.x, y, r.width, 34f), Loc.T("import"), false);
            y += 42f;

            // Three equal buttons with two 8-unit gaps between them.
            float bw = (r.width - 16f) / 3f;
            if (HubUI.Button(new Rect(r.x, y, bw, 36f), Loc.T("take_import")))
            {
                // The list returned holds the files taken in; an empty list is reported as an
                // error.
                var added = Storage.TakeFromImportFolder();
                if (added.Count == 0) Status(Loc.T("import_none"), true);
                else Status(Loc.F("imported", added.Count), false);
            }
            if (HubUI.Button(new Rect(r.x + bw + 8f, y, bw, 36f), Loc.T("open_lib"))) Storage.OpenFolder(Storage.LibraryDir);
            if (HubUI.Button(new Rect(r.x + 2 * (bw + 8f), y, bw, 36f), Loc.T("open_import"))) Storage.OpenFolder(Storage.ImportDir);
            y += 46f;

            var area = new Rect(r.x, y, r.width, r.yMax - y);
            if (files.Count == 0)
            {
                GUI.Label(area, Loc.T("lib_empty"), _wrapDimStyle);
                return;
            }

            // Rows are 40 tall on a 44-unit pitch.
            var content = new Rect(0, 0, area.width - 18f, Mathf.Max(files.Count * 44f, area.height - 2f));
            _rightScroll = GUI.BeginScrollView(area, _rightScroll, content);
            for (int i = 0; i < files.Count; i++)
            {
                string f = files[i];
                var row = new Rect(0, i * 44f, content.width, TrackH);
                HubUI.Slot(row, row.Contains(Event.current.mousePosition), PreviewTrack == f);

                if (HubUI.Button(new Rect(row.x + 4f, row.y + 3f, 34f, 34f), PreviewTrack == f ? "||" : ">")) TogglePreview(f);

                // How many playlists are using it.
                int used = _edit.playlists.Count(p => p.tracks.Contains(f));
                // Bytes to megabytes, e.g. 5,242,880 bytes shows as "5.0 MB".
                string size = (Storage.SizeOf(f) / (1024f * 1024f)).ToString("0.0") + " MB";
                if (used > 0) size += "  ·  " + used + " " + Loc.T("used_in");

                GUI.Label(new Rect(row.x + 46f, row.y, row.width - 300f, row.height), Track(f), _nameStyle);
                GUI.Label(new Rect(row.xMax - 250f, row.y, 200f, row.height), size, _dimStyle);

                // Two-click delete: the first click arms the row for three seconds, and a second
                // click in that time deletes. Once the time runs out, the button returns to "x".
                // The wide confirm button covers the size label.
                bool confirm = _confirmDelete == f && Time.unscaledTime < _confirmUntil;
                var delRect = confirm ? new Rect(row.xMax - 250f, row.y + 3f, 244f, 34f) : new Rect(row.xMax - 40f, row.y + 3f, 34f, 34f);
                if (HubUI.Button(delRect, confirm ? Loc.T("confirm_del") : "x"))
                {
                    if (confirm) DeleteFromLibrary(f);
                    else { _confirmDelete = f; _confirmUntil = Time.unscaledTime + 3f; }
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// The preview and cached clip are released before the file goes. If Storage.Delete fails,
        /// the playlists are left untouched.
        /// </summary>
        private void DeleteFromLibrary(string f)
        {
            if (PreviewTrack == f) StopPreview();
            AudioCache.Unload(f);
            if (!Storage.Delete(f)) return;

            // Removed from every slot, the working copy and the saved one alike, so
            // the Save that may follow cannot write a playlist back for a file that
            // is gone. The volume rides along with the track.
            foreach (var pl in _edit.playlists) pl.tracks.RemoveAll(t => t == f);
            _edit.trackVolumes.Remove(f);

            // The saved database is pruned and saved on its own, so the deletion persists even if
            // the user then presses Cancel; other unsaved edits stay unsaved.
            var saved = PlaylistStore.Db.Clone();
            foreach (var pl in saved.playlists) pl.tracks.RemoveAll(t => t == f);
            saved.trackVolumes.Remove(f);
            PlaylistStore.Save(saved);

            _confirmDelete = null;
            Status(Loc.F("deleted", Track(f)), false);
        }

        // --- A slot: its options and its track list ------------------------

        private void DrawSlot(Rect r)
        {
            // A slot view with no slot falls back to the hint.
            if (string.IsNullOrEmpty(_slot)) { _view = View.None; return; }
            // The slot's playlist in the working copy. The toggles and lists below change it in
            // place.
            Playlist pl = _edit.GetOrCreate(_slot);

            float y = r.y;

            // The header marks whether the player is in this place and whether its music is
            // playing now.
            bool here = _slot == MusicDriver.CurrentPlace || _slot == MusicDriver.CurrentBiome;
            bool playing = MusicDriver.PlayingKey == _slot;
            HubUI.Header(new Rect(r.x, y, r.width, 36f),
                Loc.BiomeName(_slot)
                + (here ? "  ·  " + Loc.T("you_are_here") : "")
                + (playing ? "  ·  " + Loc.T("playing_here") : ""));
            y += 36f;

            if (MusicDriver.IsSpecial(_slot))
            {
                // Special keys show a hint, one for home and one for all others, in place of the
                // slots they replace.
                GUI.Label(new Rect(r.x, y, r.width, 44f), Loc.T(_slot == MusicDriver.Home ? "home_hint" : "dungeon_hint"), _wrapDimStyle);
                y += 48f;
            }
            else
            {
                var slots = MusicDriver.SlotsOf(_slot);
                // An empty slot list shows the "slots_later" text instead.
                string joined = slots.Count == 0
                    ? Loc.T("slots_later")
                    : string.Join(", ", slots.Select(s =>
                    {
                        // The slot's time of day in the user's language, when there is one.
                        var t = Loc.TimeOfSlot(s);
                        // TimeOfSlot returning an empty string leaves just the slot name.
                        return t.Length > 0 ? s + " (" + t + ")" : s;
                    }));
                GUI.Label(new Rect(r.x, y, r.width, 22f), Loc.T("replaces") + " " + joined, _dimStyle);
                y += 30f;
            }

            float hw = (r.width - 16f) / 2f;
            pl.enabled = HubUI.Toggle(new Rect(r.x, y, hw, 32f), pl.enabled, Loc.T("own_music"));
            pl.shuffle = HubUI.Toggle(new Rect(r.x + hw + 16f, y, hw, 32f), pl.shuffle, Loc.T("shuffle"));
            y += 38f;
            pl.continuous = HubUI.Toggle(new Rect(r.x, y, r.width, 32f), pl.continuous, Loc.T("continuous"));
            y += TrackH;

            // Warns when either the live or the staged setting is off. The button sets both at
            // once, without waiting for Save.
            if (!Plugin.ModEnabled.Value || !_gEnabled)
            {
                var warn = new GUIStyle(_dimStyle);
                warn.normal.textColor = HubUI.Danger;
                GUI.Label(new Rect(r.x, y, r.width - 250f, 30f), Loc.T("mod_off_warn"), warn);
                if (HubUI.Button(new Rect(r.xMax - 240f, y - 2f, 240f, 34f), Loc.T("mod_turn_on")))
                {
                    _gEnabled = true;
                    Plugin.ModEnabled.Value = true;
                    Status(Loc.T("mod_turned_on"), false);
                }
            }
            else GUI.Label(new Rect(r.x, y, r.width, 30f), Loc.T("volume_game"), _dimStyle);
            y += 38f;

            HubUI.Header(new Rect(r.x, y, r.width - 230f, 34f), Loc.T("tracks") + " (" + pl.tracks.Count + ")");
            // The picker and the track list share _rightScroll, so it is reset on each toggle.
            if (HubUI.Button(new Rect(r.xMax - 220f, y, 220f, 34f), _picker ? Loc.T("back_tracks") : Loc.T("from_library")))
            {
                _picker = !_picker;
                _rightScroll = Vector2.zero;
            }
            y += 42f;

            // Leave room at the bottom for the add-by-path line.
            var area = new Rect(r.x, y, r.width, r.yMax - y - 44f);
            if (_picker) DrawPicker(area, pl);
            else DrawTracks(area, pl);

            // Add by path, pinned to the foot of the view like the bottom buttons.
            DrawPathLine(new Rect(r.x, r.yMax - 36f, r.width, 34f), Loc.T("add"), true);
        }

        private void DrawTracks(Rect area, Playlist pl)
        {
            if (pl.tracks.Count == 0)
            {
                GUI.Label(area, Loc.T("no_tracks"), _wrapDimStyle);
                return;
            }

            // Rows are TrackRowH (74) tall on a 78-unit pitch.
            var content = new Rect(0, 0, area.width - 18f, Mathf.Max(pl.tracks.Count * 78f, area.height - 2f));
            _rightScroll = GUI.BeginScrollView(area, _rightScroll, content);
            // -1 and 0 mean no move and no removal this frame.
            int moveFrom = -1, moveDir = 0, remove = -1;
            for (int i = 0; i < pl.tracks.Count; i++)
            {
                string t = pl.tracks[i];
                var row = new Rect(0, i * 78f, content.width, TrackRowH);
                HubUI.Slot(row, row.Contains(Event.current.mousePosition), PreviewTrack == t);

                // The volume sits under the name so it reads as belonging to that
                // one track.
                var top = new Rect(row.x, row.y, row.width, TrackH);
                float cur = _edit.TrackVolume(t);
                // Range 0.05 to 2 (5% to 200%), snapped to 0.05: 1.23 * 20 = 24.6 rounds to 25,
                // giving 1.25. Approximately avoids writing back float noise when nothing moved.
                float nv = HubUI.SliderText(new Rect(row.x + 46f, row.y + TrackH - 2f, row.width - 60f, 32f),
                    Loc.T("track_vol"), cur, 0.05f, 2f, Mathf.RoundToInt(cur * 100f) + "%", "0.##", 150f);
                nv = Mathf.Round(nv * 20f) / 20f;
                if (!Mathf.Approximately(nv, cur)) _edit.SetTrackVolume(t, nv);

                if (HubUI.Button(new Rect(top.x + 4f, top.y + 3f, 34f, 34f), PreviewTrack == t ? "||" : ">")) TogglePreview(t);
                GUI.Label(new Rect(top.x + 46f, top.y, 26f, top.height), (i + 1) + ".", _dimStyle);

                GUI.Label(new Rect(top.x + 74f, top.y, top.width - 330f, top.height), Track(t), _nameStyle);

                // A missing file is shown before a failed load, and a failed load before loading.
                string state = null;
                if (!Storage.Exists(t)) state = Loc.T("missing");
                else if (AudioCache.IsFailed(t)) state = Loc.T("failed");
                else if (AudioCache.IsLoading(t)) state = Loc.T("loading");
                if (state != null)
                    GUI.Label(new Rect(top.xMax - 250f, top.y, 130f, top.height), state, _dimStyle);

                // The button is drawn on every row; the bound check only decides whether a click
                // counts.
                if (HubUI.Button(new Rect(top.xMax - 116f, top.y + 3f, 34f, 34f), "^") && i > 0) { moveFrom = i; moveDir = -1; }
                if (HubUI.Button(new Rect(top.xMax - 78f, top.y + 3f, 34f, 34f), "v") && i < pl.tracks.Count - 1) { moveFrom = i; moveDir = 1; }
                if (HubUI.Button(new Rect(top.xMax - 40f, top.y + 3f, 34f, 34f), "x")) remove = i;
            }
            GUI.EndScrollView();

            // Moves and removals are applied after the loop and EndScrollView, so the list never
            // changes while it is being drawn. A click on "^" at the first row or "v" at the last
            // is ignored, which keeps moveFrom + moveDir inside the list.
            if (moveFrom >= 0)
            {
                string s = pl.tracks[moveFrom];
                pl.tracks[moveFrom] = pl.tracks[moveFrom + moveDir];
                pl.tracks[moveFrom + moveDir] = s;
            }
            if (remove >= 0)
            {
                // Taken off the list, not the disk; saved with the rest of the edits.
                if (PreviewTrack == pl.tracks[remove]) StopPreview();
                pl.tracks.RemoveAt(remove);
            }
        }

        private void DrawPicker(Rect area, Playlist pl)
        {
            // A file already in the playlist shows a label instead of "+", so the picker cannot
            // add it twice. Adding one also switches the playlist on.
            var files = Storage.LibraryFiles();
            if (files.Count == 0)
            {
                GUI.Label(area, Loc.T("lib_empty"), _wrapDimStyle);
                return;
            }
            var content = new Rect(0, 0, area.width - 18f, Mathf.Max(files.Count * 44f, area.height - 2f));
            _rightScroll = GUI.BeginScrollView(area, _rightScroll, content);
            for (int i = 0; i < files.Count; i++)
            {
                string f = files[i];
                var row = new Rect(0, i * 44f, content.width, TrackH);
                HubUI.Slot(row, row.Contains(Event.current.mousePosition), PreviewTrack == f);
                if (HubUI.Button(new Rect(row.x + 4f, row.y + 3f, 34f, 34f), PreviewTrack == f ? "||" : ">")) TogglePreview(f);
                GUI.Label(new Rect(row.x + 46f, row.y, row.width - 240f, row.height), Track(f), _nameStyle);
                if (pl.tracks.Contains(f)) GUI.Label(new Rect(row.xMax - 180f, row.y, 174f, row.height), Loc.T("in_playlist"), _dimStyle);
                else if (HubUI.Button(new Rect(row.xMax - 40f, row.y + 3f, 34f, 34f), "+"))
                {
                    pl.tracks.Add(f);
                    pl.enabled = true;
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// _path is shared by the library and slot views, so text typed in one is still there in
        /// the other.
        /// </summary>
        private void DrawPathLine(Rect r, string buttonText, bool addToSlot)
        {
            var field = new Rect(r.x, r.y, r.width - 150f, r.height);
            // The ?? keeps _path non-null for the Length check and the import.
            _path = HubUI.TextField(field, _path) ?? "";
            // A placeholder drawn over the empty field.
            if (_path.Length == 0) GUI.Label(new Rect(field.x + 10f, field.y, field.width - 20f, field.height), Loc.T("add_path"), _dimStyle);

            if (!HubUI.Button(new Rect(r.xMax - 140f, r.y, 140f, r.height), buttonText)) return;

            string error;
            var added = Storage.Import(_path, out error);
            // An error is shown only when nothing was added. A partial import that also reports an
            // error takes the success branch and clears the field.
            if (error != null && added.Count == 0)
            {
                switch (error)
                {
                    case "empty": Status(Loc.T("err_empty"), true); break;
                    case "notfound": Status(Loc.T("err_notfound"), true); break;
                    case "format": Status(Loc.T("err_format"), true); break;
                    case "noaudio": Status(Loc.T("err_noaudio"), true); break;
                    // Any other code is passed raw into the "err_other" message.
                    default: Status(Loc.F("err_other", error), true); break;
                }
            }
            else
            {
                _path = "";
                // In a slot, only imported files not already listed are appended. For example,
                // three imported files with one already present report "added 2".
                if (addToSlot && (_view == View.Slot) && _slot != null)
                {
                    var pl = _edit.GetOrCreate(_slot);
                    int n = 0;
                    foreach (var f in added) if (!pl.tracks.Contains(f)) { pl.tracks.Add(f); n++; }
                    // The playlist is switched on even when n is 0.
                    pl.enabled = true;
                    Status(Loc.F("added", n), false);
                }
                else Status(Loc.F("imported", added.Count), false);
            }
        }

        // --- Bottom strip: actions and the status line --------------------

        private void DrawBottom(Rect win)
        {
            // Errors keep the centered style but take the danger color.
            if (_status != null && Time.unscaledTime < _statusUntil)
            {
                var style = new GUIStyle(HubUI.LabelCenterStyle);
                if (_statusErr) style.normal.textColor = HubUI.Danger;
                GUI.Label(new Rect(win.x + 24f, win.yMax - 100f, win.width - 48f, 28f), _status, style);
            }

            // Three 250-wide buttons with 18-unit gaps span 786 units, so starting 393 left of
            // center centers them; 536 is 2 * (250 + 18).
            float x = win.center.x - 393f;
            float y = win.yMax - 66f;
            if (HubUI.Button(new Rect(x, y, 250f, 46f), Loc.T("btn_vanilla"))) AllVanilla();
            if (HubUI.Button(new Rect(x + 250f + 18f, y, 250f, 46f), Loc.T("btn_cancel"))) CancelEdits();
            if (HubUI.Button(new Rect(x + 536f, y, 250f, 46f), Loc.T("btn_apply"))) ApplyEdits();
        }

        /// <summary>
        /// Each message replaces the one before and shows for five seconds of unscaled time.
        /// </summary>
        private void Status(string text, bool error)
        {
            _status = text;
            _statusErr = error;
            _statusUntil = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// Uses the working copy's track volume, so an unsaved slider change is heard. Example: 0.6
        /// * 1.5 = 0.9, while 0.8 * 1.5 = 1.2 is held to 1.
        /// </summary>
        private float PreviewVolume()
        {
            float v = MusicDriver.GameMusicVolume *
                (_edit != null ? _edit.TrackVolume(PreviewTrack) : 1f);
            return Mathf.Min(1f, v);
        }

        /// <summary>
        /// Below 0.25 shows as off, e.g. 0 shows "off" and 2.5 shows "2.5" with the seconds word.
        /// </summary>
        private static string Seconds(float v) => v < 0.25f ? Loc.T("off") : v.ToString("0.#") + " " + Loc.T("sec");

        /// <summary>
        /// The display name drops the directory and extension from a library name.
        /// </summary>
        private static string Track(string libName) => Path.GetFileNameWithoutExtension(libName);
    }
}
