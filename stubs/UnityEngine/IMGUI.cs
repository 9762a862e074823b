// Stand-in for Unity's immediate-mode GUI (IMGUI): Event.current, GUI.BeginGroup offsets and
// clipping, GUI.Button hit tests (down and up on the same control), labels and boxes recorded
// for the stand-in game's `screen` command, and GUIStyle.CalcSize from the text's length.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; richText = other.richText; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        private float Size => fontSize > 0 ? fontSize : 13;

        /// <summary>Each character is half the font size wide, each line 1.25 times its height.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            // Unity measures with the font's glyphs and the style's padding; this stub ignores
            // font, fontStyle and rich-text tags, so markup counts as characters.
            float w = 0;
            foreach (string line in (c?.text ?? "").Split('\n')) w = Math.Max(w, line.Length * Size * 0.5f);
            return new Vector2(w, (c?.text ?? "").Split('\n').Length * Size * 1.25f);
        }

        public float CalcHeight(GUIContent c, float width)
        {
            int lines = 0;
            float perLine = Math.Max(1, (int)(width / (Size * 0.5f)));
            foreach (string line in (c?.text ?? "").Split('\n')) lines += Math.Max(1, (int)Math.Ceiling(line.Length / perLine));
            return lines * Size * 1.25f;
        }
    }

    public static class GUI
    {
        private static readonly Stack<(Vector2 offset, Rect clip)> Groups = new Stack<(Vector2, Rect)>();
        private static Vector2 _offset;
        private static Rect _clip = new Rect(0, 0, Screen.width, Screen.height);
        private static Rect? _hot;

        public static Color color { get; set; } = Color.white;

        internal static void Reset()
        {
            Groups.Clear();
            _offset = Vector2.zero;
            _clip = new Rect(0, 0, Screen.width, Screen.height);
            color = Color.white;
        }

        internal static Vector2 ToScreen(Vector2 p) => p + _offset;

        private static Rect Abs(Rect r) => new Rect(r.x + _offset.x, r.y + _offset.y, r.width, r.height);

        private static void Record(string text, Rect r)
        {
            Rect a = Abs(r);
            if (Engine.Drawing != null && Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(text) && a.Overlaps(_clip)) Engine.Drawing.Add((text, a));
        }

        /// <summary>
        /// Label and Box draw nothing here, unlike Unity; they only record the text, and the style
        /// is ignored.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Record(text, r);

        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record(content?.text, r);

        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            Rect a = Abs(r);
            Vector2 at = e.mousePosition + _offset;
            bool inside = a.Contains(at) && _clip.Contains(at);
            // Unity tracks the pressed button by its control ID; this stub remembers the pressed
            // rect instead, so any button whose rect matches it within half a pixel takes the
            // release.
            if (e.type == EventType.MouseDown && inside) { _hot = a; e.Use(); }
            else if (e.type == EventType.MouseUp && _hot.HasValue && Same(_hot.Value, a))
            {
                _hot = null;
                e.Use();
                return inside;
            }
            return false;
        }

        private static bool Same(Rect a, Rect b) => Math.Abs(a.x - b.x) < 0.5f && Math.Abs(a.y - b.y) < 0.5f && Math.Abs(a.width - b.width) < 0.5f && Math.Abs(a.height - b.height) < 0.5f;

        /// <summary>
        /// DrawTexture draws nothing in this stub, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend, float aspect, Color c, float border, float radius) { }

        public static void BeginGroup(Rect r, GUIContent content, GUIStyle style)
        {
            Groups.Push((_offset, _clip));
            Rect a = Abs(r);
            _offset = new Vector2(a.x, a.y);
            float x0 = Math.Max(a.x, _clip.x), y0 = Math.Max(a.y, _clip.y);
            _clip = Rect.MinMaxRect(x0, y0, Math.Max(x0, Math.Min(a.xMax, _clip.xMax)), Math.Max(y0, Math.Min(a.yMax, _clip.yMax)));
            Event.current.mousePosition -= new Vector2(r.x, r.y);
        }

        public static void EndGroup()
        {
            Vector2 was = _offset;
            (_offset, _clip) = Groups.Pop();
            Event.current.mousePosition += was - _offset;
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        public static Vector2 GUIToScreenPoint(Vector2 p) => GUI.ToScreen(p);
    }
}
