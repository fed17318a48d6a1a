/*
 * Keeps per-enemy elimination counts and compendium acknowledgements in a serialized list, with a
 * lookup dictionary rebuilt from that list on first use after loading. Reads clamp negative counts
 * to zero. Writes go through GetOrCreate, so a new entry lands in both the list and the dictionary
 * and stays in step with the save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EnemyProgressData
{
    [SerializeField] private List<EnemyProgressEntry> enemies = new List<EnemyProgressEntry>();

    /// <summary>
    /// Not serialized, so it is null after loading until EnsureMap fills it; if the list holds an
    /// id twice, the map keeps the last entry.
    /// </summary>
    [NonSerialized] private Dictionary<EnemyId, EnemyProgressEntry> enemyMap;

    public long GetEliminations(EnemyId enemyId)
    {
        EnsureMap();
        return enemyMap.TryGetValue(enemyId, out EnemyProgressEntry entry) ? Math.Max(0L, entry.eliminations) : 0L;
    }

    public long GetTotalEliminations()
    {
        EnsureMap();
        long total = 0L;
        foreach (EnemyProgressEntry entry in enemyMap.Values)
        {
            long eliminations = Math.Max(0L, entry.eliminations);
            // Saturates instead of overflowing: once the next count would pass long.MaxValue, the
            // total stays at long.MaxValue.
            total = eliminations > long.MaxValue - total ? long.MaxValue : total + eliminations;
        }

        return total;
    }

    public void RecordElimination(EnemyId enemyId)
    {
        EnemyProgressEntry entry = GetOrCreate(enemyId);
        // The count stops at long.MaxValue rather than wrapping negative.
        if (entry.eliminations < long.MaxValue)
        {
            entry.eliminations++;
        }
    }

    // Enemies without an id have no compendium cell to acknowledge.
    public bool HasPendingCompendiumAlerts()
    {
        EnsureMap();
        foreach (EnemyProgressEntry entry in enemyMap.Values)
        {
            if (entry.enemyId != EnemyId.None && entry.eliminations > 0 && !entry.compendiumAlertAcknowledged)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsCompendiumAlertAcknowledged(EnemyId enemyId)
    {
        EnsureMap();
        return enemyMap.TryGetValue(enemyId, out EnemyProgressEntry entry) && entry.compendiumAlertAcknowledged;
    }

    public void AcknowledgeCompendiumAlert(EnemyId enemyId)
    {
        // Creates the entry with zero eliminations if the enemy has none yet, so acknowledgement
        // can come before the first kill.
        GetOrCreate(enemyId).compendiumAlertAcknowledged = true;
    }

    private EnemyProgressEntry GetOrCreate(EnemyId enemyId)
    {
        EnsureMap();
        if (!enemyMap.TryGetValue(enemyId, out EnemyProgressEntry entry))
        {
            entry = new EnemyProgressEntry { enemyId = enemyId };
            enemies.Add(entry);
            enemyMap[enemyId] = entry;
        }

        return entry;
    }

    private void EnsureMap()
    {
        if (enemyMap != null)
        {
            return;
        }

        enemyMap = new Dictionary<EnemyId, EnemyProgressEntry>();
        foreach (EnemyProgressEntry entry in enemies)
        {
            enemyMap[entry.enemyId] = entry;
        }
    }
}
