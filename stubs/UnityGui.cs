// Stand-in for the Unity engine's immediate-mode GUI. Nothing is drawn: each pass's window titles,
// labels, boxes, buttons, toggles and textures are kept as text lines for the host (StandIn.Gui),
// and a button or toggle whose text the host queued as clicked answers the click in the next pass.
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter }
    public enum ScaleMode { ScaleToFit }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Gui.Record("== " + text + " ==");
            Gui.depth++;
            func(id);
            Gui.depth--;
            return clientRect;
        }

        public static void Label(Rect position, string text) { Gui.Record(text); }
        public static void Label(Rect position, string text, GUIStyle style) { Gui.Record(text); }
        public static void Box(Rect position, string text) { Gui.Record("-- " + text + " --"); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { Gui.Record("<texture " + image.name + ">"); }
        /// <summary>
        /// Does nothing, unlike Unity, where it makes the window draggable by the user.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Returns the position it was given, unlike Unity, which returns it moved by the user's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static void EndScrollView() { }
        public static void Label(string text, params GUILayoutOption[] options) { Gui.Record(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Gui.Record(text); }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Gui.Record("[" + text + "]");
            // True only when the host queued this exact text with Gui.Click before the pass,
            // unlike Unity, which answers a mouse click; the click is removed on first use, so of
            // two buttons or toggles with the same text only the first answers it.
            return Gui.Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            Gui.Record((value ? "[x] " : "[ ] ") + text);
            return Gui.Clicked(text) ? !value : value;
        }
    }
}

namespace StandIn
{
    /// <summary>Host side of the GUI: the last pass as text, and clicks queued for the next pass.</summary>
    public static class Gui
    {
        static List<string> current = new List<string>();
        static HashSet<string> queued = new HashSet<string>();
        static HashSet<string> answering = new HashSet<string>();
        internal static int depth;

        public static IReadOnlyList<string> LastPass { get; private set; } = new List<string>();

        public static void Click(string text) { queued.Add(text); }

        internal static void Reset()
        {
            current = new List<string>();
            LastPass = current;
            queued.Clear();
            answering.Clear();
            depth = 0;
        }

        internal static void BeginPass()
        {
            current = new List<string>();
            answering = queued;
            queued = new HashSet<string>();
        }

        internal static void EndPass()
        {
            LastPass = current;
            answering.Clear();
        }

        internal static void Record(string line) { current.Add(new string(' ', depth * 2) + line); }
        internal static bool Clicked(string text) => answering.Remove(text);
    }
}
