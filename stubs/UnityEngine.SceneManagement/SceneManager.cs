// Stand-in for UnityEngine.SceneManagement: LoadScene runs the builder the player registered under that name, at the end
// of the frame, after the active scene's objects (not DontDestroyOnLoad ones) are destroyed.
using System;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal readonly int m_Handle;
        private readonly string m_Name;

        internal Scene(int handle, string name)
        {
            m_Handle = handle;
            m_Name = name;
        }

        public int handle => m_Handle;
        public string name => m_Name;

        public bool IsValid() => m_Handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => Runtime.ActiveScene;

        public static void LoadScene(string sceneName) => Runtime.RequestScene(sceneName);
    }
}
