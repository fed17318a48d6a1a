/*
 * Achievement event kinds, with implicit values taken from declaration order.
 */
using UnityEngine;

    public enum SteamAchievementType {
        SkillOrResearchUnlocked,
        LevelStarted,
        LevelCompleted,
        EnemyDefeated,
        TotalEnemiesDefeated,
    }
