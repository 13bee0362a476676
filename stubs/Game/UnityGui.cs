// Stand-in for Unity's IMGUI (GUI, GUILayout, GUIStyle, Event): records what each pass draws and replays host clicks, taps and slider values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Replays host input rather than a real mouse: controls record what they draw into
    /// Gui.drawing, and buttons and toggles fire only on queued clicks or taps.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    /// <summary>
    /// Members such as MouseMove and ScrollWheel are missing, unlike Unity.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public bool richText = true;
        public bool wordWrap;
        public TextClipping clipping;
        public float fixedHeight, fixedWidth;
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; alignment = other.alignment; richText = other.richText; wordWrap = other.wordWrap;
            clipping = other.clipping; fixedHeight = other.fixedHeight; fixedWidth = other.fixedWidth;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public static GUIStyle none { get; } = new GUIStyle();
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 13 };
        public GUIStyle button = new GUIStyle { fontSize = 13 };
        public GUIStyle toggle = new GUIStyle { fontSize = 13 };
        public GUIStyle textField = new GUIStyle { fontSize = 13 };
        public GUIStyle box = new GUIStyle { fontSize = 13 };
        public GUIStyle horizontalSlider = new GUIStyle();
        public GUIStyle horizontalSliderThumb = new GUIStyle();
        public GUIStyle horizontalScrollbar = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle();
    }

    public sealed class Event
    {
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
        public Vector2 delta;
        /// <summary>
        /// Never null and Repaint until set, unlike Unity, where Event.current is null outside GUI
        /// code.
        /// </summary>
        public static Event current { get; internal set; } = new Event();
        public void Use() => type = EventType.Used;
    }

    public sealed class GUILayoutOption
    {
        internal float width = -1f, height = -1f;
    }

    /// <summary>One thing a GUI pass drew.</summary>
    public sealed class GuiItem
    {
        public string Kind, Text;
        public Rect Rect;
        public int FontSize;
        public Color Color;
        public override string ToString() => $"{Kind} \"{Text}\" rect={Rect} size={FontSize} color={Gui.Hex(Color)}";
    }

    /// <summary>Stand-in only: what the last pass drew and what the host asked to click or slide.</summary>
    public static class Gui
    {
        internal static List<GuiItem> drawing = new List<GuiItem>();
        public static IReadOnlyList<GuiItem> LastPass { get; internal set; } = new List<GuiItem>();
        internal static readonly List<string> clicks = new List<string>();
        internal static readonly List<KeyValuePair<string, float>> slides = new List<KeyValuePair<string, float>>();
        internal static string lastLabel = "";
        private static Vector2? _tap;

        public static void Click(string text) { lock (clicks) clicks.Add(text); }
        /// <summary>A mouse click at a screen point in the next pass: the first button/toggle whose rect holds it takes it.</summary>
        public static void Tap(float x, float y) => _tap = new Vector2(x, y);
        public static void Slide(string label, float value) { lock (slides) slides.Add(new KeyValuePair<string, float>(label, value)); }

        public static string Hex(Color c) =>
            "#" + ((int)(Mathf.Clamp01(c.r) * 255)).ToString("X2") + ((int)(Mathf.Clamp01(c.g) * 255)).ToString("X2")
                + ((int)(Mathf.Clamp01(c.b) * 255)).ToString("X2") + ((int)(Mathf.Clamp01(c.a) * 255)).ToString("X2");

        internal static void BeginPass()
        {
            drawing = new List<GuiItem>();
            lastLabel = "";
            GUILayout.Reset();
        }
        internal static void EndPass() { LastPass = drawing; _tap = null; }

        internal static Rect Record(string kind, string text, Rect r, GUIStyle st, Color tint)
        {
            if (kind == "label") lastLabel = text ?? "";
            var m = GUI.matrix;
            var p = m.MultiplyPoint(new Vector3(r.x, r.y, 0f));
            var at = new Rect(p.x, p.y, r.width * m.m00, r.height);
            drawing.Add(new GuiItem
            {
                Kind = kind, Text = text ?? "", Rect = at,
                FontSize = st != null && st.fontSize > 0 ? st.fontSize : 13, Color = tint,
            });
            return at;
        }

        /// <summary>The pending tap, if this control's rect (as `screen` prints it) holds it.</summary>
        internal static bool TakeTap(Rect r)
        {
            if (_tap is not Vector2 p || !r.Contains(p)) return false;
            _tap = null;
            return true;
        }

        /// <summary>A pending click whose text is in this control's text is taken by it.</summary>
        internal static bool TakeClick(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            lock (clicks)
            {
                int i = clicks.FindIndex(c => text.Contains(c));
                if (i < 0) return false;
                clicks.RemoveAt(i);
                return true;
            }
        }

        internal static bool TakeSlide(out float v)
        {
            v = 0f;
            lock (slides)
            {
                int i = slides.FindIndex(s => lastLabel.Contains(s.Key));
                if (i < 0) return false;
                v = slides[i].Value;
                slides.RemoveAt(i);
                return true;
            }
        }
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }

        private static Color Tint => contentColor * color;

        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        public static void Label(Rect r, string text, GUIStyle st) => Gui.Record("label", text, r, st, Tint);
        public static void Box(Rect r, string text) => Gui.Record("box", text, r, skin.box, Tint);
        public static bool Button(Rect r, string text) => Button(r, text, skin.button);
        public static bool Button(Rect r, string text, GUIStyle st)
        {
            var at = Gui.Record("button", text, r, st, Tint);
            // True for a queued Click whose text is contained in this text or a pending Tap inside
            // the recorded rect, instead of a real press; with both pending, only the Click is
            // taken.
            return Gui.TakeClick(text) || Gui.TakeTap(at);
        }
        /// <summary>
        /// Draws and records nothing, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend) { }
    }

    /// <summary>Automatic layout: a top-to-bottom flow inside the current area, left-to-right inside horizontal groups.</summary>
    public static class GUILayout
    {
        private const float LineH = 22f, DefaultW = 150f;
        private sealed class Group { public float X, Y, W, RowH; public bool Horizontal; public float StartX; }
        private static readonly Stack<Group> _groups = new Stack<Group>();

        internal static void Reset()
        {
            _groups.Clear();
            _groups.Push(new Group { X = 0, Y = 0, W = Screen.width });
        }

        public static GUILayoutOption Width(float w) => new GUILayoutOption { width = w };
        public static GUILayoutOption Height(float h) => new GUILayoutOption { height = h };

        internal static Rect Next(float w, float h)
        {
            var g = _groups.Peek();
            if (g.Horizontal)
            {
                var r = new Rect(g.X, g.Y, w, h);
                g.X += w + 4f;
                if (h > g.RowH) g.RowH = h;
                return r;
            }
            var v = new Rect(g.X, g.Y, w < 0 ? g.W : w, h);
            g.Y += h + 2f;
            return v;
        }

        /// <summary>
        /// Sizes never come from content as in Unity: height 22 and the area width, or 150 in a
        /// horizontal group, unless a Width or Height option sets them.
        /// </summary>
        private static Rect Next(GUILayoutOption[] opts, bool horizontalDefault = false)
        {
            float w = -1f, h = LineH;
            foreach (var o in opts ?? Array.Empty<GUILayoutOption>())
            {
                if (o.width >= 0) w = o.width;
                if (o.height >= 0) h = o.height;
            }
            if (w < 0 && _groups.Peek().Horizontal) w = DefaultW;
            return Next(w, h);
        }

        public static void Label(string text, params GUILayoutOption[] opts) => Label(text, GUI.skin.label, opts);
        public static void Label(string text, GUIStyle st, params GUILayoutOption[] opts) => GUI.Label(Next(opts), text, st);

        public static bool Button(string text, params GUILayoutOption[] opts) => GUI.Button(Next(opts), text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] opts)
        {
            var r = Next(opts);
            var at = Gui.Record("toggle", (value ? "[x]" : "[ ]") + text, r, GUI.skin.toggle, GUI.contentColor * GUI.color);
            return Gui.TakeClick(text) || Gui.TakeTap(at) ? !value : value;
        }

        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] opts)
        {
            Next(opts);
            // Draws nothing and ignores the mouse, unlike Unity; returns a queued Slide whose
            // label is contained in the last label drawn, clamped to the range, else value.
            return Gui.TakeSlide(out float v) ? Mathf.Clamp(v, Mathf.Min(min, max), Mathf.Max(min, max)) : value;
        }

        public static void Space(float px)
        {
            var g = _groups.Peek();
            if (g.Horizontal) g.X += px; else g.Y += px;
        }

        public static void BeginHorizontal(params GUILayoutOption[] opts)
        {
            var p = _groups.Peek();
            _groups.Push(new Group { X = p.X, StartX = p.X, Y = p.Y, W = p.W, Horizontal = true });
        }

        public static void EndHorizontal()
        {
            var g = _groups.Pop();
            var p = _groups.Peek();
            p.Y = g.Y + Math.Max(g.RowH, LineH) + 2f;
        }

        public static void BeginArea(Rect r) => _groups.Push(new Group { X = r.x, Y = r.y, W = r.width });
        public static void EndArea() { if (_groups.Count > 1) _groups.Pop(); }

        public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v, GUIStyle bg)
        {
            var p = _groups.Peek();
            _groups.Push(new Group { X = p.X, Y = p.Y - pos.y, W = p.W - 20f });
            // Returns pos unchanged, ignoring its flags and styles, where Unity returns the
            // position the user scrolled to.
            return pos;
        }
        public static void EndScrollView() { if (_groups.Count > 1) _groups.Pop(); }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The options are ignored here.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] opts) => GUILayout.Next(width, height);
    }
}
