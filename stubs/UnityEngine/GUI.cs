/* Stand-in for Unity's immediate-mode GUI, written for this project. Nothing is rendered: a
   mouse-down inside a control works it, key-downs type into the focused text field, scroll views
   clip and scroll, and what the Repaint pass draws is recorded in EngineLoop.Drawn. */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown, KeyDown, ScrollWheel, Repaint, Used }

    public class Event
    {
        public static Event current { get; internal set; } = new() { type = EventType.Repaint };
        public EventType type;
        /// <summary>'\b' stands for the backspace key.</summary>
        public char character;
        public Vector2 delta;
        private Vector2 _screen;

        // Set in screen pixels by whoever queues the event; read in the coordinates of the
        // innermost scroll view, as Unity does.
        public Vector2 mousePosition
        {
            get => GUI.ToLocal(_screen);
            set => _screen = value;
        }
        internal Vector2 ScreenPosition => _screen;

        public void Use() => type = EventType.Used;
    }

    public enum TextClipping { Overflow, Clip }

    public class GUIStyleState
    {
        public Color textColor = new(1f, 1f, 1f);
    }

    public class GUIStyle
    {
        public static GUIStyle none => new();
        public GUIStyleState normal = new();
        public TextClipping clipping;
        public bool wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            clipping = other.clipping;
            wordWrap = other.wordWrap;
        }
    }

    public class GUIContent
    {
        public static GUIContent none => new("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public static class GUI
    {
        // Open scroll views: the screen rect each shows and the screen position of its content's origin.
        private static readonly Stack<(Rect view, Vector2 origin)> _views = new();
        private static string _focus;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        private static Vector2 Origin => _views.Count > 0 ? _views.Peek().origin : Vector2.zero;

        /// <summary>
        /// Only the scale entries m00 and m11 of matrix are used here; Unity's GUI.matrix also
        /// applies its translation and rotation, which this stub ignores.
        /// </summary>
        internal static Vector2 ToLocal(Vector2 screen) =>
            new(screen.x / matrix.m00 - Origin.x, screen.y / matrix.m11 - Origin.y);

        private static Rect ToScreen(Rect r) =>
            new((r.x + Origin.x) * matrix.m00, (r.y + Origin.y) * matrix.m11, r.width * matrix.m00, r.height * matrix.m11);

        private static bool Shown(Vector2 p) => _views.All(v => v.view.Contains(p));

        // Only the first control under a mouse-down takes it.
        private static bool Hit(Rect r)
        {
            var e = Event.current;
            if (e.type != EventType.MouseDown || !ToScreen(r).Contains(e.ScreenPosition) || !Shown(e.ScreenPosition)) return false;
            e.Use();
            return true;
        }

        private static void Record(string kind, Rect r, string text, float value = 0f)
        {
            if (Event.current.type != EventType.Repaint) return;
            var s = ToScreen(r);
            if (_views.All(v => v.view.Overlaps(s)))
                EngineLoop.Drawn.Add(new DrawnControl { Kind = kind, Text = text ?? "", Value = value, Rect = s });
        }

        /// <summary>
        /// The style argument is ignored, so its colour, clipping and word wrap change nothing
        /// here, unlike Unity.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
        public static void Box(Rect position, string text) => Record("box", position, text);
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), GUIStyle.none);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("button", position, content.text);
            // Unity's Button returns true on the mouse-up that follows a press inside it; in this
            // stub the press itself does.
            return Hit(position);
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            Record("toggle", position, text, value ? 1f : 0f);
            return Hit(position) ? !value : value;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Record("slider", position, null, value);
            if (!Hit(position)) return value;
            // The value comes from the press position alone; Unity's slider also follows the mouse
            // while it is dragged.
            float at = Mathf.Clamp01((Event.current.mousePosition.x - position.x) / position.width);
            return leftValue + at * (rightValue - leftValue);
        }

        public static string TextField(Rect position, string text)
        {
            text ??= "";
            // A field is known by where it stands on the screen.
            string key = ToScreen(position).ToString();
            Record("field", position, text);
            if (Hit(position)) _focus = key;
            else if (_focus == key && Event.current.type == EventType.KeyDown)
            {
                char c = Event.current.character;
                text = c != '\b' ? text + c : text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                Event.current.Use();
            }
            return text;
        }

        /// <summary>
        /// Focuses a field only when name equals the screen-rect string that TextField keys it by;
        /// Unity matches names given with GUI.SetNextControlName.
        /// </summary>
        public static void FocusControl(string name) => _focus = name;

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var view = ToScreen(position);
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && view.Contains(e.ScreenPosition) && Shown(e.ScreenPosition))
            {
                scrollPosition.y += e.delta.y * 20f;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            _views.Push((view, new Vector2(position.x + Origin.x - scrollPosition.x, position.y + Origin.y - scrollPosition.y)));
            return scrollPosition;
        }

        public static void EndScrollView() => _views.Pop();
    }
}
