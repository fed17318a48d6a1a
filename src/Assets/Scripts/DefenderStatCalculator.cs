/*
 * Computes a defender's stats by copying a prefab's values into a detached snapshot and then
 * running research, the optional knight upgrade, progression and the optional biome modifiers over
 * it through the IDefenderStatTarget interface, so that writes land in the snapshot and not in the
 * prefab. The same interface is also implemented over a live Defender, which lets the knight
 * upgrade write into a scene instance. Comparisons compute the snapshot twice, once plain and once
 * with one research or progression level shifted, and report per-stat differences. A display
 * helper chooses which stats to list for each defender type and formats their values as whole
 * numbers, percentages or seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Optional shift of one research's level, used to preview a different level without touching saved
/// data. Its default value has HasValue false, which is why Calculate can use default as "no
/// adjustment".
/// </summary>
public readonly struct ResearchLevelAdjustment
{
    public bool HasValue { get; }
    public Research Research { get; }
    public int LevelDelta { get; }

    public ResearchLevelAdjustment(Research research, int levelDelta)
    {
        HasValue = true;
        Research = research;
        LevelDelta = levelDelta;
    }

    /// <summary>
    /// Reads the stored level, or 0 when there is no research data. It adds the delta only for the
    /// matching research and then floors the result at 0. Example: a stored level of 2 with a delta
    /// of -3 gives -1, which is returned as 0.
    /// </summary>
    public int GetAdjustedLevel(ResearchData researchData, Research research)
    {
        int level = researchData != null ? researchData.GetLevel(research) : 0;
        if (HasValue && research == Research)
            level += LevelDelta;
        return Mathf.Max(0, level);
    }
}

/// <summary>
/// Pairs a baseline snapshot with one computed under a changed input so the UI can show per-stat
/// gains.
/// </summary>
public readonly struct DefenderStatComparison
{
    public DefenderStatSnapshot Current { get; }
    public DefenderStatSnapshot Adjusted { get; }

    public DefenderStatComparison(DefenderStatSnapshot current, DefenderStatSnapshot adjusted)
    {
        Current = current;
        Adjusted = adjusted;
    }

    /// <summary>
    /// Returns adjusted minus current, so a rise shows as a positive number; DPS going from 10 to
    /// 12.5 gives 2.5. Either snapshot is null when Calculate had no definition or prefab, and the
    /// delta is then 0.
    /// </summary>
    public float GetDelta(DefenderStat stat)
    {
        if (Current == null || Adjusted == null)
            return 0f;
        return Adjusted.GetValue(stat) - Current.GetValue(stat);
    }
}

/// <summary>
/// Holds a detached copy of a defender's stats. The internal setters let only this assembly fill
/// it. Capture leaves Upgraded at 0, and Calculate sets it afterwards.
/// </summary>
public sealed class DefenderStatSnapshot
{
    public DefenderType DefenderType { get; internal set; }
    public int Damage { get; internal set; }
    public int MaxHealth { get; internal set; }
    public float Speed { get; internal set; }
    public int Armor { get; internal set; }
    public float AttackCooldown { get; internal set; }
    public float AttackRange { get; internal set; }
    public int ProjectileCount { get; internal set; }
    public float CritChance { get; internal set; }
    public float RespawnSpeed { get; internal set; }
    public float RespawnChance { get; internal set; }
    public float Knockback { get; internal set; }
    public int Targets { get; internal set; }
    public float Upgraded { get; internal set; }
    public DamageType MainDamageType { get; internal set; }
    public bool HasSecondaryDamageType { get; internal set; }
    public DamageType SecondaryDamageType { get; internal set; }

    /// <summary>
    /// Gives 1 when the main damage type is Piercing, or when the secondary type is Piercing and
    /// flagged as present; otherwise 0. This lets piercing be shown like any other numeric stat.
    /// </summary>
    public float Piercing => MainDamageType == DamageType.Piercing || HasSecondaryDamageType && SecondaryDamageType == DamageType.Piercing ? 1f : 0f;
    /// <summary>
    /// A zero or negative cooldown yields 0 rather than dividing by zero.
    /// </summary>
    public float AttacksPerSecond => AttackCooldown > 0f ? 1f / AttackCooldown : 0f;
    public float DamagePerSecond
    {
        get
        {
            // The expected multiplier is 1 plus the crit chance clamped to 0..1, which corresponds
            // to a crit adding one extra hit's damage.
            float critMultiplier = 1f + Mathf.Clamp01(CritChance);
            // Projectile and target counts are floored at 1 so a zero count does not wipe out DPS,
            // and the cooldown is floored at 0.01 to keep the division finite. Example: damage 10,
            // crit 0.2, 2 projectiles, 1 target and a 0.5 cooldown give 10*1.2*2*1/0.5 = 48.
            int projectileCount = Mathf.Max(1, ProjectileCount);
            int targetCount = Mathf.Max(1, Targets);
            float cooldown = Mathf.Max(0.01f, AttackCooldown);
            // The floor at 0 keeps negative damage from showing negative DPS.
            return Mathf.Max(0f, Damage * critMultiplier * projectileCount * targetCount / cooldown);
        }
    }

    /// <summary>
    /// Maps a stat enum to its numeric value. Stats with no value here, such as BaseCost or
    /// FireChance, fall through to 0.
    /// </summary>
    public float GetValue(DefenderStat stat)
    {
        return stat switch
        {
            DefenderStat.Damage => Damage,
            DefenderStat.MaxHealth => MaxHealth,
            DefenderStat.Speed => Speed,
            DefenderStat.Armor => Armor,
            DefenderStat.AttackCooldown => AttackCooldown,
            DefenderStat.AttackRange => AttackRange,
            DefenderStat.ProjectileCount => ProjectileCount,
            DefenderStat.CritChance => CritChance,
            DefenderStat.RespawnSpeed => RespawnSpeed,
            DefenderStat.RespawnChance => RespawnChance,
            DefenderStat.Knockback => Knockback,
            DefenderStat.Targets => Targets,
            DefenderStat.Piercing => Piercing,
            DefenderStat.Dps => DamagePerSecond,
            DefenderStat.Upgraded => Upgraded,
            _ => 0f
        };
    }

    /// <summary>
    /// Copies the current field values of the given defender into a new snapshot. A null defender
    /// gives null, which Calculate passes straight back to its caller.
    /// </summary>
    internal static DefenderStatSnapshot Capture(Defender defender, DefenderType defenderType)
    {
        if (defender == null)
            return null;

        return new DefenderStatSnapshot
        {
            DefenderType = defenderType,
            Damage = defender.damage,
            MaxHealth = defender.maxHits,
            Speed = defender.speed,
            Armor = defender.armor,
            AttackCooldown = defender.attackCooldown,
            AttackRange = defender.maxAttackDistance,
            ProjectileCount = GetProjectileCount(defender),
            CritChance = defender.critChance,
            RespawnSpeed = defender.respawnSpeed,
            RespawnChance = defender.respawnChance,
            Knockback = defender.knockbackStrength,
            Targets = GetTargets(defender),
            MainDamageType = defender.mainDamageType,
            HasSecondaryDamageType = defender.hasSecondaryDamageType,
            SecondaryDamageType = defender.secondaryDamageType
        };
    }

    /// <summary>
    /// Picks the highest-priority attack among projectile, beam and trap-placing components.
    /// Because the comparison is strict, the first one found wins a tie. It then asks that attack
    /// for its count with an argument of 1, and returns 1 when there is no such attack.
    /// </summary>
    private static int GetProjectileCount(Defender defender)
    {
        UnitAttackBehaviour[] attacks = defender.GetComponents<UnitAttackBehaviour>();
        UnitAttackBehaviour primaryAttack = null;
        for (int i = 0; i < attacks.Length; i++)
        {
            UnitAttackBehaviour attack = attacks[i];
            if (attack is ProjectileUnitAttack or BeamAttack or PlacingTrapAttack)
            {
                if (primaryAttack == null || attack.priority > primaryAttack.priority)
                    primaryAttack = attack;
            }
        }

        return primaryAttack != null ? primaryAttack.GetProjectileCount(1) : 1;
    }

    /// <summary>
    /// For summoners, the maximum number of living summons is reported as Targets in place of the
    /// defender's own targets field. LiveDefenderStatTarget.Targets follows the same rule, so a
    /// snapshot and a live unit agree.
    /// </summary>
    private static int GetTargets(Defender defender)
    {
        return defender.TryGetComponent(out SummonUnitsAttack summonAttack) ? summonAttack.maxLivingSummons : defender.targets;
    }
}

/// <summary>
/// Adapter whose setters write straight into a Defender component, so any modifier applied through
/// it changes that unit instance.
/// </summary>
internal sealed class LiveDefenderStatTarget : IDefenderStatTarget
{
    private readonly Defender defender;
    private readonly SummonUnitsAttack summonUnitsAttack;

    public LiveDefenderStatTarget(Defender defender)
    {
        this.defender = defender;
        // The summon component is looked up once here, and a component added later is not seen by
        // Targets.
        defender.TryGetComponent(out summonUnitsAttack);
    }

    public DefenderType DefenderType => defender.defenderType;
    public int Damage { get => defender.damage; set => defender.damage = value; }
    public int MaxHealth { get => defender.maxHits; set => defender.maxHits = value; }
    public float Speed { get => defender.speed; set => defender.speed = value; }
    public int Armor { get => defender.armor; set => defender.armor = value; }
    public float AttackCooldown { get => defender.attackCooldown; set => defender.attackCooldown = value; }
    /// <summary>
    /// Projectile count has no plain field on the defender, so it is read and written through the
    /// defender's own methods.
    /// </summary>
    public int ProjectileCount { get => defender.GetProjectileCount(); set => defender.SetProjectileCount(value); }
    public float CritChance { get => defender.critChance; set => defender.critChance = value; }
    public float RespawnSpeed { get => defender.respawnSpeed; set => defender.respawnSpeed = value; }
    public float RespawnChance { get => defender.respawnChance; set => defender.respawnChance = value; }
    public float Knockback { get => defender.knockbackStrength; set => defender.knockbackStrength = value; }
    /// <summary>
    /// Reads and writes the summon limit when a summon attack exists, otherwise the defender's
    /// targets field, matching the snapshot's rule.
    /// </summary>
    public int Targets
    {
        get => summonUnitsAttack != null ? summonUnitsAttack.maxLivingSummons : defender.targets;
        set
        {
            if (summonUnitsAttack != null)
                summonUnitsAttack.maxLivingSummons = value;
            else
                defender.targets = value;
        }
    }
    public DamageType MainDamageType { get => defender.mainDamageType; set => defender.mainDamageType = value; }
    public bool HasSecondaryDamageType { get => defender.hasSecondaryDamageType; set => defender.hasSecondaryDamageType = value; }
    public DamageType SecondaryDamageType { get => defender.secondaryDamageType; set => defender.secondaryDamageType = value; }
    /// <summary>
    /// Attack range has no setter on the interface; modifiers change it only through this call,
    /// which the defender handles itself.
    /// </summary>
    public void ApplyAttackRangeModifier(float amount, bool percentage) => defender.ApplyAttackRangeModifier(amount, percentage);
}

/// <summary>
/// Same interface over a snapshot, so modifiers written for live units can be reused to compute
/// previews without touching any Defender.
/// </summary>
internal sealed class SnapshotDefenderStatTarget : IDefenderStatTarget
{
    private readonly DefenderStatSnapshot snapshot;

    public SnapshotDefenderStatTarget(DefenderStatSnapshot snapshot)
    {
        this.snapshot = snapshot;
    }

    public DefenderType DefenderType => snapshot.DefenderType;
    public int Damage { get => snapshot.Damage; set => snapshot.Damage = value; }
    public int MaxHealth { get => snapshot.MaxHealth; set => snapshot.MaxHealth = value; }
    public float Speed { get => snapshot.Speed; set => snapshot.Speed = value; }
    public int Armor { get => snapshot.Armor; set => snapshot.Armor = value; }
    public float AttackCooldown { get => snapshot.AttackCooldown; set => snapshot.AttackCooldown = value; }
    public int ProjectileCount { get => snapshot.ProjectileCount; set => snapshot.ProjectileCount = value; }
    public float CritChance { get => snapshot.CritChance; set => snapshot.CritChance = value; }
    public float RespawnSpeed { get => snapshot.RespawnSpeed; set => snapshot.RespawnSpeed = value; }
    public float RespawnChance { get => snapshot.RespawnChance; set => snapshot.RespawnChance = value; }
    public float Knockback { get => snapshot.Knockback; set => snapshot.Knockback = value; }
    public int Targets { get => snapshot.Targets; set => snapshot.Targets = value; }
    public DamageType MainDamageType { get => snapshot.MainDamageType; set => snapshot.MainDamageType = value; }
    public bool HasSecondaryDamageType { get => snapshot.HasSecondaryDamageType; set => snapshot.HasSecondaryDamageType = value; }
    public DamageType SecondaryDamageType { get => snapshot.SecondaryDamageType; set => snapshot.SecondaryDamageType = value; }

    /// <summary>
    /// A percentage amount is a fraction: 0.1 on a range of 5 gives 5.5, while the same amount as a
    /// flat value gives 5.1.
    /// </summary>
    public void ApplyAttackRangeModifier(float amount, bool percentage)
    {
        snapshot.AttackRange = percentage
            ? snapshot.AttackRange * (1f + amount)
            : snapshot.AttackRange + amount;
        // Keeps range at least 0.01; a range of 2 with a flat -3 would be -1 and becomes 0.01.
        snapshot.AttackRange = Mathf.Max(0.01f, snapshot.AttackRange);
    }
}

public static class DefenderStatCalculator
{
    /// <summary>
    /// Unpacks the definition. A null definition or a definition with no prefab returns null
    /// instead of throwing.
    /// </summary>
    public static DefenderStatSnapshot Calculate(
        DefenderDefinition definition,
        ResearchData research,
        DefenderProgressData progression,
        ResearchLevelAdjustment researchAdjustment = default,
        int progressionLevelAdjustment = 0,
        bool upgradedKnight = false,
        LevelBiome? biome = null)
    {
        if (definition == null || definition.prefab == null)
            return null;

        return Calculate(definition.prefab, definition.type, research, progression, researchAdjustment, progressionLevelAdjustment, upgradedKnight, biome);
    }

    /// <summary>
    /// Copies the prefab into a snapshot and then modifies only that copy, in a fixed order:
    /// research, optional knight upgrade, progression, optional biome. Later steps work on values
    /// already changed by earlier ones, so reordering them changes the results.
    /// </summary>
    public static DefenderStatSnapshot Calculate(
        Defender prefab,
        DefenderType defenderType,
        ResearchData research,
        DefenderProgressData progression,
        ResearchLevelAdjustment researchAdjustment = default,
        int progressionLevelAdjustment = 0,
        bool upgradedKnight = false,
        LevelBiome? biome = null)
    {
        DefenderStatSnapshot snapshot = DefenderStatSnapshot.Capture(prefab, defenderType);
        if (snapshot == null)
            return null;

        IDefenderStatTarget target = new SnapshotDefenderStatTarget(snapshot);

        // The local function closes over the research data and the adjustment, so the applicator
        // sees the shifted level for the one adjusted research and stored levels for all others.
        int GetAdjustedLevel(Research researchType)
        {
            return researchAdjustment.GetAdjustedLevel(research, researchType);
        }

        // Knights show 0.25 per GoldenKnight research level, capped at 1: level 2 gives 0.5 and
        // level 5 gives 1.25, shown as 1. Golden knights are always 1, and other types are 0.
        snapshot.Upgraded = defenderType switch
        {
            DefenderType.Knight => Mathf.Clamp01(GetAdjustedLevel(Research.GoldenKnight) * 0.25f),
            DefenderType.GoldenKnight => 1f,
            _ => 0f
        };

        DefenderResearchApplicator.Apply(target, GetAdjustedLevel);

        // Runs only when the caller asks for it and the type is one of the four knight kinds. The
        // multipliers then scale values that already include research.
        if (upgradedKnight && IsUpgradableKnight(defenderType))
            ApplyKnightUpgrade(target);

        // The progression level is looked up after the knight upgrade and includes any preview
        // adjustment.
        int progressionLevel = GetProgressionLevel(defenderType, progression, progressionLevelAdjustment);
        DefenderProgressionApplicator.Apply(target, progressionLevel);

        // Biome effects run last and only when a biome is given.
        if (biome.HasValue)
            UnitBiomeApplicator.Apply(target, biome.Value);

        return snapshot;
    }

    /// <summary>
    /// Calculates twice with identical inputs except one research level, so each delta isolates
    /// that research. The default delta of 1 previews the next level, and the adjusted level is
    /// still floored at 0.
    /// </summary>
    public static DefenderStatComparison CompareResearchChange(
        DefenderDefinition definition,
        ResearchData research,
        DefenderProgressData progression,
        Research researchToChange,
        int levelDelta = 1,
        bool upgradedKnight = false,
        LevelBiome? biome = null)
    {
        DefenderStatSnapshot current = Calculate(definition, research, progression, default, 0, upgradedKnight, biome);
        DefenderStatSnapshot adjusted = Calculate(definition, research, progression, new ResearchLevelAdjustment(researchToChange, levelDelta), 0, upgradedKnight, biome);
        return new DefenderStatComparison(current, adjusted);
    }

    /// <summary>
    /// Same pattern, but only the progression level differs between the two calculations.
    /// </summary>
    public static DefenderStatComparison CompareProgressionChange(
        DefenderDefinition definition,
        ResearchData research,
        DefenderProgressData progression,
        int levelDelta = 1,
        bool upgradedKnight = false,
        LevelBiome? biome = null)
    {
        DefenderStatSnapshot current = Calculate(definition, research, progression, default, 0, upgradedKnight, biome);
        DefenderStatSnapshot adjusted = Calculate(definition, research, progression, default, levelDelta, upgradedKnight, biome);
        return new DefenderStatComparison(current, adjusted);
    }

    /// <summary>
    /// Applies the knight multipliers to a live unit and does nothing for null or non-knight types.
    /// It changes the instance itself, so each call multiplies again: two calls give five times
    /// five, or 25 times, the damage.
    /// </summary>
    public static void ApplyKnightUpgrade(Defender defender)
    {
        if (defender == null || !IsUpgradableKnight(defender.defenderType))
            return;

        ApplyKnightUpgrade(new LiveDefenderStatTarget(defender));
    }

    private static void ApplyKnightUpgrade(IDefenderStatTarget target)
    {
        // Damage is multiplied by 5 and floored at 0, speed by 1.2, and health by 10 with a floor
        // of 1. Example: damage 8 and health 3 become 40 and 30.
        target.Damage = Mathf.Max(0, target.Damage * 5);
        target.Speed *= 1.2f;
        target.MaxHealth = Mathf.Max(1, target.MaxHealth * 10);
    }

    /// <summary>
    /// Looks up the level under the progression type mapped from the defender type. Missing data or
    /// a missing entry counts as level 1, the adjustment is added, and the result is floored at 0.
    /// Example: no entry with +1 gives 2.
    /// </summary>
    private static int GetProgressionLevel(DefenderType defenderType, DefenderProgressData progression, int levelAdjustment)
    {
        DefenderType progressionType = DefenderProgressionApplicator.GetProgressionType(defenderType);
        DefenderProgressEntry entry = progression?.Get(progressionType);
        int level = entry != null ? entry.level : 1;
        return Mathf.Max(0, level + levelAdjustment);
    }

    /// <summary>
    /// Only these four types receive the knight upgrade; both ApplyKnightUpgrade overloads and
    /// Calculate check this.
    /// </summary>
    public static bool IsUpgradableKnight(DefenderType defenderType)
    {
        return defenderType == DefenderType.Knight
            || defenderType == DefenderType.GoldenKnight
            || defenderType == DefenderType.ShadowKnight
            || defenderType == DefenderType.Paladin;
    }
}

public static class DefenderStatDisplayHelper
{
    /// <summary>
    /// Fallback list for any type not mapped in StatsByType.
    /// </summary>
    private static readonly DefenderStat[] DefaultStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.AttackCooldown,
        DefenderStat.CritChance
    };

    private static readonly DefenderStat[] KnightStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.Armor,
        DefenderStat.AttackCooldown,
        DefenderStat.CritChance,
        DefenderStat.RespawnChance,
        DefenderStat.Upgraded
    };

    private static readonly DefenderStat[] GoldenKnightStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.Armor,
        DefenderStat.AttackCooldown,
        DefenderStat.CritChance,
        DefenderStat.RespawnChance
    };

    private static readonly DefenderStat[] ArcherStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.AttackCooldown,
        DefenderStat.AttackRange,
        DefenderStat.ProjectileCount,
        DefenderStat.CritChance
    };

    private static readonly DefenderStat[] CrossbowStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.Armor,
        DefenderStat.AttackCooldown,
        DefenderStat.AttackRange,
        DefenderStat.ProjectileCount,
        DefenderStat.CritChance,
        DefenderStat.Knockback
    };

    private static readonly DefenderStat[] MageStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.AttackCooldown,
        DefenderStat.AttackRange,
        DefenderStat.CritChance
    };

    private static readonly DefenderStat[] MageTargetStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.AttackCooldown,
        DefenderStat.AttackRange,
        DefenderStat.CritChance,
        DefenderStat.Targets
    };

    private static readonly DefenderStat[] ElectroMageStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.AttackCooldown,
        DefenderStat.AttackRange,
        DefenderStat.ProjectileCount,
        DefenderStat.CritChance,
        DefenderStat.Targets
    };

    private static readonly DefenderStat[] PikemanStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.Armor,
        DefenderStat.AttackCooldown,
        DefenderStat.AttackRange,
        DefenderStat.CritChance,
        DefenderStat.Knockback,
        DefenderStat.Piercing
    };

    private static readonly DefenderStat[] TankStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.Armor,
        DefenderStat.AttackCooldown,
        DefenderStat.RespawnSpeed
    };

    private static readonly DefenderStat[] BallistaStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.AttackCooldown,
        DefenderStat.AttackRange
    };

    private static readonly DefenderStat[] TrapperStats =
    {
        DefenderStat.Dps,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.AttackCooldown,
        DefenderStat.ProjectileCount
    };

    private static readonly DefenderStat[] NecrospawnStats =
    {
        DefenderStat.Dps,
        DefenderStat.Damage,
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.AttackCooldown,
        DefenderStat.RespawnChance
    };

    private static readonly DefenderStat[] BannerStats =
    {
        DefenderStat.MaxHealth,
        DefenderStat.Speed,
        DefenderStat.Armor,
        DefenderStat.AttackRange
    };

    /// <summary>
    /// Several types share one array. Paladin and ShadowKnight reuse the golden knight list, which
    /// leaves out Upgraded; only plain knights list it.
    /// </summary>
    private static readonly Dictionary<DefenderType, DefenderStat[]> StatsByType = new()
    {
        [DefenderType.Knight] = KnightStats,
        [DefenderType.GoldenKnight] = GoldenKnightStats,
        [DefenderType.Paladin] = GoldenKnightStats,
        [DefenderType.ShadowKnight] = GoldenKnightStats,
        [DefenderType.Archer] = ArcherStats,
        [DefenderType.FireArcher] = ArcherStats,
        [DefenderType.Ranger] = ArcherStats,
        [DefenderType.Crossbow] = CrossbowStats,
        [DefenderType.Mage] = MageStats,
        [DefenderType.Pyromancer] = MageStats,
        [DefenderType.Healer] = MageTargetStats,
        [DefenderType.Necromancer] = MageTargetStats,
        [DefenderType.ElectroMage] = ElectroMageStats,
        [DefenderType.Pikeman] = PikemanStats,
        [DefenderType.Tank] = TankStats,
        [DefenderType.Ballista] = BallistaStats,
        [DefenderType.Trapper] = TrapperStats,
        [DefenderType.Necrospawn] = NecrospawnStats,
        [DefenderType.Banner] = BannerStats
    };

    /// <summary>
    /// Returns the shared static array for the type, or DefaultStats when the type is unmapped.
    /// </summary>
    public static IReadOnlyList<DefenderStat> GetDisplayedStats(DefenderType defenderType)
    {
        return StatsByType.TryGetValue(defenderType, out DefenderStat[] stats) ? stats : DefaultStats;
    }

    /// <summary>
    /// Gives readable labels for stats whose enum names are not readable as they stand; every other
    /// stat uses its enum name, so Damage shows as "Damage".
    /// </summary>
    public static string GetFallbackDisplayName(DefenderStat stat)
    {
        return stat switch
        {
            DefenderStat.MaxHealth => "Health",
            DefenderStat.AttackCooldown => "Attack Cooldown",
            DefenderStat.AttackRange => "Range",
            DefenderStat.ProjectileCount => "Projectiles",
            DefenderStat.CritChance => "Critical Chance",
            DefenderStat.RespawnSpeed => "Respawn Time",
            DefenderStat.RespawnChance => "Respawn Chance",
            DefenderStat.Upgraded => "Upgraded",
            DefenderStat.BaseCost => "Base Cost",
            DefenderStat.FireChance => "Fire Chance",
            DefenderStat.DamageReflection => "Damage Reflection",
            DefenderStat.Duration => "Duration",
            DefenderStat.Chance => "Chance",
            DefenderStat.Dps => "DPS",
            _ => stat.ToString()
        };
    }

    /// <summary>
    /// Uses three styles: counts are rounded to whole numbers, fractions are shown as percents, and
    /// times are shown in seconds. Examples: damage 12.6 gives "13", crit 0.155 gives "15.5%", and
    /// cooldown 1.256 gives "1.26s". Every other stat, such as Speed or Range, uses up to two
    /// decimals, so 3.5 stays "3.5". Math.Round defaults to rounding halves to even, so 2.5 shows
    /// as "2". Formatting follows the current culture's decimal separator.
    /// </summary>
    public static string FormatValue(DefenderStat stat, float value)
    {
        return stat switch
        {
            DefenderStat.Damage or
            DefenderStat.MaxHealth or
            DefenderStat.Armor or
            DefenderStat.ProjectileCount or
            DefenderStat.Targets or
            DefenderStat.Dps or
            DefenderStat.BaseCost or
            DefenderStat.Uses => Math.Round(value).ToString("0"),
            DefenderStat.CritChance or
            DefenderStat.RespawnChance or
            DefenderStat.Upgraded or
            DefenderStat.FireChance or
            DefenderStat.DamageReflection or
            DefenderStat.Chance => string.Format("{0:0.#}%", value * 100f),
            DefenderStat.AttackCooldown or
            DefenderStat.RespawnSpeed or
            DefenderStat.Duration => string.Format("{0:0.##}s", value),
            _ => value.ToString("0.##")
        };
    }
}
