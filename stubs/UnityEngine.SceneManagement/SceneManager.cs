// Stand-in for UnityEngine.SceneManagement: LoadScene runs the builder the player registered under that name, at the end
// of the frame, after the active scene's objects (not DontDestroyOnLoad ones) are destroyed.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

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
        public bool isLoaded => m_Handle != 0;
        public int buildIndex => m_Name == null ? -1 : new List<string>(Runtime.SceneNames).IndexOf(m_Name);
        public string path => m_Name == null ? string.Empty : $"Assets/Scenes/{m_Name}.unity";
        public int rootCount => GetRootGameObjects().Length;

        public bool IsValid() => m_Handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            var result = new List<GameObject>();
            foreach (GameObject go in Runtime.RootGameObjects())
            {
                if (go.m_Scene.m_Handle == m_Handle) result.Add(go);
            }
            return result.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => new List<string>(Runtime.SceneNames).Count;

        public static Scene GetActiveScene() => Runtime.ActiveScene;

        public static void LoadScene(string sceneName) => Runtime.RequestScene(sceneName);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => Runtime.RequestScene(sceneName);

        public static void LoadScene(int sceneBuildIndex) => Runtime.RequestScene(new List<string>(Runtime.SceneNames)[sceneBuildIndex]);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var operation = new AsyncOperation();
            Runtime.RequestScene(sceneName);
            Action<Scene, LoadSceneMode> done = null;
            done = (scene, loadMode) =>
            {
                sceneLoaded -= done;
                operation.Complete();
            };
            sceneLoaded += done;
            return operation;
        }

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            activeSceneChanged?.Invoke(default, scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        internal static void RaiseSceneUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
    }
}
