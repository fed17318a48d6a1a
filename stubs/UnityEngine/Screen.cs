// Stand-in for UnityEngine.Screen, Display, Resolution and Cursor: one 1920x1080 display; settings are kept, nothing is shown.
using System.Collections.Generic;

namespace UnityEngine
{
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

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
    }

    public struct RectInt
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public RectInt(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Screen
    {
        private static readonly RefreshRate Sixty = new RefreshRate { numerator = 60, denominator = 1 };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
        public static int sleepTimeout { get; set; }

        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = Sixty };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = Sixty },
            new Resolution { width = 1600, height = 900, refreshRateRatio = Sixty },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = Sixty }
        };

        public static DisplayInfo mainWindowDisplayInfo => MainDisplay;

        private static DisplayInfo MainDisplay => new DisplayInfo
        {
            width = 1920,
            height = 1080,
            refreshRate = Sixty,
            workArea = new RectInt(0, 0, 1920, 1080),
            name = "Display 1"
        };

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(MainDisplay);
        }

        public static AsyncOperation MoveMainWindowTo(in DisplayInfo display, Vector2Int position)
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
            => SetResolution(width, height, fullscreenMode);

        public static void SetResolution(int width, int height, bool fullscreen)
            => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public class Display
    {
        public static Display[] displays { get; } = { new Display() };
        public static Display main => displays[0];
        public int systemWidth => 1920;
        public int systemHeight => 1080;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
        public bool active => true;
        public void Activate() { }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static Texture2D texture { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => Cursor.texture = texture;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
    }
}
