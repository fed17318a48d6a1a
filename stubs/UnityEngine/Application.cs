// Stand-in for UnityEngine.Application: paths (persistentDataPath from $PERSISTENT_DATA_PATH), version, Quit and OpenURL (logged).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public enum SystemLanguage
    {
        English = 10,
        French = 14,
        German = 15,
        Spanish = 34,
        Unknown = 42
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event Action quitting;

        public static string companyName => "DefaultCompany";

        public static string productName => "Tower Defense";

        public static string version => "1.0";

        public static string unityVersion => "6000.0.0f1";

        public static string identifier => "com.DefaultCompany.TowerDefense";

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static bool isFocused => true;

        public static bool isBatchMode => true;

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static int targetFrameRate { get; set; } = -1;

        public static bool runInBackground { get; set; } = true;

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    path = Path.Combine(home, ".config", "unity3d", companyName, productName);
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => AppContext.BaseDirectory;

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string temporaryCachePath => Path.GetTempPath();

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            quitting?.Invoke();
            StandIn.Runtime.Quit();
        }

        public static void OpenURL(string url) => Debug.Log($"Application.OpenURL: {url}");

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }
}
