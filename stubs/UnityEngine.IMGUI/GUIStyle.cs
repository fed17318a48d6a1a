// Stand-in for IMGUI's styles (GUIStyle, GUIStyleState, GUISkin, GUIContent, TextAnchor, FontStyle): values kept, nothing drawn.
namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperRight = 2,
        MiddleLeft = 3
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        internal GUIStyle()
        {
        }

        /// <summary>
        /// Copies only the font size, font style, alignment and normal text colour, unlike Unity,
        /// which copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    /// <summary>The default skin's styles (GUI.skin).</summary>
    public sealed class GUISkin
    {
        internal GUISkin()
        {
        }

        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle window { get; } = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();

        private GUIContent()
        {
        }
    }
}
