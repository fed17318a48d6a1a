// Stand-in for UnityEngine.Application: paths (persistentDataPath from $PERSISTENT_DATA_PATH), version, Quit and OpenURL (logged).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static string companyName => "DefaultCompany";

        public static string productName => "Tower Defense";

        public static string version => "1.0";

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static bool isFocused => true;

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

        public static void Quit() => Quit(0);

        /// <summary>
        /// The exit code is ignored in this stub, unlike Unity, where Quit(int) returns it when the
        /// player exits on Windows, Mac and Linux.
        /// </summary>
        public static void Quit(int exitCode) => StandIn.Runtime.Quit();

        /// <summary>
        /// This stub only logs the URL, while Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"Application.OpenURL: {url}");
    }
}
