// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event). Each call records what it drew.
// The frame loop sends each frame's events (Layout, the mouse/key events made by the player's commands, Repaint);
// the controls drawn during the last Repaint are what the `screen` command prints. Buttons, toggles, sliders and
// text fields react to the MouseDown event whose position lies in their screen rectangle, and use that event.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleToFit }
    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }
    public enum KeyCode { None, A, D, E, Q, S, W, F1, LeftShift, RightShift, Backspace }

    public class Event
    {
        public static Event current { get; internal set; } = new Event(EventType.Layout, KeyCode.None, new Vector2(-1f, -1f));

        internal readonly Vector2 screenMouse; // screen pixels, origin top left

        internal Event(EventType type, KeyCode keyCode, Vector2 screenMouse)
        {
            this.type = type;
            this.keyCode = keyCode;
            this.screenMouse = screenMouse;
        }

        public EventType type { get; private set; }
        public KeyCode keyCode { get; }

        /// <summary>The mouse position in the coordinates of the current GUI.matrix.</summary>
        public Vector2 mousePosition
        {
            get
            {
                Vector3 p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(screenMouse.x, screenMouse.y, 0f));
                return new Vector2(p.x, p.y);
            }
        }

        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        /// <summary>A style named by a string ("Button") is the skin's style of that name.</summary>
        public static implicit operator GUIStyle(string name) =>
            string.Equals(name, "button", StringComparison.OrdinalIgnoreCase) ? GUI.skin.button : GUI.skin.label;

        // Sizes from the font size: a character is 0.55 em wide, a line 1.25 em high (13 px when unset).
        private float Em => fontSize > 0 ? fontSize : 13;
        private float LineHeight => MathF.Round(Em * 1.25f);

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = GUI.Plain(content.text).Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(MathF.Ceiling(longest * Em * 0.55f) + padding.left + padding.right,
                lines.Length * LineHeight + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Math.Max(1f, width - padding.left - padding.right);
            int n = 0;
            foreach (var line in GUI.Plain(content.text).Split('\n'))
                n += wordWrap ? Math.Max(1, (int)MathF.Ceiling(line.Length * Em * 0.55f / inner)) : 1;
            return n * LineHeight + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true, richText = true, padding = new RectOffset(2, 2, 2, 2) };
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 4, 4) };
        public GUIStyle textField { get; } = new GUIStyle { padding = new RectOffset(4, 4, 3, 3) };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(6, 6, 6, 6) };
        internal GUIStyle toggle { get; } = new GUIStyle { padding = new RectOffset(20, 2, 2, 2) };
    }

    public static class GUI
    {
        /// <summary>One thing drawn during the last Repaint: kind, plain text, screen rectangle, state.</summary>
        internal sealed class Item
        {
            public string kind, text, state;
            public Rect rect;
        }

        private static readonly Regex tags = new Regex("</?(color|b|i|size)(=[^>]*)?>");
        private static readonly List<Item> drawn = new List<Item>();
        private static readonly List<Event> queue = new List<Event>();
        private static Vector2 mouse = new Vector2(-1f, -1f);
        private static string typed;
        private static int fields, focus = -1;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text, null);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("button", position, text, null);
            return Hit(position);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content.text, style);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true) =>
            Record("texture", position, "", null);

        /// <summary>Clicking focuses the field; text from the `type` command goes to the focused field, or to the
        /// first field drawn when none is focused.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = fields++;
            if (Hit(position)) focus = id;
            if (typed != null && enabled && (focus == id || (focus < 0 && id == 0)))
            {
                text = (text ?? "") + typed;
                typed = null;
                if (text.Length > maxLength) text = text.Substring(0, maxLength);
            }
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Backspace && enabled
                && (focus == id || (focus < 0 && id == 0)) && !string.IsNullOrEmpty(text))
                text = text.Substring(0, text.Length - 1);
            Record("textfield", position, text, focus == id ? "focused" : null);
            return text;
        }

        /// <summary>A click sets the value in proportion to where it falls along the slider.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Rect s = ToScreen(position);
            if (Hit(position))
                value = leftValue + Math.Clamp((Event.current.screenMouse.x - s.x) / Math.Max(1f, s.width), 0f, 1f) * (rightValue - leftValue);
            Record("slider", position, value.ToString("0.##", CultureInfo.InvariantCulture),
                string.Format(CultureInfo.InvariantCulture, "{0:0.##}..{1:0.##}", leftValue, rightValue));
            return value;
        }

        internal static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            if (Hit(position)) value = !value;
            Record("toggle", position, text, value ? "on" : "off");
            return value;
        }

        // ---- the stand-in's hooks for the frame loop and the player's commands ----

        /// <summary>This frame's events: Layout, the queued mouse and key events, then Repaint. Typed text that no
        /// text field took during the frame is dropped when the loop has gone through the events.</summary>
        internal static IEnumerable<Event> FrameEvents()
        {
            var list = new List<Event> { new Event(EventType.Layout, KeyCode.None, mouse) };
            list.AddRange(queue);
            queue.Clear();
            list.Add(new Event(EventType.Repaint, KeyCode.None, mouse));
            foreach (var e in list) yield return e;
            typed = null;
        }

        /// <summary>Makes e the current event before the OnGUI calls for it; a Repaint starts a new drawn list.</summary>
        internal static void BeginEvent(Event e)
        {
            Event.current = e;
            if (e.type == EventType.Repaint) drawn.Clear();
            if (focus >= fields) focus = -1;
            fields = 0;
            BeginOnGUI();
        }

        /// <summary>Resets the per-script GUI state (matrix, color, enabled, layout), as Unity does for each OnGUI.</summary>
        internal static void BeginOnGUI()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            GUILayout.Reset();
        }

        /// <summary>The `screen` command: one line per item of the last Repaint: kind "text" x y w h [state].</summary>
        internal static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (var i in drawn)
                sb.Append(i.kind).Append(" \"").Append(i.text.Replace("\n", " / ")).Append("\" ")
                    .Append(string.Join(" ", R(i.rect.x), R(i.rect.y), R(i.rect.width), R(i.rect.height)))
                    .Append(i.state == null ? "" : " " + i.state).Append('\n');
            return sb.ToString();
        }

        internal static IReadOnlyList<Item> Items => drawn;

        /// <summary>The `click TEXT` command: clicks the centre of the last-drawn item whose text is TEXT, or else
        /// contains it (ignoring case). False when nothing drawn matches.</summary>
        internal static bool ClickText(string text)
        {
            Item found = null;
            for (int i = drawn.Count - 1; i >= 0 && found == null; i--)
                if (string.Equals(drawn[i].text.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase)) found = drawn[i];
            for (int i = drawn.Count - 1; i >= 0 && found == null; i--)
                if (drawn[i].text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) found = drawn[i];
            if (found == null) return false;
            Click(found.rect.x + found.rect.width / 2f, found.rect.y + found.rect.height / 2f);
            return true;
        }

        /// <summary>The `clickat X Y` command (screen pixels, origin top left): a MouseDown and a MouseUp event next
        /// frame, and the Input System's left button pressed for that frame.</summary>
        internal static void Click(float x, float y)
        {
            mouse = new Vector2(x, y);
            queue.Add(new Event(EventType.MouseDown, KeyCode.None, mouse));
            queue.Add(new Event(EventType.MouseUp, KeyCode.None, mouse));
            InputSystem.Mouse.current.leftButton.pulse = true;
        }

        /// <summary>The `type TEXT` command: the focused (or first) text field appends TEXT next frame.</summary>
        internal static void Type(string text) => typed = (typed ?? "") + text;

        /// <summary>A KeyDown/KeyUp event for next frame (the Input System sends them when a key changes).</summary>
        internal static void QueueKey(KeyCode key, bool down) =>
            queue.Add(new Event(down ? EventType.KeyDown : EventType.KeyUp, key, mouse));

        // ---- helpers ----

        internal static string Plain(string text) => tags.Replace(text ?? "", "");

        private static string R(float v) => MathF.Round(v).ToString(CultureInfo.InvariantCulture);

        private static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.x + r.width, r.y + r.height, 0f));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        private static bool Hit(Rect position)
        {
            var e = Event.current;
            if (e.type != EventType.MouseDown || !enabled || !ToScreen(position).Contains(e.screenMouse)) return false;
            e.Use();
            return true;
        }

        internal static void Record(string kind, Rect position, string text, string state)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (!enabled && kind != "label" && kind != "texture" && kind != "box") state = state == null ? "disabled" : state + " disabled";
            drawn.Add(new Item { kind = kind, text = Plain(text), rect = ToScreen(position), state = state });
        }
    }

    /// <summary>A one-pass layout: each control takes the next rectangle from its group's running cursor.</summary>
    public static class GUILayout
    {
        private const float Gap = 4f;

        private sealed class Group
        {
            public float x0, x, y, width, height;
            public bool horizontal;
        }

        private static readonly List<Group> groups = new List<Group>();

        private static Group Top => groups[groups.Count - 1];

        static GUILayout() => Reset();

        internal static void Reset()
        {
            groups.Clear();
            groups.Add(new Group { width = Screen.width });
        }

        private static Rect Next(float w, float h)
        {
            var g = Top;
            Rect r;
            if (g.horizontal)
            {
                r = new Rect(g.x, g.y, w, h);
                g.x += w + Gap;
                g.height = Math.Max(g.height, h);
            }
            else
            {
                r = new Rect(g.x, g.y, g.width, h);
                g.y += h + Gap;
            }
            return r;
        }

        private static Rect Next(string text, GUIStyle style)
        {
            var c = new GUIContent(text);
            if (!Top.horizontal) return Next(0f, style.CalcHeight(c, Top.width));
            Vector2 size = style.CalcSize(c);
            return Next(size.x, size.y);
        }

        private static void Push(float x, float y, float width, bool horizontal) =>
            groups.Add(new Group { x0 = x, x = x, y = y, width = width, horizontal = horizontal });

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            GUI.Record("box", screenRect, "", null);
            Push(screenRect.x + style.padding.left, screenRect.y + style.padding.top,
                screenRect.width - style.padding.left - style.padding.right, false);
        }

        public static void EndArea() => groups.RemoveAt(groups.Count - 1);

        public static Vector2 BeginScrollView(Vector2 scrollPosition)
        {
            Push(Top.x, Top.y - scrollPosition.y, Top.width, false);
            return scrollPosition;
        }

        public static void EndScrollView() => groups.RemoveAt(groups.Count - 1);

        public static void BeginHorizontal() => Push(Top.x, Top.y, Top.width, true);

        public static void EndHorizontal()
        {
            var g = Top;
            groups.RemoveAt(groups.Count - 1);
            Next(Math.Max(0f, g.x - g.x0 - Gap), g.height);
        }

        public static void Space(float pixels)
        {
            if (Top.horizontal) Top.x += pixels;
            else Top.y += pixels;
        }

        public static void Label(string text) => Label(text, GUI.skin.label);

        public static void Label(string text, GUIStyle style) => GUI.Label(Next(text, style), text, style);

        public static bool Button(string text) => GUI.Button(Next(text, GUI.skin.button), text, GUI.skin.button);

        public static bool Toggle(bool value, string text) => Toggle(value, text, GUI.skin.toggle);

        public static bool Toggle(bool value, string text, GUIStyle style) => GUI.Toggle(Next(text, style), value, text, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue) =>
            GUI.HorizontalSlider(Next(100f, 16f), value, leftValue, rightValue);
    }
}
