/*
 * Spawns units at random points around the caster from a list of entries. Each entry is rolled for
 * chance and count on its own, so one cast may spawn units from several entries. Summons are
 * tracked in livingSummons, which is pruned of dead or destroyed units before CanExecute and
 * Execute check the optional maxLivingSummons cap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One possible summoned unit for an attack, with its own count and selection chance.
/// </summary>
[Serializable]
public class SummonAttackEntry
{
    public Unit prefab;
    public EnemyDescription enemyDescription;

    /// <summary>
    /// Count is drawn inclusively from minCount to maxCount; a maxCount below minCount is raised to
    /// minCount.
    /// </summary>
    [Min(1)] public int minCount = 1;
    [Min(1)] public int maxCount = 1;

    /// <summary>
    /// 100 always spawns and 0 never does.
    /// </summary>
    [Range(0f, 100f)] public float chancePercent = 100f;
}

/// <summary>
/// Summons units around the caster when the attack cooldown is ready.
/// </summary>
public class SummonUnitsAttack : UnitAttackBehaviour
{
    public List<SummonAttackEntry> summons = new();

    [Tooltip("Zero allows any number of living summons from this caster.")]
    [Min(0)] public int maxLivingSummons;
    [Min(0f)] public float spawnRadius = 0.75f;

    private readonly List<Unit> livingSummons = new();

    private void Reset()
    {
        // Makes a newly added component run without a target by default.
        requiresTarget = false;
    }

    public override bool CanExecute(Unit attacker, Vector3 targetPoint, bool hasTarget, float maxRangeBonus = 0f)
    {
        RemoveDeadSummons();
        return (maxLivingSummons <= 0 || livingSummons.Count < maxLivingSummons)
            && base.CanExecute(attacker, targetPoint, hasTarget, maxRangeBonus);
    }

    public override IEnumerator Execute(UnitAttackContext context)
    {
        RemoveDeadSummons();

        Vector3 origin = context.attacker.GetTransform().position;
        for (int i = 0; i < summons.Count; i++)
        {
            SummonAttackEntry entry = summons[i];
            if (entry == null || entry.prefab == null)
            {
                continue;
            }

            float chance = Mathf.Clamp01(entry.chancePercent / 100f);
            // The chance-below-1 guard makes 100 percent certain even when Random.value returns
            // exactly 1. Example: 25 percent gives 0.25, and a roll of 0.3 skips the entry.
            if (chance < 1f && (chance <= 0f || UnityEngine.Random.value >= chance))
            {
                continue;
            }

            int minCount = Mathf.Max(1, entry.minCount);
            int maxCount = Mathf.Max(minCount, entry.maxCount);
            // Int Random.Range excludes the upper bound, hence the +1.
            int count = UnityEngine.Random.Range(minCount, maxCount + 1);
            for (int summonIndex = 0; summonIndex < count; summonIndex++)
            {
                if (maxLivingSummons > 0 && livingSummons.Count >= maxLivingSummons)
                {
                    // Hitting the cap ends the whole cast, including all later entries.
                    yield break;
                }

                Vector2 randomOffset = UnityEngine.Random.insideUnitCircle * spawnRadius;
                Vector3 spawnPosition = origin + new Vector3(randomOffset.x, randomOffset.y, 0f);
                Unit summon = Instantiate(entry.prefab, spawnPosition, Quaternion.identity);
                if (summon is Enemy enemy)
                {
                    // Only Enemy summons receive the entry's description.
                    enemy.InitializeDescription(entry.enemyDescription);
                }

                livingSummons.Add(summon);
            }
        }
    }

    private void RemoveDeadSummons()
    {
        for (int i = livingSummons.Count - 1; i >= 0; i--)
        {
            if (livingSummons[i] == null || !livingSummons[i].IsAlive())
            {
                livingSummons.RemoveAt(i);
            }
        }
    }
}
