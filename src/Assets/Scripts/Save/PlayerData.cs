/*
 * Serializable record of long-term player progress: total eliminations, campaign completion,
 * enemies seen and per-defender unlock state. The serialized lists are the stored form; a hash set
 * and a dictionary are rebuilt from them on first use and kept in step by the recording methods,
 * which return whether anything changed. Normalize removes empty, duplicate and invalid entries
 * and ensures a Scout record exists. PlayerSaveSystem calls it after loading and before saving.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class PlayerData
{
    [SerializeField] private long totalEliminations;
    [SerializeField] private bool hasFinishedCampaign;
    [SerializeField] private List<EnemyId> encounteredEnemies = new List<EnemyId>();
    [SerializeField] private List<PlayerUnitData> units = new List<PlayerUnitData>();

    /// <summary>
    /// These lookups stay out of the saved JSON and are null after deserialization, which
    /// EnsureLookups takes as the signal to rebuild them.
    /// </summary>
    [NonSerialized] private HashSet<EnemyId> encounteredEnemySet;
    [NonSerialized] private Dictionary<DefenderType, PlayerUnitData> unitMap;

    /// <summary>
    /// A negative stored count reads as zero.
    /// </summary>
    public long TotalEliminations => Math.Max(0L, totalEliminations);
    public bool HasFinishedCampaign => hasFinishedCampaign;

    public bool HasEncounteredEnemy(EnemyId enemyId)
    {
        EnsureLookups();
        return enemyId != EnemyId.None && encounteredEnemySet.Contains(enemyId);
    }

    public bool RecordEnemyEncounter(EnemyId enemyId)
    {
        EnsureLookups();
        // HashSet.Add returns false for a repeat, so None and duplicates are rejected and the list
        // holds each enemy once.
        if (enemyId == EnemyId.None || !encounteredEnemySet.Add(enemyId))
        {
            return false;
        }

        encounteredEnemies.Add(enemyId);
        return true;
    }

    public bool IsUnitUnlocked(DefenderType defenderType)
    {
        // Scout counts as unlocked even when no record exists.
        if (defenderType == DefenderType.Scout)
        {
            return true;
        }

        EnsureLookups();
        return unitMap.TryGetValue(defenderType, out PlayerUnitData unit) && unit.unlocked;
    }

    public int GetHighestUnitLevel(DefenderType defenderType)
    {
        EnsureLookups();
        if (unitMap.TryGetValue(defenderType, out PlayerUnitData unit))
        {
            return Math.Max(1, unit.highestLevel);
        }

        // With no record, Scout reports level 1 and every other type reports 0.
        return defenderType == DefenderType.Scout ? 1 : 0;
    }

    /// <summary>
    /// Returns true when a record is added, a locked record becomes unlocked, or the level rises.
    /// Levels below 1 count as 1, and a stored level never drops: stored 3 with level 2 keeps 3 and
    /// returns false if already unlocked.
    /// </summary>
    public bool RecordUnlockedUnit(DefenderType defenderType, int level)
    {
        EnsureLookups();
        int normalizedLevel = Math.Max(1, level);
        if (!unitMap.TryGetValue(defenderType, out PlayerUnitData unit))
        {
            unit = new PlayerUnitData
            {
                defenderType = defenderType,
                unlocked = true,
                highestLevel = normalizedLevel
            };
            units.Add(unit);
            unitMap[defenderType] = unit;
            return true;
        }

        bool changed = !unit.unlocked || unit.highestLevel < normalizedLevel;
        unit.unlocked = true;
        unit.highestLevel = Math.Max(Math.Max(1, unit.highestLevel), normalizedLevel);
        return changed;
    }

    public bool MarkCampaignFinished()
    {
        if (hasFinishedCampaign)
        {
            return false;
        }

        hasFinishedCampaign = true;
        return true;
    }

    public void RecordElimination()
    {
        // Going through the clamping property turns a negative value into 0 before the increment,
        // and the count stops at long.MaxValue instead of wrapping.
        totalEliminations = TotalEliminations;
        if (totalEliminations < long.MaxValue)
        {
            totalEliminations++;
        }
    }

    /// <summary>
    /// Raises the count to the given minimum, e.g. stored 5 with minimum 8 becomes 8 and returns
    /// true; a negative minimum acts as 0.
    /// </summary>
    public bool EnsureTotalEliminationsAtLeast(long minimumTotal)
    {
        long normalizedMinimum = Math.Max(0L, minimumTotal);
        if (TotalEliminations >= normalizedMinimum)
        {
            return false;
        }

        totalEliminations = normalizedMinimum;
        return true;
    }

    public void Normalize()
    {
        totalEliminations = TotalEliminations;
        RebuildLookups();
        // After the rebuild this adds a Scout record if missing, or else marks it unlocked at no
        // lower level, since GetHighestUnitLevel returns at least 1 for Scout.
        RecordUnlockedUnit(DefenderType.Scout, GetHighestUnitLevel(DefenderType.Scout));
    }

    private void EnsureLookups()
    {
        if (encounteredEnemySet == null || unitMap == null)
        {
            RebuildLookups();
        }
    }

    private void RebuildLookups()
    {
        if (encounteredEnemies == null)
        {
            encounteredEnemies = new List<EnemyId>();
        }

        if (units == null)
        {
            units = new List<PlayerUnitData>();
        }

        encounteredEnemySet = new HashSet<EnemyId>();
        // Walking backwards lets RemoveAt drop entries without shifting unvisited ones; of any
        // repeated enemy, the last occurrence is kept.
        for (int i = encounteredEnemies.Count - 1; i >= 0; i--)
        {
            EnemyId enemyId = encounteredEnemies[i];
            if (enemyId == EnemyId.None || !encounteredEnemySet.Add(enemyId))
            {
                encounteredEnemies.RemoveAt(i);
            }
        }

        unitMap = new Dictionary<DefenderType, PlayerUnitData>();
        List<PlayerUnitData> normalizedUnits = new List<PlayerUnitData>();
        for (int i = 0; i < units.Count; i++)
        {
            PlayerUnitData unit = units[i];
            if (unit == null)
            {
                continue;
            }

            // Duplicate records for one type merge into the first: unlocked if any copy is, at the
            // highest level of any copy, and the later copies leave the list.
            unit.highestLevel = Math.Max(1, unit.highestLevel);
            if (unitMap.TryGetValue(unit.defenderType, out PlayerUnitData existingUnit))
            {
                existingUnit.unlocked |= unit.unlocked;
                existingUnit.highestLevel = Math.Max(existingUnit.highestLevel, unit.highestLevel);
                continue;
            }

            unitMap[unit.defenderType] = unit;
            normalizedUnits.Add(unit);
        }

        units = normalizedUnits;
    }
}

[Serializable]
public sealed class PlayerUnitData
{
    public DefenderType defenderType;
    public bool unlocked;
    public int highestLevel = 1;
}
