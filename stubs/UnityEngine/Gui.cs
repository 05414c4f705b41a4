// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI (labels are recorded, not drawn).
using System.Collections.Generic;

namespace UnityEngine {
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public class GUIStyleState { public Color textColor = Color.black; }
    public class RectOffset { public int left, right, top, bottom; }

    public class GUIStyle {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText = true;
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() {}
        public GUIStyle(GUIStyle other) {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping; wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset { left = other.padding.left, right = other.padding.right, top = other.padding.top, bottom = other.padding.bottom };
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin : ScriptableObject {
        public GUIStyle label = new GUIStyle { normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1) } };
    }

    public static class GUI {
        // Not Unity API: texts drawn in the current OnGUI pass (cleared before each pass).
        public static readonly List<string> Drawn = new List<string>();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static GUISkin skin { get; set; } = new GUISkin();
        /// <summary>
        /// Position and style are ignored, and the text is only appended to Drawn, while Unity
        /// draws the label.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }

    public static class GUIUtility {
        public static int keyboardControl { get; set; }
    }
}
