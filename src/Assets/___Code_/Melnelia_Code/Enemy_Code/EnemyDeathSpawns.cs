using System;
using UnityEngine;

/// <summary>
/// Optional chance for a unit to spawn another unit when it dies.
/// </summary>
[Serializable]
public class UnitDeathSpawnEntry
{
    public Unit prefab;
    public EnemyDescription enemyDescription;

    /// <summary>
    /// This is a percentage from 0 to 100, not a 0 to 1 fraction.
    /// </summary>
    [Range(0f, 100f)]
    public float chancePercent = 100f;
}
