// Stand-in for UnityEngine.Screen, Display and Cursor: one 1920x1080 display; settings are kept, nothing is shown.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps screen, cursor and quality settings as plain values with one fixed display; moving the
    /// window, setting cursor images and drawing gizmos do nothing.
    /// </summary>
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public enum CursorMode
    {
        Auto,
        ForceSoftware
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public string name;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static DisplayInfo mainWindowDisplayInfo => MainDisplay;

        private static DisplayInfo MainDisplay => new DisplayInfo
        {
            width = 1920,
            height = 1080,
            name = "Display 1"
        };

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(MainDisplay);
        }

        public static AsyncOperation MoveMainWindowTo(in DisplayInfo display, Vector2Int position)
        {
            return new AsyncOperation { isDone = true };
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size shows at once here, while Unity applies SetResolution only after the
            // current frame ends.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public class Display
    {
        public static Display[] displays { get; } = { new Display() };
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
