/*
 * Spawns a group of one randomly chosen enemy type around a random spawn point, repeating on a
 * timer. A coroutine started in OnEnable waits spawnInterval, calls SpawnWave, and loops until
 * OnDisable stops it. The pool captured in Awake is the default that ResetEnemyPool restores after
 * SwapEnemyPool has replaced it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MainMenuSpawner : MonoBehaviour
{
    [Header("Spawn Points")]
    public List<Transform> spawnLocations = new List<Transform>();

    [Header("Enemy Pool")]
    public List<EnemyType> enemyPool = new List<EnemyType>();

    [Header("Timing")]
    public float spawnInterval = 4f;

    [Header("Wave Size")]
    public int minEnemiesPerWave = 2;
    public int maxEnemiesPerWave = 6;

    [Header("Spawn Spread")]
    public float spawnRadius = 1.5f;
    /// <summary>
    /// A copy of the inspector pool taken in Awake, which later swaps never touch.
    /// </summary>
    private readonly List<EnemyType> startingEnemyPool = new List<EnemyType>();

    public static MainMenuSpawner Instance;

    private Coroutine spawnRoutine;

    private void Awake()
    {
        Instance = this;

        startingEnemyPool.Clear();
        startingEnemyPool.AddRange(enemyPool);
    }

    private void OnEnable()
    {
        spawnRoutine = StartCoroutine(SpawnLoop());
    }

    private void OnDisable()
    {
        if (spawnRoutine != null)
            StopCoroutine(spawnRoutine);
    }

    private IEnumerator SpawnLoop()
    {
        // The wait is built once, so a change to spawnInterval takes effect only after the
        // component is disabled and enabled again.
        WaitForSeconds wait = new WaitForSeconds(spawnInterval);

        while (true)
        {
            yield return wait;
            SpawnWave();
        }
    }

    private void SpawnWave()
    {
        if (spawnLocations.Count == 0 || enemyPool.Count == 0)
            return;

        Transform spawn = spawnLocations[
            Random.Range(0, spawnLocations.Count)];

        EnemyType enemyType = SelectRandomEnemy();
        if (enemyType == null)
            return;

        // The int overload of Random.Range excludes its upper bound, so the +1 makes the maximum
        // reachable: 2 and 6 give 2 to 6 enemies.
        int amount = Random.Range(
            minEnemiesPerWave,
            maxEnemiesPerWave + 1);

        for (int i = 0; i < amount; i++)
        {
            Vector2 offset = Random.insideUnitCircle * spawnRadius;

            Instantiate(
                enemyType.prefab,
                spawn.position + (Vector3)offset,
                Quaternion.identity);
        }
    }

    public void ResetEnemyPool()
    {
        enemyPool.Clear();
        enemyPool.AddRange(startingEnemyPool);
    }

    /// <summary>
    /// A null argument leaves the pool as it is. Null entries are skipped, and an empty sequence
    /// empties the pool, which stops waves.
    /// </summary>
    public void SwapEnemyPool(IEnumerable<EnemyType> newEnemyPool)
    {
        if (newEnemyPool == null)
            return;

        enemyPool.Clear();

        foreach (EnemyType enemy in newEnemyPool)
        {
            if (enemy != null)
                enemyPool.Add(enemy);
        }
    }

    private EnemyType SelectRandomEnemy()
    {
        if (enemyPool.Count == 0)
            return null;

        return enemyPool[Random.Range(0, enemyPool.Count)];
    }
}
