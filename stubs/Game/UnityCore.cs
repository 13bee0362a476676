// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, MonoBehaviour, Camera, Screen, Time, Input, Cursor, Texture2D.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";

        /// <summary>
        /// Empty body: there are no scene loads in this stub, whereas Unity marks the object to
        /// survive them.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Destruction takes effect at once here, whereas Unity delays it until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) go.DestroyAll();
            else if (o is Component c) { c.destroyed = true; c.gameObject?.components.Remove(c); }
            else if (o != null) o.destroyed = true;
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.destroyed, bn = (object)b == null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
            live.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is Camera cam) Camera.all.Add(cam);
            return c;
        }

        internal void DestroyAll()
        {
            destroyed = true;
            foreach (var c in components) c.destroyed = true;
            live.Remove(this);
        }

        /// <summary>Every live component of a type, in creation order (stand-in helper for the frame driver).</summary>
        internal static IEnumerable<T> All<T>() where T : Component =>
            live.ToArray().SelectMany(g => g.components.OfType<T>()).Where(c => !c.destroyed).ToList();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Position and Euler angles (pitch x, yaw y); forward follows them as in Unity.</summary>
    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }

        public Vector3 forward
        {
            get
            {
                float p = eulerAngles.x * Mathf.Deg2Rad, y = eulerAngles.y * Mathf.Deg2Rad;
                return new Vector3(Mathf.Sin(y) * Mathf.Cos(p), -Mathf.Sin(p), Mathf.Cos(y) * Mathf.Cos(p));
            }
        }
        public Vector3 right
        {
            get { float y = eulerAngles.y * Mathf.Deg2Rad; return new Vector3(Mathf.Cos(y), 0f, -Mathf.Sin(y)); }
        }
        public Vector3 up => Vector3.Cross(forward, right);
    }

    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new List<Camera>();
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first live camera created.</summary>
        public static Camera main => all.FirstOrDefault(c => c != null);

        /// <summary>Pinhole projection: x/y in pixels from the bottom-left, z = depth along the view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var t = transform;
            Vector3 rel = world - t.position;
            float z = Vector3.Dot(rel, t.forward);
            float f = Screen.height * 0.5f / Mathf.Sin(fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(z) < 1e-6f) z = 1e-6f;
            float x = Vector3.Dot(rel, t.right) / z * f + Screen.width * 0.5f;
            float y = Vector3.Dot(rel, t.up) / z * f + Screen.height * 0.5f;
            return new Vector3(x, y, z);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size, unlike Unity, which reports the actual window or display resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        /// <summary>
        /// Always false in this stub: mouse buttons are never pressed.
        /// </summary>
        public static bool GetMouseButton(int button) => false;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Starts Locked here, whereas Unity starts with CursorLockMode.None.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Debug
    {
        public static void Log(object o) => Console.WriteLine(o);
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object { }

    /// <summary>Pixels are kept, not drawn.</summary>
    public sealed class Texture2D : Texture
    {
        private readonly Color[] _px;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; _px = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) => _px[y * width + x] = c;
        /// <summary>
        /// Empty body: pixels are never uploaded, unlike Unity, which copies them to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}
