// Stand-in for the game engine (UnityEngine): the immediate-mode GUI (GUI, GUIStyle, GUISkin); labels drawn in a pass are kept in the stand-in only GUI.FrameLabels.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold, Italic }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public Font font;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; font = other.font;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white }, wordWrap = true };
    }

    public static class GUI
    {
        private static readonly List<string> labels = new List<string>();

        public static GUISkin skin { get; set; } = new GUISkin();

        // Stand-in only: the text of every label drawn in the last OnGUI pass.
        public static IReadOnlyList<string> FrameLabels => labels;
        internal static void BeginPass() => labels.Clear();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => labels.Add(text);
    }
}
