// Stand-in for the Unity engine's GUISkin, GUIStyle, GUIStyleState, GUIContent, RectOffset and the text/scale enums so the plug-in runs outside the game.
namespace UnityEngine
{
    // The default look of IMGUI controls; only the styles the plug-in copies.
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
    }

    // Plain style values; nothing is laid out or drawn from them.
    public class GUIStyle
    {
        static GUIStyle noneStyle;

        public GUIStyle()
        {
        }

        // Copies every value, with its own padding and state, like the engine's copy constructor.
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            contentOffset = other.contentOffset;
            normal.textColor = other.normal.textColor;
        }

        // One shared empty style, as the engine has.
        public static GUIStyle none
        {
            get
            {
                if (noneStyle == null)
                {
                    noneStyle = new GUIStyle();
                }
                return noneStyle;
            }
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    // What a control shows; the plug-in only uses the empty one.
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();

        public string text { get; set; } = "";
    }

    public class RectOffset
    {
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

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }
}
