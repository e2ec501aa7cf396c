// Stand-in for the Unity engine: the immediate-mode GUI. Nothing is drawn; every label of the
// last OnGUI pass is kept in GUI.Drawn, in screen pixels, for a host to print or a test to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        // A copy that can be changed without touching the original, its text colours included.
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public static class GUI
    {
        static GUISkin defaultSkin;
        // Where each open group starts, in GUI coordinates before the matrix.
        static readonly Stack<(float X, float Y)> groups = new Stack<(float X, float Y)>();

        public static List<(Rect Rect, string Text)> Drawn { get; } = new List<(Rect Rect, string Text)>();

        public static GUISkin skin { get { return defaultSkin ?? (defaultSkin = new GUISkin()); } }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;

        public static void BeginGroup(Rect position)
        {
            (float x, float y) = groups.Count > 0 ? groups.Peek() : (0f, 0f);
            groups.Push((x + position.x, y + position.y));
        }

        public static void EndGroup()
        {
            if (groups.Count > 0)
            {
                groups.Pop();
            }
        }

        public static void Label(Rect position, string text) { Label(position, text, skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add((ToScreen(position), text)); }
        public static void DrawTexture(Rect position, Texture image) { }

        // The group offset first, then the matrix, as Unity applies GUI.matrix to the whole GUI.
        static Rect ToScreen(Rect r)
        {
            (float x, float y) = groups.Count > 0 ? groups.Peek() : (0f, 0f);
            Vector3 corner = matrix.MultiplyPoint(new Vector3(x + r.x, y + r.y, 0f));
            return new Rect(corner.x, corner.y, r.width * matrix.m00, r.height * matrix.m11);
        }

        // Each OnGUI pass starts from a clean state, as each of Unity's GUI events does.
        internal static void BeginPass()
        {
            Drawn.Clear();
            groups.Clear();
            matrix = Matrix4x4.identity;
            color = Color.white;
        }
    }
}
