// Stand-in for Steamworks.NET's SteamManager sample (global namespace): the one object that starts the Steam API.
using Steamworks;
using UnityEngine;

[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour
{
    private static SteamManager s_Instance;
    private bool m_Initialized;

    /// <summary>True once the Steam API has started; asking creates the manager when no scene holds one.</summary>
    public static bool Initialized
    {
        get
        {
            if (s_Instance == null) new GameObject("SteamManager").AddComponent<SteamManager>();
            return s_Instance != null && s_Instance.m_Initialized;
        }
    }

    private void Awake()
    {
        if (s_Instance != null)
        {
            Destroy(gameObject);
            return;
        }
        s_Instance = this;
        DontDestroyOnLoad(gameObject);
        m_Initialized = SteamAPI.Init();
    }

    private void OnDestroy()
    {
        if (s_Instance != this) return;
        s_Instance = null;
        if (m_Initialized) SteamAPI.Shutdown();
    }
}
