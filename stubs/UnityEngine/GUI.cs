// Stand-in for Unity's immediate-mode GUI (GUI, GUIUtility, GUIStyle, GUIStyleState, GUISkin,
// RectOffset, TextAnchor, FontStyle): written from the plug-in's calls. Nothing is drawn; the labels a frame's
// OnGUI draws are kept in the stand-in-only list GUI.Drawn for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public static class GUI
    {
        private static readonly List<(Rect rect, string text)> labels = new List<(Rect rect, string text)>();
        private static int drawnFrame = -1;
        private static GUISkin skinValue;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get { return skinValue ?? (skinValue = new GUISkin()); }
            set { skinValue = value; }
        }

        // Stand-in only: the labels drawn during the current frame (Time.frameCount), in draw order.
        public static List<(Rect rect, string text)> Drawn
        {
            get
            {
                Sync();
                return labels;
            }
        }

        /// <summary>
        /// Only records the rectangle and text for GUI.Drawn, and the style is ignored. Nothing
        /// appears, whereas Unity draws the text with that style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Sync();
            labels.Add((position, text));
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which draws the texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        // A new frame starts with an empty list.
        private static void Sync()
        {
            if (drawnFrame != Time.frameCount)
            {
                drawnFrame = Time.frameCount;
                labels.Clear();
            }
        }
    }

    public static class GUIUtility
    {
        // Turns what is drawn next around a screen point, by changing GUI.matrix.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            Matrix4x4 turn = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            GUI.matrix = turn * GUI.matrix;
        }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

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
        public string name = "";
        public int fontSize;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public FontStyle fontStyle = FontStyle.Normal;
        public bool richText = true;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            name = other.name;
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
    }
}
