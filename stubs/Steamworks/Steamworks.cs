// Stand-in for Steamworks.NET: a Steam client that is running; achievements and stats are kept in memory and logged,
// the overlay only logs what it would open.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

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

    /// <summary>The user's achievements and stats, in memory for the run (forgotten when the runtime is reset).</summary>
    public static class SteamUserStats
    {
        private static readonly HashSet<string> s_Achievements = new HashSet<string>();
        private static readonly Dictionary<string, int> s_Stats = new Dictionary<string, int>();

        static SteamUserStats()
        {
            Runtime.Cleared += () =>
            {
                s_Achievements.Clear();
                s_Stats.Clear();
            };
        }

        public static bool SetAchievement(string pchName)
        {
            s_Achievements.Add(pchName);
            Debug.Log($"Steam: achievement {pchName} set");
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = s_Achievements.Contains(pchName);
            return true;
        }

        public static bool SetStat(string pchName, int nData)
        {
            s_Stats[pchName] = nData;
            Debug.Log($"Steam: stat {pchName} = {nData}");
            return true;
        }

        public static bool GetStat(string pchName, out int pData)
        {
            s_Stats.TryGetValue(pchName, out pData);
            return true;
        }

        public static bool StoreStats() => true;
    }
}
