// Stand-in for the Unity engine's IMGUI: styles are plain data, and what a frame draws becomes a
// text transcript, a line a horizontal group: [TEXT] is a button, (TEXT) a disabled one,
// <name: value> a text field. The player's clicks and typing come from Engine.Click / Engine.Type.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public RectOffset margin = new RectOffset(), padding = new RectOffset(), border = new RectOffset();
        public Vector2 contentOffset;
        public float fixedHeight;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            GUIStyleState[] mine = States, theirs = other.States;
            for (int i = 0; i < mine.Length; i++) { mine[i].textColor = theirs[i].textColor; mine[i].background = theirs[i].background; }
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            margin = other.margin; padding = other.padding; border = other.border;
            contentOffset = other.contentOffset; fixedHeight = other.fixedHeight;
        }

        GUIStyleState[] States => new[] { normal, hover, active, focused, onNormal, onHover, onActive, onFocused };
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), window = new GUIStyle(),
            textField = new GUIStyle(), box = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text = "";
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8 }

    public class Event
    {
        public EventType type = EventType.Repaint;
        public static Event current { get; internal set; }
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;

        internal class Drawn { public string text; public bool enabled; public int line; }

        internal static List<string> lastLines = new List<string>();
        internal static List<Drawn> lastButtons = new List<Drawn>();
        internal static List<string> lastFields = new List<string>();
        internal static Dictionary<string, string> typed = new Dictionary<string, string>();
        internal static string focus = "";
        internal static string clickText;
        internal static int clickNumber;

        static List<string> lines = new List<string>();
        static List<Drawn> buttons = new List<Drawn>();
        static List<string> fields = new List<string>();
        static readonly Stack<bool> groups = new Stack<bool>();   // true: horizontal
        static readonly List<string> cells = new List<string>();
        static string nextName;
        static int seen;

        internal static void Reset()
        {
            lastLines.Clear(); lastButtons.Clear(); lastFields.Clear(); typed.Clear();
            focus = ""; clickText = null; enabled = true;
        }

        internal static void BeginFrame()
        {
            lines = new List<string>(); buttons = new List<Drawn>(); fields = new List<string>();
            groups.Clear(); cells.Clear(); seen = 0; nextName = null;
            Event.current = new Event();
        }

        internal static void EndFrame()
        {
            Flush();
            lastLines = lines; lastButtons = buttons; lastFields = fields;
            clickText = null;
            Event.current = null;
        }

        static bool InRow => groups.Count > 0 && groups.Peek();

        internal static void Flush()
        {
            if (cells.Count > 0) lines.Add(string.Join(" | ", cells));
            cells.Clear();
        }

        internal static void Add(string cell)
        {
            cells.Add(cell);
            if (!InRow) Flush();
        }

        internal static void Push(bool horizontal)
        {
            if (!horizontal || !InRow) Flush();
            groups.Push(horizontal);
        }

        internal static void Pop()
        {
            if (groups.Count > 0) groups.Pop();
            if (!InRow) Flush();
        }

        internal static bool Button(string text)
        {
            buttons.Add(new Drawn { text = text, enabled = enabled, line = lines.Count });
            Add(enabled ? "[" + text + "]" : "(" + text + ")");
            if (!enabled || text != clickText) return false;
            if (seen++ != clickNumber) return false;
            clickText = null;
            return true;
        }

        internal static string TextField(string text, int maxLength)
        {
            string name = nextName ?? "";
            nextName = null;
            fields.Add(name);
            if (typed.TryGetValue(name, out string value))
            {
                typed.Remove(name);
                text = value.Length > maxLength ? value.Substring(0, maxLength) : value;
            }
            Add("<" + name + ": " + text + ">");
            return text;
        }

        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => focus;
        /// <summary>
        /// Does nothing here; in Unity it lets the player drag the window.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        static readonly GUILayoutOption option = new GUILayoutOption();

        /// <summary>
        /// Width, Height and ExpandWidth ignore their argument and return one shared option; in
        /// Unity each returns an option carrying that value.
        /// </summary>
        public static GUILayoutOption Width(float width) => option;
        public static GUILayoutOption Height(float height) => option;
        public static GUILayoutOption ExpandWidth(bool expand) => option;

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Push(false);
            func(id);
            GUI.Pop();
            // Returns screenRect unchanged; Unity's GUILayout.Window returns the rect resized to
            // fit its contents.
            return screenRect;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Add(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(text, maxLength);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Add(content.text.Length > 0 ? content.text : "----");
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Push(true);
        public static void EndHorizontal() => GUI.Pop();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUI.Push(false);
        public static void EndVertical() => GUI.Pop();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            GUI.Push(false);
            // Returns the position it was given; Unity returns the position after the player
            // scrolls.
            return scrollPosition;
        }

        public static void EndScrollView() => GUI.Pop();
    }
}
