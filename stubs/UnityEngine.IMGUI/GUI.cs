// Stand-in for IMGUI's GUI and GUILayout: controls record what they show for the screen dump; buttons return the
// device's clicks and text fields take the typed characters when focused.
namespace UnityEngine
{
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static Color color { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static void Label(Rect position, string text) => GUIFrame.Draw("Label", text);

        public static void Label(Rect position, string text, GUIStyle style) => GUIFrame.Draw("Label", text);

        public static void Box(Rect position, string text) => GUIFrame.Draw("Box", text);

        /// <summary>
        /// Draws and records nothing, unlike Unity, which draws the box. Only the string overloads
        /// show up in the screen dump.
        /// </summary>
        public static void Box(Rect position, GUIContent content)
        {
        }

        public static bool Button(Rect position, string text) => GUIFrame.Button("Button", text);

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void SetNextControlName(string name) => GUIFrame.NextControlName = name;

        public static void FocusControl(string name) => GUIFrame.FocusName = name;
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => GUIFrame.Draw("Box", text);

        public static void EndArea()
        {
        }

        public static void Label(string text) => GUIFrame.Draw("Label", text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUIFrame.Button("Button", text);

        public static string TextField(string text) => GUIFrame.TextField(text);

        public static string TextArea(string text, params GUILayoutOption[] options) => GUIFrame.TextField(text);

        public static bool Toggle(bool value, string text) => GUIFrame.Button("Toggle", text) ? !value : value;

        public static int Toolbar(int selected, string[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                if (GUIFrame.Button("Button", texts[i])) selected = i;
            }
            return selected;
        }

        /// <summary>
        /// Unlike Unity's option, this one carries no height, so it never affects layout.
        /// </summary>
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}
