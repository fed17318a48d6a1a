/*
 * An enemy type with a weight; its cost is 0 when no type is set.
 */
using System;
using UnityEngine;

[Serializable]
public class EnemyPoolEntry
{
    public EnemyType enemyType;
    [Min(0f)] public float weight = 1f;

    public float Cost => enemyType != null ? enemyType.cost : 0f;
}
