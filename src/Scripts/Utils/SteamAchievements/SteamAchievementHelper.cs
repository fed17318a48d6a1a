/*
 * Each change is followed by StoreStats, so it is stored right away. Calls made before
 * SteamManager is initialised are dropped, not queued.
 */
using Steamworks;

// Sets achievements and stats through Steam when the Steam client is initialised.
public static class SteamAchievementHelper
{
    public static void Unlock(string id)
    {
        if (!SteamManager.Initialized || string.IsNullOrEmpty(id)) return;

        SteamUserStats.SetAchievement(id);
        SteamUserStats.StoreStats();
    }

    public static void SetTotalEnemiesDefeated(int total)
    {
        if (!SteamManager.Initialized) return;

        // The stat name is the enum member's name.
        SteamUserStats.SetStat(SteamAchievementType.TotalEnemiesDefeated.ToString(), total);
        SteamUserStats.StoreStats();
    }

    public static void StartLevel(string levelId)
    {
        // The id is the enum name, an underscore and the level id, so level id 3 gives
        // LevelStarted_3.
        Unlock(SteamAchievementType.LevelStarted + "_" + levelId);
    }
}
