/*
 * Counts play time toward a spawn, pausing while a dialog is open or the GameManager disallows
 * enemy spawning, and at the end spawns the current level's boss and crowned boss through the
 * EnemyManager. Spawned bosses go into a list and defeated ones into a set; NotifyBossDefeated
 * fills the set and AllBossesDefeated compares the two. Update tells the GameManager once when
 * every boss is down and no crown pickup remains. Init resets all of this for a new level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Counts down to the current level's boss and crowned boss, spawns them through the EnemyManager
/// and tracks their defeat for the level's objective.
/// </summary>
public class BossSpawner : MonoBehaviour
{
    [Tooltip("Seconds of play until the level's bosses spawn; the difficulty ramps up over this time.")]
    [Min(0.01f)] public float secondsUntilSpawn = 180f;

    private readonly List<Enemy> spawnedBosses = new List<Enemy>();
    private readonly HashSet<Enemy> defeatedBosses = new HashSet<Enemy>();
    private Enemy crownedBoss;
    private float elapsedSeconds;
    private bool defeatReported;

    public event Action Initialized;

    public float RemainingSeconds => Mathf.Max(0f, secondsUntilSpawn - elapsedSeconds);
    /// <summary>
    /// Example: 90 of 180 seconds gives 0.5; the Min attribute keeps the divisor above zero.
    /// </summary>
    public float SpawnProgress => Mathf.Clamp01(elapsedSeconds / secondsUntilSpawn);
    public bool BossSpawned { get; private set; }
    public bool CrownedBossAlive => crownedBoss != null && crownedBoss.IsAlive();
    /// <summary>
    /// Example: currentHits 25 with maxHits 100 gives 0.75. maxHits is floored at 1 so there is no
    /// division by zero, and the value is 0 when there is no crowned boss.
    /// </summary>
    public float CrownedBossHealthProgress => crownedBoss != null
        ? 1f - Mathf.Clamp01((float)crownedBoss.currentHits / Mathf.Max(1, crownedBoss.maxHits))
        : 0f;
    public bool CrownedBossDefeated { get; private set; }
    /// <summary>
    /// False while no boss has spawned, so an empty list never counts as a cleared level.
    /// </summary>
    public bool AllBossesDefeated => spawnedBosses.Count > 0 && defeatedBosses.Count == spawnedBosses.Count;
    public EnemyDescription SpawnedBossDescription { get; private set; }

    public void Init()
    {
        elapsedSeconds = 0f;
        BossSpawned = false;
        defeatReported = false;
        CrownedBossDefeated = false;
        crownedBoss = null;
        spawnedBosses.Clear();
        defeatedBosses.Clear();
        SpawnedBossDescription = null;
        Initialized?.Invoke();
    }

    private void Update()
    {
        // Once the last boss is down and its crown (if any) collected, the GameManager ends the level.
        if (AllBossesDefeated && !defeatReported && !GameManager.Instance.HasActiveCrownPickup())
        {
            // Set first so the GameManager is told only once per Init.
            defeatReported = true;
            GameManager.Instance.AllBossesDefeated();
        }

        // The timer stops for good once it has run out, whether or not a boss was actually
        // spawned. It freezes while a dialog is shown or while spawning is disallowed.
        if (BossSpawned
            || elapsedSeconds >= secondsUntilSpawn
            || GameManager.Instance == null
            || !GameManager.Instance.AllowEnemySpawning()
            || DialogMenu.IsDialogActive)
        {
            return;
        }

        elapsedSeconds += Time.deltaTime;
        if (elapsedSeconds >= secondsUntilSpawn)
        {
            SpawnBosses();
        }
    }

    // True when this was the last living boss.
    public bool NotifyBossDefeated(Enemy enemy)
    {
        // Enemies that are not spawned bosses, and repeat reports, return false. Only the call
        // that adds the last missing boss returns true.
        if (!spawnedBosses.Contains(enemy) || !defeatedBosses.Add(enemy))
        {
            return false;
        }

        if (enemy == crownedBoss)
        {
            CrownedBossDefeated = true;
        }

        return AllBossesDefeated;
    }

    public bool TryGetClosestBossDistance(Vector3 position, out float distance)
    {
        distance = float.PositiveInfinity;
        foreach (Enemy boss in spawnedBosses)
        {
            if (boss != null && boss.IsAlive())
            {
                // Measures in x and y only, because Vector2.Distance drops z.
                distance = Mathf.Min(distance, Vector2.Distance(position, boss.GetTransform().position));
            }
        }

        return !float.IsPositiveInfinity(distance);
    }

    private void SpawnBosses()
    {
        Level level = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        if (level == null || !level.HasBoss)
        {
            return;
        }

        // Set before the spawns. If both spawns fail, the list stays empty and AllBossesDefeated
        // stays false.
        BossSpawned = true;
        // The plain boss is spawned first, so the crowned boss, spawned second, overwrites
        // SpawnedBossDescription when both exist.
        SpawnBoss(level.boss, false);
        SpawnBoss(level.crownedBoss, true);
    }

    private void SpawnBoss(EnemyType type, bool crowned)
    {
        if (type == null)
        {
            return;
        }

        Enemy boss = EnemyManager.Instance.SpawnEnemy(type, EnemyManager.Instance.GetSpawnPosition());
        if (boss == null)
        {
            return;
        }

        spawnedBosses.Add(boss);
        if (crowned)
        {
            crownedBoss = boss;
        }

        // The crowned boss is the one the boss bar names and follows.
        if (crowned || SpawnedBossDescription == null)
        {
            SpawnedBossDescription = type.description;
        }
    }
}
