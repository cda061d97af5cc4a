/* Stand-in for the ModHub hub mod, written for this project: the card list that opens a mod's
   window, the input block the mods share, and the widgets and styles they draw with, here through
   the GUI stand-in. */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ModHub
{
    public static class ModHubAPI
    {
        private const string HubOwner = "ModHub";
        private static readonly List<(string id, string title, Action open)> _cards = new();
        private static readonly HashSet<string> _blocks = new();
        private static GameObject _hub;

        public static bool HubOpen { get; private set; }
        /// <summary>True while any owner blocks the game's input.</summary>
        public static bool InputBlocked => _blocks.Count > 0;

        /// <summary>Adds a mod's card; a click on it opens the mod's window through open.</summary>
        public static void Register(string id, string title, Action open)
        {
            _cards.RemoveAll(c => c.id == id);
            _cards.Add((id, title, open));
            if (_hub == null)
            {
                _hub = new GameObject("ModHub");
                UnityEngine.Object.DontDestroyOnLoad(_hub);
                _hub.AddComponent<HubWindow>();
            }
        }

        public static void SetInputBlock(string owner, bool block)
        {
            if (block) _blocks.Add(owner);
            else _blocks.Remove(owner);
        }

        public static void OpenHub() => ShowHub(true);

        private static void ShowHub(bool open)
        {
            HubOpen = open;
            SetInputBlock(HubOwner, open);
        }

        private class HubWindow : MonoBehaviour
        {
            private void OnGUI()
            {
                if (!HubOpen) return;
                HubUI.Ensure();
                float scale = HubUI.BeginScaled();
                try
                {
                    var win = HubUI.Centered(scale, 600f, 130f + 52f * _cards.Count);
                    HubUI.Window(win, "Mods", true);
                    if (HubUI.CloseButton(win)) { ShowHub(false); return; }
                    for (int i = 0; i < _cards.Count; i++)
                    {
                        if (!HubUI.Button(new Rect(win.x + 30f, win.y + 84f + 52f * i, win.width - 60f, 44f), _cards[i].title)) continue;
                        ShowHub(false);
                        _cards[i].open();
                        return;
                    }
                }
                finally { HubUI.EndScaled(); }
            }
        }
    }

    public static class HubUI
    {
        public static readonly Color Text = new(0.93f, 0.9f, 0.82f), TextDim = new(0.6f, 0.58f, 0.52f);
        public static readonly Color GoldBright = new(1f, 0.82f, 0.35f), Danger = new(0.92f, 0.32f, 0.25f);
        public static GUIStyle LabelStyle, LabelDimStyle, LabelCenterStyle, HeaderStyle;

        public static void Ensure()
        {
            if (LabelStyle != null) return;
            LabelStyle = new GUIStyle { wordWrap = true };
            LabelStyle.normal.textColor = Text;
            LabelDimStyle = new GUIStyle(LabelStyle);
            LabelDimStyle.normal.textColor = TextDim;
            LabelCenterStyle = new GUIStyle(LabelStyle);
            HeaderStyle = new GUIStyle(LabelStyle);
            HeaderStyle.normal.textColor = GoldBright;
        }

        /// <summary>Scales the GUI so the hub's 1080-pixel layout fills the screen's height; returns the scale.</summary>
        public static float BeginScaled()
        {
            float scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            return scale;
        }

        public static void EndScaled() => GUI.matrix = Matrix4x4.identity;

        public static Rect Centered(float scale, float width, float height) =>
            new((Screen.width / scale - width) / 2f, (Screen.height / scale - height) / 2f, width, height);

        public static void Window(Rect r, string title, bool dimBehind)
        {
            if (dimBehind) GUI.Box(new Rect(0f, 0f, Screen.width, Screen.height), "");
            GUI.Box(r, "");
            GUI.Label(new Rect(r.x + 80f, r.y + 22f, r.width - 160f, 40f), title, HeaderStyle);
        }

        public static bool Button(Rect r, string text) => GUI.Button(r, text);
        public static bool CloseButton(Rect win) => GUI.Button(new Rect(win.xMax - 100f, win.y + 18f, 82f, 42f), "Close");
        public static void Header(Rect r, string text) => GUI.Label(r, text, HeaderStyle);
        public static void Slot(Rect r, bool hover, bool selected) => GUI.Box(r, "");
        public static void Dot(Vector2 center, float size, Color color) => GUI.Box(new Rect(center.x - size / 2f, center.y - size / 2f, size, size), "");
        public static bool Toggle(Rect r, bool value, string text) => GUI.Toggle(r, value, text);
        public static string TextField(Rect r, string text) => GUI.TextField(r, text);
        public static GUIStyle NoWrap(GUIStyle style) => new(style) { wordWrap = false };

        /// <summary>
        /// A label, a slider, the value's own text, and the number in the given format.
        /// </summary>
        public static float SliderText(Rect r, string label, float value, float min, float max, string valueText, string format, float labelWidth)
        {
            GUI.Label(new Rect(r.x, r.y, labelWidth, r.height), label, LabelStyle);
            var slider = new Rect(r.x + labelWidth + 8f, r.y + r.height / 2f - 8f, r.width - labelWidth - 178f, 16f);
            GUI.Label(new Rect(slider.xMax + 8f, r.y, 80f, r.height), valueText, LabelDimStyle);
            GUI.Box(new Rect(r.xMax - 74f, r.y, 74f, r.height), value.ToString(format, CultureInfo.InvariantCulture));
            return GUI.HorizontalSlider(slider, value, min, max);
        }
    }
}
