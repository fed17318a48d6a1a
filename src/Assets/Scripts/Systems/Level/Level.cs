/*
 * Editor-authored level asset that holds identity, unlock links, enemy setup, reward multipliers,
 * difficulty settings and spawning overrides. HasBoss and GetDifficultyScale are its only logic.
 * GetDifficultyScale blends the start and applied difficulties by spawn progress and divides by
 * 100 to get a scale.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Level", menuName = "Game/Level")]
public class Level : ScriptableObject
{
    [Header("Identity")]
    public string levelId;
    public string levelName;
    public LevelMode mode;
    public LevelScene scene;
    public LevelBiome biome;
    public LevelScore score;

    [Header("Progression")]
    [Tooltip("Levels unlocked when this level is completed.")]
    public List<Level> unlocksWhenCompleted = new();

    [Header("Enemies")]
    public List<EnemyPoolEntry> enemyPool = new();
    public EnemyType boss;
    public EnemyType crownedBoss;
    [Tooltip("Health of the enemy base in Attack levels.")]
    public int enemyBaseHealth;
    public Base enemyBasePrefab;
    [Tooltip("Idle distance range around the centre in King of the Hill levels.")]
    public Vector2 centerIdleRadiusRange;
    [Tooltip("Direction enemies spawn from. Zero keeps the default.")]
    public Vector2 enemySpawnDirection;
    [Tooltip("Direction defenders spawn from. Zero keeps the default.")]
    public Vector2 defenderSpawnDirection;

    [Header("Rewards")]
    [Min(0f)] public float enemyGoldValueMultiplier = 1f;
    [Min(0f)] public float xpMultiplier = 1f;

    [Header("Difficulty")]
    [Tooltip("Fixed start difficulty (100 = scale 1). 0 uses the player's dynamic difficulty.")]
    [Min(0f)] public float baseDifficulty;
    [Tooltip("The dynamic difficulty is raised to at least this on this level.")]
    [Min(0f)] public float minDifficulty;
    [Tooltip("Total enemy credits the level spends. 0 means no limit.")]
    [Min(0f)] public float maxCredits;

    [Header("Enemy Spawning Overrides")]
    public bool overwriteEnemySpawningValues;
    public float credits;
    public float creditGainPerSecond = 2f;
    public float difficultyCreditMultiplier = 1f;
    public float baseRageChance;
    public float minWaveBudget = 6f;
    public float maxWaveBudgetMultiplier = 0.45f;
    public float spawnCheckInterval = 1.2f;
    public float waveCostExponent = 0.25f;
    public int maxDifferentEnemiesPerWave = 4;

    /// <summary>
    /// True when either the regular or the crowned boss slot is set.
    /// </summary>
    public bool HasBoss => boss != null || crownedBoss != null;

    // The run starts at the start difficulty and reaches the applied one by the time the boss spawns.
    public float GetDifficultyScale(float startDifficulty, float appliedDifficulty, float spawnProgress, bool bossSpawned)
    {
        // Once the boss has spawned, progress is pinned at 1. Otherwise spawnProgress is clamped
        // to 0..1, so values past 1 never overshoot.
        float progress = bossSpawned ? 1f : Mathf.Clamp01(spawnProgress);
        // Negative results clamp to 0. For example, start 100, applied 200 and progress 0.5 give
        // 150 / 100 = scale 1.5.
        return Mathf.Max(0f, Mathf.Lerp(startDifficulty, appliedDifficulty, progress)) / 100f;
    }
}
