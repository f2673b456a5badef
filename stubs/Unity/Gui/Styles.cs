// Stand-in for Unity's IMGUI styles (no Unity here), written from the game's calls: looks are kept, sizes only estimated.
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerRight }

    public enum TextClipping { Overflow }

    /// <summary>A font; nothing is drawn, so it only carries its name.</summary>
    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }

    /// <summary>Space inside a control's edges.</summary>
    public class RectOffset
    {
        internal readonly int Left, Right, Top, Bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }
    }

    /// <summary>How a control looks in one state.</summary>
    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    /// <summary>The text (or nothing) a control shows.</summary>
    public class GUIContent
    {
        internal readonly string text;

        public GUIContent(string text)
        {
            this.text = text ?? "";
        }

        public static GUIContent none { get; } = new GUIContent("");
    }

    /// <summary>How a control looks: font, size, alignment, colours.</summary>
    public class GUIStyle
    {
        internal GUIStyle()
        {
        }

        /// <summary>A copy; its normal state is its own, so changing it leaves the other alone.</summary>
        public GUIStyle(GUIStyle other)
        {
            wordWrap = other.wordWrap;
            font = other.font;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            padding = other.padding;
            alignment = other.alignment;
            clipping = other.clipping;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        public bool wordWrap { get; set; }

        public Font font { get; set; }

        public FontStyle fontStyle { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// <summary>0 means the default size, 13.</summary>
        public int fontSize { get; set; }

        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        public TextAnchor alignment { get; set; }

        public TextClipping clipping { get; set; }

        /// <summary>A plain estimate of the text's size: half the font size a character, 1.2 lines high.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2(content.text.Length * size * 0.5f, size * 1.2f);
        }
    }

    /// <summary>The styles controls use when given none of their own.</summary>
    public class GUISkin : Object
    {
        internal GUISkin()
        {
        }

        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };

        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };

        public GUIStyle textField { get; set; } = new GUIStyle();
    }
}
