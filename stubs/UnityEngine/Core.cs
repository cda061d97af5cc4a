/* Stand-in for the Unity engine's object model and frame loop, written for this project: plain C#,
   one thread, one scene. Only what the mod, the hub stand-in and the host call is here. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // Equals stays by reference; == adds Unity's rule below
    public class Object
    {
        internal static readonly List<Object> Live = new();
        internal bool Destroyed;
        public string name { get; set; }

        public Object() { Live.Add(this); }

        // Unity's rule: a destroyed object compares equal to null.
        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Unity destroys the object only after the current frame's Update loop; here it is
        /// destroyed, and OnDestroy runs, at once.
        /// </summary>
        public static void Destroy(Object o) { if (!Dead(o)) o.OnDestroyed(); }
        // The stand-in has one scene that is never unloaded, so every object already survives.
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }
    }
#pragma warning restore CS0660, CS0661

    public struct Scene
    {
        private readonly bool _loaded;
        internal Scene(bool loaded) { _loaded = loaded; }
        public bool IsValid() => _loaded;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public Transform transform { get; }
        // Every GameObject made at run time lives in the one scene.
        public Scene scene => new(!Destroyed);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            // In Unity a component's name reads and writes its GameObject's name; here it is
            // copied once, so a later rename of either does not reach the other.
            c.name = name;
            Components.Add(c);
            // Unity also calls OnEnable right after Awake and Start before the first Update; this
            // stub sends only Awake.
            EngineLoop.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        internal override void OnDestroyed()
        {
            foreach (var c in Components.ToArray()) Destroy(c);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        internal override void OnDestroyed()
        {
            gameObject.Components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Transform : Component
    {
        /// <summary>
        /// In Unity parent is a property that moves the transform in the scene's hierarchy; here it
        /// is a plain field with no effect on position.
        /// </summary>
        public Transform parent;
        public Vector3 position;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);

        internal override void OnDestroyed()
        {
            EngineLoop.Send(this, "OnDestroy");
            base.OnDestroyed();
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>What one control drawn in the last Repaint pass showed, in screen pixels.</summary>
    public class DrawnControl
    {
        public string Kind, Text;
        public float Value;
        public Rect Rect;
    }

    /// <summary>
    /// The one part Unity itself does not have: the host calls RunFrame to advance the engine by one
    /// frame, in Unity's order, and queues the input events that frame delivers.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<(MonoBehaviour owner, IEnumerator routine, int started)> _routines = new();
        private static int _frame;
        private static readonly Queue<Event> _events = new();
        public static readonly List<DrawnControl> Drawn = new();

        public static void Queue(Event e) => _events.Enqueue(e);

        public static void RunFrame(float dt)
        {
            _frame++;
            Time.Advance(dt);
            foreach (var b in Behaviours()) Send(b, "Update");
            StepRoutines();
            foreach (var b in Behaviours()) Send(b, "LateUpdate");
            foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>()) s.Advance(dt);

            while (_events.Count > 0) Gui(_events.Dequeue());
            Drawn.Clear();
            Gui(new Event { type = EventType.Repaint });
        }

        private static void Gui(Event e)
        {
            Event.current = e;
            foreach (var b in Behaviours()) Send(b, "OnGUI");
        }

        private static List<MonoBehaviour> Behaviours() => Resources.FindObjectsOfTypeAll<MonoBehaviour>().Where(b => b.enabled).ToList();

        /// <summary>Calls a message method by name, as Unity does; an exception is logged and the frame goes on.</summary>
        internal static void Send(Component c, string message)
        {
            var m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null || c.Destroyed) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception in " + c.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        // A routine runs to its first yield at once; later steps come after Update from the next
        // frame on, and one that waits on an AsyncOperation goes on once that is done.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext()) _routines.Add((owner, routine, _frame));
            return new Coroutine();
        }

        private static void StepRoutines()
        {
            foreach (var r in _routines.ToList())
            {
                if (r.started == _frame || r.routine.Current is AsyncOperation op && !op.isDone) continue;
                if (r.owner == null || !r.routine.MoveNext()) _routines.Remove(r);
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
        }
    }

    public static class Application
    {
        // The stand-in's game window never loses focus.
        public static bool isFocused => true;
        /// <summary>
        /// Unity opens the URL in the system's default browser; this stub only prints it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("Open URL: " + url);
    }

    public static class PlayerPrefs
    {
        // The stand-in keeps no saved preferences, so every key has its default.
        public static float GetFloat(string key, float defaultValue) => defaultValue;
    }

    public static class Screen
    {
        /// <summary>
        /// Unity reports the size of the game's window; this stub always gives 1920 by 1080, so
        /// HubUI.BeginScaled always gets a scale of 1.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Random
    {
        private static readonly System.Random _rng = new();
        public static int Range(int minInclusive, int maxExclusive) => _rng.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Max(1e-6f * Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Matrix4x4
    {
        // Only the scale part: the GUI stand-in neither rotates nor moves.
        public float m00, m11;
        public static Matrix4x4 identity => Scale(new Vector3(1f, 1f, 1f));
        public static Matrix4x4 Scale(Vector3 v) => new() { m00 = v.x, m11 = v.y };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public bool Overlaps(Rect o) => o.xMax > x && o.x < xMax && o.yMax > y && o.y < yMax;
        /// <summary>
        /// Unity's Rect prints as (x:…, y:…, width:…, height:…) with two decimals; this stub prints
        /// x,y WxH rounded to whole numbers, the form the host's screen command shows.
        /// </summary>
        public override string ToString() => $"{x:0},{y:0} {width:0}x{height:0}";
    }
}
