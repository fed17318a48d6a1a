// Stand-in for Steamworks.NET: a Steam client that is running; achievements and stats are logged, the overlay only logs
// what it would open.
using UnityEngine;

namespace Steamworks
{
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString() => m_AppId.ToString();
    }

    public enum EOverlayToStoreFlag
    {
        k_EOverlayToStoreFlag_None = 0
    }

    public static class SteamAPI
    {
        public static bool Init()
        {
            Debug.Log("Steam: API initialised");
            return true;
        }

        public static void Shutdown()
        {
            Debug.Log("Steam: API shut down");
        }
    }

    public static class SteamFriends
    {
        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
            Debug.Log($"Steam overlay: store page for app {nAppID}");
        }
    }

    /// <summary>The user's achievements and stats: each one set is logged.</summary>
    public static class SteamUserStats
    {
        public static bool SetAchievement(string pchName)
        {
            Debug.Log($"Steam: achievement {pchName} set");
            return true;
        }

        public static bool SetStat(string pchName, int nData)
        {
            Debug.Log($"Steam: stat {pchName} = {nData}");
            return true;
        }

        public static bool StoreStats() => true;
    }
}
