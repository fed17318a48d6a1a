/*
 * Holds the serializable save state that JsonUtility writes to and reads from disk: a root
 * SaveData with playtime, level and version fields plus nested research, progress, army, story,
 * defender and enemy records. DefenderProgressData keeps its entries in a serialized list and, on
 * first use after loading, builds a dictionary over that list for lookups. New entries are added
 * to both collections so they stay in step. AddXp raises a defender's level by comparing total XP
 * against per-level thresholds from a DefenderDefinition or its defaults.
 */
using UnityEngine;
using System;
using System.Numerics;

[System.Serializable]
public class SaveData
{
    public float playtimeSeconds;

    public float playtime;

    public int level;

    public int maxLevel;

    /// <summary>
    /// Prefers the seconds field and falls back to the minutes field for files that only have it,
    /// so playtime 2.5 with playtimeSeconds 0 gives 150 seconds.
    /// </summary>
    public float GetPlaytimeSeconds()
    {
        return playtimeSeconds > 0f ? playtimeSeconds : playtime * 60f;
    }

    public ResearchData research = new ResearchData();
    public ProgressData progress = new ProgressData();

    //instead of adding to progress data, i didnt want to mess with the progress data
    //so i just made a new one
    public DefenderProgressData defenderProgress = new DefenderProgressData();
    public EnemyProgressData enemyProgress = new EnemyProgressData();
    public ArmyData armyData = new ArmyData();
    public StoryData storyData = new StoryData();
    public string version = "";
    public string buildVersionNumber = "";

    /// <summary>
    /// Not written to disk; GetSaveData copies the file's buildVersionNumber here on load because
    /// Save overwrites buildVersionNumber with the running version.
    /// </summary>
    [NonSerialized]
    public string loadedBuildVersionNumber = "";
}

[System.Serializable]
public class ArmyData
{
    public KnightLogic knightLogic;

    public bool hasAura;
    public AuraType aura;
    public System.Collections.Generic.List<DefenderType> units = new System.Collections.Generic.List<DefenderType>();
    public System.Collections.Generic.List<SpellType> spells = new System.Collections.Generic.List<SpellType>();
    public System.Collections.Generic.List<DefenderType> specialUnits = new System.Collections.Generic.List<DefenderType>();

    public bool hasSlotConfiguration;
    public System.Collections.Generic.List<ArmySlotData> slots = new System.Collections.Generic.List<ArmySlotData>();

    public bool hasAlertHistory;
    public System.Collections.Generic.List<string> acknowledgedAlerts = new System.Collections.Generic.List<string>();
}

[System.Serializable]
public class ArmySlotData
{
    public ArmyComposerOptionType optionType;
    public int slotIndex;
    public bool hasSelection;
    public DefenderType defenderType;
    public SpellType spellType;
    public AuraType auraType;
}

[System.Serializable]
public class DefenderProgressData
{
    /// <summary>
    /// The serialized form of defender progress; it may hold null or repeated entries after
    /// loading, which EnsureMap tolerates.
    /// </summary>
    [SerializeField]
    private System.Collections.Generic.List<DefenderProgressEntry> defenders = new System.Collections.Generic.List<DefenderProgressEntry>();

    /// <summary>
    /// Lookup index over defenders, rebuilt lazily by EnsureMap because it is not serialized and is
    /// null after deserialization.
    /// </summary>
    [NonSerialized]
    private System.Collections.Generic.Dictionary<DefenderType, DefenderProgressEntry> defenderMap;

    /// <summary>
    /// Returns null for a type with no entry and never adds one, unlike GetOrCreate.
    /// </summary>
    public DefenderProgressEntry Get(DefenderType type)
    {
        EnsureMap();
        defenderMap.TryGetValue(type, out var found);
        return found;
    }

    public DefenderProgressEntry GetOrCreate(DefenderType type)
    {
        EnsureMap();
        if (defenderMap.TryGetValue(type, out var existing))
        {
            return existing;
        }

        var entry = new DefenderProgressEntry { defenderType = type };
        defenders.Add(entry);
        defenderMap[type] = entry;
        return entry;
    }

    /// <summary>
    /// While DifficultyTest.IsActive is set, reports the stored level (at least 1) as both previous
    /// and current and records nothing. Otherwise negative or zero amounts add no XP but still let
    /// the level catch up to the current XP. Example: level 3 with xp 100 and amount 50 gives xp
    /// 150; the loop then checks the total for level 4, then 5, and stops at the first level whose
    /// requirement exceeds 150.
    /// </summary>
    public void AddXp(DefenderType type, long amount, DefenderDefinition definition, out int previousLevel, out int currentLevel)
    {
        if (DifficultyTest.IsActive)
        {
            var existing = Get(type);
            previousLevel = Math.Max(1, existing != null ? existing.level : 1);
            currentLevel = previousLevel;
            return;
        }

        var entry = GetOrCreate(type);
        entry.level = Math.Max(1, entry.level);
        entry.xp = Math.Max(0, entry.xp);
        previousLevel = entry.level;

        if (amount > 0)
        {
            // Saturates at long.MaxValue instead of wrapping, so xp of long.MaxValue - 10 plus 20
            // stays at long.MaxValue.
            entry.xp = amount > long.MaxValue - entry.xp ? long.MaxValue : entry.xp + amount;
        }

        while (entry.level < int.MaxValue)
        {
            long requiredXp = definition != null
                ? definition.GetTotalXpRequiredForLevel(entry.level + 1)
                : DefenderDefinition.GetDefaultTotalXpRequiredForLevel(entry.level + 1);

            // A requirement of long.MaxValue acts as a cap, so the loop ends even when xp has
            // saturated to that value.
            if (entry.xp < requiredXp || requiredXp == long.MaxValue)
            {
                break;
            }

            entry.level++;
        }

        currentLevel = entry.level;
    }

    /// <summary>
    /// Creates entries for every DefenderType and zeroes their XP. Levels below zero are raised to
    /// 0 here; a level of 0 stays until AddXp or a fresh map rebuild lifts it to 1.
    /// </summary>
    public void SetAllLevels(int level)
    {
        EnsureMap();
        int normalizedLevel = Math.Max(0, level);

        foreach (DefenderType type in Enum.GetValues(typeof(DefenderType)))
        {
            var entry = GetOrCreate(type);
            entry.level = normalizedLevel;
            entry.xp = 0;
        }
    }

    private void EnsureMap()
    {
        if (defenderMap != null)
        {
            return;
        }

        if (defenders == null)
        {
            defenders = new System.Collections.Generic.List<DefenderProgressEntry>();
        }

        defenderMap = new System.Collections.Generic.Dictionary<DefenderType, DefenderProgressEntry>();
        foreach (var entry in defenders)
        {
            if (entry == null)
            {
                continue;
            }

            // Repairs stored values while indexing: level at least 1 and xp at least 0. If a type
            // repeats, the later entry wins in the map while both stay in the list.
            entry.level = Math.Max(1, entry.level);
            entry.xp = Math.Max(0, entry.xp);
            defenderMap[entry.defenderType] = entry;
        }
    }
}

[Serializable]
public class EnemyProgressEntry
{
    public EnemyId enemyId;
    public long eliminations;
    public bool compendiumAlertAcknowledged;
}

/// <summary>
/// Immutable record of one defender's XP and level before and after a gain.
/// </summary>
public readonly struct DefenderXpGain
{
    public DefenderXpGain(DefenderType defenderType, long startingXp, long gainedXp, long endingXp, int startingLevel, int endingLevel)
    {
        DefenderType = defenderType;
        StartingXp = startingXp;
        GainedXp = gainedXp;
        EndingXp = endingXp;
        StartingLevel = startingLevel;
        EndingLevel = endingLevel;
    }

    public DefenderType DefenderType { get; }
    public long StartingXp { get; }
    public long GainedXp { get; }
    public long EndingXp { get; }
    public int StartingLevel { get; }
    public int EndingLevel { get; }
}
