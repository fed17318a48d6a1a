/*
 * Applies research upgrades to a defender's stats by multiplying each research level by a fixed
 * per-level amount and adding the result to the matching stat. Each defender type maps to its own
 * modifier table, and most types also get a shared melee or ranged table. Apply runs the type
 * table, then the Ranger poison switch, then the shared table, then the Paladin and ShadowKnight
 * scaling. The static tables are built once, in declaration order. They also back two lookups:
 * which defender types a research affects (GetAffectedDefenderTypes) and the per-level change one
 * research makes (TryGetStatChange).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class DefenderResearchApplicator
{
    /// <summary>
    /// Shared melee upgrades. GetSharedModifiers hands these to every type that is not ranged,
    /// Trapper or Necromancer, so Knight, Pikeman, Tank, Ballista, Scout, Banner and Necrospawn all
    /// receive them.
    /// </summary>
    private static readonly Modifier[] MeleeModifiers =
    {
        new Modifier(Research.MeeleDamage, Stat.Damage, 0.1f, AmountType.Percentage),
        new Modifier(Research.MeeleCritChance, Stat.CritChance, 0.05f),
        new Modifier(Research.MeeleHealth, Stat.Health, 0.1f, AmountType.Percentage),
        new Modifier(Research.MeeleArmor, Stat.Armor, 0.1f, AmountType.Percentage)
    };

    /// <summary>
    /// Shared ranged upgrades for the eight types that IsRangedDefender lists.
    /// </summary>
    private static readonly Modifier[] RangedModifiers =
    {
        new Modifier(Research.RangedDamage, Stat.Damage, 0.1f, AmountType.Percentage),
        new Modifier(Research.RangedCritChance, Stat.CritChance, 0.05f),
        new Modifier(Research.RangedHealth, Stat.Health, 0.1f, AmountType.Percentage)
    };

    /// <summary>
    /// Used unchanged by Knight, GoldenKnight, ShadowKnight and Paladin. The variant differences
    /// come only from ApplyKnightVariantScaling afterwards.
    /// </summary>
    private static readonly Modifier[] KnightModifiers =
    {
        new Modifier(Research.KnightDamage, Stat.Damage, 100f),
        new Modifier(Research.KnightDamage2, Stat.Damage, 200f),
        new Modifier(Research.KnightSpeed, Stat.Speed, 0.2f),
        new Modifier(Research.KnightHealth, Stat.Health, 500f),
        new Modifier(Research.KnightAttackSpeed, Stat.AttackSpeed, 0.05f, AmountType.Percentage),
        new Modifier(Research.KnightArmor, Stat.Armor, 100f),
        new Modifier(Research.KnightRespawnChance, Stat.RespawnChance, 0.2f)
    };

    private static readonly Modifier[] TankModifiers =
    {
        new Modifier(Research.TankDamage, Stat.Damage, 500f),
        new Modifier(Research.TankHealth, Stat.Health, 200f),
        new Modifier(Research.TankAttackSpeed, Stat.AttackSpeed, 0.05f, AmountType.Percentage),
        new Modifier(Research.TankRespawnSpeed, Stat.RespawnSpeed, 0.5f, AmountType.Percentage)
    };

    private static readonly Modifier[] BallistaModifiers =
    {
        new Modifier(Research.BallistaDamage, Stat.Damage, 50f),
        new Modifier(Research.BallistaRange, Stat.Range, 1f),
        new Modifier(Research.BallistaSpeed, Stat.Speed, 0.2f),
        new Modifier(Research.BallistaAttackSpeed, Stat.AttackSpeed, 0.05f, AmountType.Percentage)
    };

    private static readonly Modifier[] PikeModifiers =
    {
        new Modifier(Research.PikeDamage, Stat.Damage, 100f),
        new Modifier(Research.PikeRange, Stat.Range, 0.25f),
        new Modifier(Research.PikeArmor, Stat.Armor, 100f),
        new Modifier(Research.PikeHealth, Stat.Health, 500f),
        new Modifier(Research.PikeCritChance, Stat.CritChance, 0.05f),
        new Modifier(Research.PikeSpeed, Stat.Speed, 0.2f),
        new Modifier(Research.PikeKnockback, Stat.Knockback, 0.1f),
        new Modifier(Research.PikePiercing, Stat.Piercing, 1f)
    };

    /// <summary>
    /// The trapper's build speed is applied as attack cooldown, and its trap count is applied as
    /// projectile count.
    /// </summary>
    private static readonly Modifier[] TrapperModifiers =
    {
        new Modifier(Research.TrapperHealth, Stat.Health, 500f),
        new Modifier(Research.TrapperBuildSpeed, Stat.AttackSpeed, 0.05f, AmountType.Percentage),
        new Modifier(Research.TrapperNumberOfTraps, Stat.Projectiles, 2f),
        new Modifier(Research.TrapperSpeed, Stat.Speed, 0.2f)
    };

    private static readonly Modifier[] ArcherModifiers =
    {
        new Modifier(Research.ArcherDamage, Stat.Damage, 100f),
        new Modifier(Research.ArcherSpeed, Stat.Speed, 0.2f),
        new Modifier(Research.ArcherDoubleShot, Stat.Projectiles, 1f),
        new Modifier(Research.ArcherAttackSpeed, Stat.AttackSpeed, 0.05f, AmountType.Percentage),
        new Modifier(Research.ArcherHealth, Stat.Health, 300f)
    };

    private static readonly Modifier[] MageModifiers =
    {
        new Modifier(Research.MageDamage, Stat.Damage, 400f),
        new Modifier(Research.MageSpeed, Stat.Speed, 0.1f),
        new Modifier(Research.MageHealth, Stat.Health, 500f),
        new Modifier(Research.MageAttackSpeed, Stat.AttackSpeed, 0.03f, AmountType.Percentage),
        new Modifier(Research.MagicDamage, Stat.Damage, 0.1f, AmountType.Percentage)
    };

    /// <summary>
    /// Static initializers run in textual order, so this Concat needs MageModifiers declared above
    /// it. Moving it earlier would pass a null array to Concat and fail during type initialization.
    /// </summary>
    private static readonly Modifier[] PyromancerModifiers = MageModifiers.Concat(new[]
    {
        new Modifier(Research.PyroAttackSpeed, Stat.AttackSpeed, 0.05f, AmountType.Percentage),
        new Modifier(Research.PyroRange, Stat.Range, 1f)
    }).ToArray();

    private static readonly Modifier[] HealerModifiers = MageModifiers.Concat(new[]
    {
        new Modifier(Research.HealerStrength, Stat.Damage, 100f),
        new Modifier(Research.HealerTargets, Stat.Targets, 1f)
    }).ToArray();

    private static readonly Modifier[] ElectroMageModifiers = MageModifiers.Concat(new[]
    {
        new Modifier(Research.ElectroTargets, Stat.Targets, 1f),
        new Modifier(Research.ElectroMageDoubleAttack, Stat.Projectiles, 1f),
        new Modifier(Research.ElectroDamage, Stat.Damage, 0.2f, AmountType.Percentage)
    }).ToArray();

    /// <summary>
    /// The extra necromancer unit is counted through the Targets stat.
    /// </summary>
    private static readonly Modifier[] NecromancerModifiers = MageModifiers.Concat(new[]
    {
        new Modifier(Research.NecroAdditionalUnit, Stat.Targets, 1f)
    }).ToArray();

    private static readonly Modifier[] NecrospawnModifiers =
    {
        new Modifier(Research.NecroUnitDamage, Stat.Damage, 100f),
        new Modifier(Research.NecroUnitSpeed, Stat.Speed, 0.2f),
        new Modifier(Research.NecroUnitRespawnChance, Stat.RespawnChance, 0.2f)
    };

    /// <summary>
    /// Crossbow and Ranger keep every archer upgrade and add their own, so an archer research
    /// raises all three types.
    /// </summary>
    private static readonly Modifier[] CrossbowModifiers = ArcherModifiers.Concat(new[]
    {
        new Modifier(Research.CrossbowDamage, Stat.Damage, 400f),
        new Modifier(Research.CrossbowHealth, Stat.Health, 400f),
        new Modifier(Research.CrossbowArmor, Stat.Armor, 100f),
        new Modifier(Research.CrossbowAttackSpeed, Stat.AttackSpeed, 0.03f, AmountType.Percentage),
        new Modifier(Research.CrossbowKnockback, Stat.Knockback, 0.1f)
    }).ToArray();

    private static readonly Modifier[] RangerModifiers = ArcherModifiers.Concat(new[]
    {
        new Modifier(Research.RangerDamage, Stat.Damage, 200f),
        new Modifier(Research.RangerRange, Stat.Range, 1f)
    }).ToArray();

    /// <summary>
    /// An independent copy of the archer table with nothing added.
    /// </summary>
    private static readonly Modifier[] FireArcherModifiers = ArcherModifiers.Concat(new Modifier[0]).ToArray();

    private static readonly Modifier[] ScoutModifiers =
    {
        new Modifier(Research.ScoutDamage, Stat.Damage, 60f),
        new Modifier(Research.ScoutHealth, Stat.Health, 100f),
        new Modifier(Research.ScoutAttackSpeed, Stat.AttackSpeed, 0.05f, AmountType.Percentage)
    };

    private static readonly Modifier[] BannerModifiers =
    {
        new Modifier(Research.BannerRange, Stat.Range, 0.5f, AmountType.Percentage)
    };

    /// <summary>
    /// Types missing from this map get no type-specific modifiers, though they can still get shared
    /// ones. Several types may share one array instance.
    /// </summary>
    private static readonly Dictionary<DefenderType, Modifier[]> ModifiersByType = new()
    {
        [DefenderType.Archer] = ArcherModifiers,
        [DefenderType.Crossbow] = CrossbowModifiers,
        [DefenderType.Ranger] = RangerModifiers,
        [DefenderType.Knight] = KnightModifiers,
        [DefenderType.GoldenKnight] = KnightModifiers,
        [DefenderType.ShadowKnight] = KnightModifiers,
        [DefenderType.Paladin] = KnightModifiers,
        [DefenderType.Pikeman] = PikeModifiers,
        [DefenderType.Trapper] = TrapperModifiers,
        [DefenderType.Tank] = TankModifiers,
        [DefenderType.Ballista] = BallistaModifiers,
        [DefenderType.Mage] = MageModifiers,
        [DefenderType.Pyromancer] = PyromancerModifiers,
        [DefenderType.Healer] = HealerModifiers,
        [DefenderType.ElectroMage] = ElectroMageModifiers,
        [DefenderType.Necromancer] = NecromancerModifiers,
        [DefenderType.Necrospawn] = NecrospawnModifiers,
        [DefenderType.Scout] = ScoutModifiers,
        [DefenderType.FireArcher] = FireArcherModifiers,
        [DefenderType.Banner] = BannerModifiers
    };

    /// <summary>
    /// Built after every table above, again because of declaration order, so the lookup sees the
    /// complete modifier lists.
    /// </summary>
    private static readonly Dictionary<Research, DefenderType[]> AffectedTypesByResearch = BuildAffectedTypesByResearch();

    /// <summary>
    /// Returns the cached sorted array, or an empty array when no table or extra mapping mentions
    /// the research.
    /// </summary>
    public static IReadOnlyList<DefenderType> GetAffectedDefenderTypes(Research research)
    {
        return AffectedTypesByResearch.TryGetValue(research, out DefenderType[] defenderTypes)
            ? defenderTypes
            : Array.Empty<DefenderType>();
    }

    /// <summary>
    /// Reports the per-level change of the first modifier that matches the research, searching type
    /// tables first and then the melee and ranged tables. A research found through a Concat copy
    /// carries the same entry as its base table, so which copy matches does not change the result.
    /// </summary>
    public static bool TryGetStatChange(Research research, out DefenderStat stat, out float amount, out bool percentage)
    {
        foreach (Modifier[] modifiers in ModifiersByType.Values)
        {
            if (TryGetStatChange(modifiers, research, out stat, out amount, out percentage))
            {
                return true;
            }
        }

        if (TryGetStatChange(MeleeModifiers, research, out stat, out amount, out percentage) ||
            TryGetStatChange(RangedModifiers, research, out stat, out amount, out percentage))
        {
            return true;
        }

        // Fallback values for a research with no modifier.
        stat = DefenderStat.Damage;
        amount = 0f;
        percentage = false;
        return false;
    }

    /// <summary>
    /// Does nothing when either argument is null. Otherwise it wraps the live defender and reads
    /// levels through ResearchData.GetLevel.
    /// </summary>
    public static void Apply(Defender defender, ResearchData research)
    {
        if (defender==null || research==null) return;
        Apply(new LiveDefenderStatTarget(defender), research.GetLevel);
    }

    /// <summary>
    /// Works on any IDefenderStatTarget with any level lookup. Every modifier is applied even at
    /// level 0, because a zero increase multiplies by 1 or adds 0.
    /// </summary>
    internal static void Apply(IDefenderStatTarget target, Func<Research, int> getResearchLevel)
    {
        if (target == null || getResearchLevel == null) return;

        // Type modifiers run before shared ones, so shared percentages compound on flat bonuses.
        // Example: knight damage 100 plus KnightDamage level 1 gives 200, and MeeleDamage level 1
        // then gives RoundToInt(200 * 1.1) = 220.
        if (ModifiersByType.TryGetValue(target.DefenderType, out Modifier[] typeModifiers))
        {
            ApplyModifiers(target, getResearchLevel, typeModifiers);
        }
        // The Ranger poison research switches the damage type instead of changing a number, so no
        // modifier table carries it.
        if(target.DefenderType==DefenderType.Ranger && getResearchLevel(Research.RangerPoison)>0)
        {
            target.MainDamageType = DamageType.Poison;
        }

        Modifier[] sharedModifiers = GetSharedModifiers(target.DefenderType);
        if (sharedModifiers!=null)
        {
            ApplyModifiers(target, getResearchLevel, sharedModifiers);
        }

        // Runs last, so the variant scaling applies to stats that already include every research
        // bonus.
        ApplyKnightVariantScaling(target);
    }

    /// <summary>
    /// Paladin trades damage for health: 300 damage and 1000 health become 150 and 2000.
    /// ShadowKnight does the reverse. Damage is floored at 0 and health at 1.
    /// </summary>
    private static void ApplyKnightVariantScaling(IDefenderStatTarget target)
    {
        switch (target.DefenderType)
        {
            case DefenderType.Paladin:
                target.Damage = Mathf.Max(0, Mathf.RoundToInt(target.Damage * 0.5f));
                target.MaxHealth = Mathf.Max(1, target.MaxHealth * 2);
                break;

            case DefenderType.ShadowKnight:
                target.Damage = Mathf.Max(0, target.Damage * 2);
                target.MaxHealth = Mathf.Max(1, Mathf.RoundToInt(target.MaxHealth * 0.5f));
                break;
        }
    }

    private static void ApplyModifiers(IDefenderStatTarget target, Func<Research, int> getResearchLevel, Modifier[] modifiers)
    {
        foreach (Modifier modifier in modifiers)
        {
            // The level is looked up again for each modifier, so a research that appears in both
            // the type and shared tables is counted twice.
            int researchLevel = getResearchLevel(modifier.research);
            ApplyModifier(target, modifier, researchLevel);
        }
    }

    private static void ApplyModifier(IDefenderStatTarget target, Modifier modifier, int level)
    {
        // The total bonus is linear in level. Example: TankDamage at level 3 gives 500 * 3 = 1500.
        float increase = modifier.amountPerLevel * level;

        switch (modifier.stat)
        {
            case Stat.Damage:
                target.Damage = ApplyIncrease(target.Damage, increase, modifier.amountType);
                break;
            case Stat.Speed:
                target.Speed = ApplyIncrease(target.Speed, increase, modifier.amountType);
                break;
            case Stat.Health:
                target.MaxHealth = ApplyIncrease(target.MaxHealth, increase, modifier.amountType);
                break;
            case Stat.Armor:
                target.Armor = ApplyIncrease(target.Armor, increase, modifier.amountType);
                break;
            // Attack speed is raised by shortening the cooldown. KnightAttackSpeed at level 4
            // gives increase 0.2, so a cooldown of 1.0 becomes 0.8.
            case Stat.AttackSpeed:
                target.AttackCooldown = modifier.amountType == AmountType.Percentage
                    ? target.AttackCooldown * (1f - increase)
                    : target.AttackCooldown - increase;
                break;
            case Stat.Projectiles:
                target.ProjectileCount = ApplyIncrease(target.ProjectileCount, increase, modifier.amountType);
                break;
            // Clamped to 0..1 because crit chance is a probability.
            case Stat.CritChance:
                target.CritChance = Mathf.Clamp01(ApplyIncrease(target.CritChance, increase, modifier.amountType));
                break;
            case Stat.Range:
                // The range change is passed to the target as raw increase plus a percentage flag,
                // and the target decides how to apply it.
                target.ApplyAttackRangeModifier(increase, modifier.amountType == AmountType.Percentage);
                break;
            // Lowers respawn time, with the factor floored at zero. TankRespawnSpeed at level 3
            // gives increase 1.5 and a factor of max(0, -0.5) = 0.
            case Stat.RespawnSpeed:
                target.RespawnSpeed = modifier.amountType == AmountType.Percentage
                    ? target.RespawnSpeed * Mathf.Max(0f, 1f - increase)
                    : Mathf.Max(0f, target.RespawnSpeed - increase);
                break;
            case Stat.RespawnChance:
                target.RespawnChance = Mathf.Clamp01(ApplyIncrease(target.RespawnChance, increase, modifier.amountType));
                break;
            case Stat.Knockback:
                target.Knockback = Mathf.Max(0f, ApplyIncrease(target.Knockback, increase, modifier.amountType));
                break;
            // Piercing is a switch: any positive level adds the Piercing secondary damage type,
            // whatever the amount per level.
            case Stat.Piercing:
                if(increase>0)
                {
                    target.HasSecondaryDamageType = true;
                    target.SecondaryDamageType = DamageType.Piercing;
                }
                break;
            // Floored at 1 so that at least one target is always kept.
            case Stat.Targets:
                target.Targets = Mathf.Max(1, ApplyIncrease(target.Targets, increase, modifier.amountType));
                break;
        }
    }

    /// <summary>
    /// Scans one table in order and takes the first entry whose research matches. Since
    /// TryGetDefenderStat succeeds for every stat, a research match alone decides the result.
    /// </summary>
    private static bool TryGetStatChange(Modifier[] modifiers, Research research, out DefenderStat stat, out float amount, out bool percentage)
    {
        for (int i = 0; i < modifiers.Length; i++)
        {
            Modifier modifier = modifiers[i];
            if (modifier.research != research || !TryGetDefenderStat(modifier.stat, out stat))
            {
                continue;
            }

            amount = modifier.amountPerLevel;
            // Negated because these stats are applied as reductions to cooldown or respawn time.
            // KnightAttackSpeed is therefore reported as -0.05 with percentage set.
            if (modifier.stat == Stat.AttackSpeed || modifier.stat == Stat.RespawnSpeed)
            {
                amount = -amount;
            }

            percentage = modifier.amountType == AmountType.Percentage;
            return true;
        }

        stat = DefenderStat.Damage;
        amount = 0f;
        percentage = false;
        return false;
    }

    private static bool TryGetDefenderStat(Stat modifierStat, out DefenderStat stat)
    {
        // Maps the private Stat to the public DefenderStat. Health becomes MaxHealth and
        // AttackSpeed becomes AttackCooldown. Any unlisted value falls back to Damage.
        stat = modifierStat switch
        {
            Stat.Damage => DefenderStat.Damage,
            Stat.Speed => DefenderStat.Speed,
            Stat.Health => DefenderStat.MaxHealth,
            Stat.Armor => DefenderStat.Armor,
            Stat.AttackSpeed => DefenderStat.AttackCooldown,
            Stat.Projectiles => DefenderStat.ProjectileCount,
            Stat.CritChance => DefenderStat.CritChance,
            Stat.Range => DefenderStat.AttackRange,
            Stat.RespawnSpeed => DefenderStat.RespawnSpeed,
            Stat.RespawnChance => DefenderStat.RespawnChance,
            Stat.Knockback => DefenderStat.Knockback,
            Stat.Piercing => DefenderStat.Piercing,
            Stat.Targets => DefenderStat.Targets,
            _ => DefenderStat.Damage
        };
        return true;
    }

    /// <summary>
    /// The integer version rounds after applying the change. For a percentage, 100 at 0.3 gives
    /// RoundToInt(130.0) = 130. For a flat amount only the increase is rounded, so 1.4 adds 1.
    /// </summary>
    private static int ApplyIncrease(int current, float amount, AmountType amountType)
    {
        if (amountType == AmountType.Percentage)
        {
            return Mathf.RoundToInt(current * (1f + amount));
        }

        return current + Mathf.RoundToInt(amount);
    }

    /// <summary>
    /// The float version keeps the exact value with no rounding.
    /// </summary>
    private static float ApplyIncrease(float current, float amount, AmountType amountType)
    {
        if (amountType == AmountType.Percentage)
        {
            return current * (1f + amount);
        }

        return current + amount;
    }

    /// <summary>
    /// Collects every research that any type or shared table touches, then adds researches with no
    /// stat modifier here so they still report the type they belong to.
    /// </summary>
    private static Dictionary<Research, DefenderType[]> BuildAffectedTypesByResearch()
    {
        Dictionary<Research, HashSet<DefenderType>> affectedTypes = new Dictionary<Research, HashSet<DefenderType>>();

        foreach (KeyValuePair<DefenderType, Modifier[]> pair in ModifiersByType)
        {
            AddAffectedModifiers(affectedTypes, pair.Key, pair.Value);
        }

        // Enumerates every enum value, not just the map keys, because shared modifiers reach types
        // that have no entry in ModifiersByType.
        foreach (DefenderType defenderType in Enum.GetValues(typeof(DefenderType)))
        {
            Modifier[] sharedModifiers = GetSharedModifiers(defenderType);
            if (sharedModifiers != null)
            {
                AddAffectedModifiers(affectedTypes, defenderType, sharedModifiers);
            }
        }

        // RangerPoison is applied in Apply through a special case. The other three have no
        // modifier in this class and are registered only so the lookup lists them.
        AddAffectedType(affectedTypes, Research.RangerPoison, DefenderType.Ranger);
        AddAffectedType(affectedTypes, Research.GoldenKnight, DefenderType.Knight);
        AddAffectedType(affectedTypes, Research.HealerShield, DefenderType.Healer);
        AddAffectedType(affectedTypes, Research.PyroGroundFire, DefenderType.Pyromancer);

        Dictionary<Research, DefenderType[]> result = new Dictionary<Research, DefenderType[]>();
        // HashSets remove duplicate types. Sorting by the enum's underlying value gives each array
        // a stable order no matter how the sets enumerate.
        foreach (KeyValuePair<Research, HashSet<DefenderType>> pair in affectedTypes)
        {
            DefenderType[] defenderTypes = pair.Value.ToArray();
            Array.Sort(defenderTypes);
            result[pair.Key] = defenderTypes;
        }

        return result;
    }

    private static void AddAffectedModifiers(Dictionary<Research, HashSet<DefenderType>> affectedTypes, DefenderType defenderType, Modifier[] modifiers)
    {
        for (int i = 0; i < modifiers.Length; i++)
        {
            AddAffectedType(affectedTypes, modifiers[i].research, defenderType);
        }
    }

    /// <summary>
    /// Creates the set for a research the first time it is seen.
    /// </summary>
    private static void AddAffectedType(Dictionary<Research, HashSet<DefenderType>> affectedTypes, Research research, DefenderType defenderType)
    {
        if (!affectedTypes.TryGetValue(research, out HashSet<DefenderType> defenderTypes))
        {
            defenderTypes = new HashSet<DefenderType>();
            affectedTypes[research] = defenderTypes;
        }

        defenderTypes.Add(defenderType);
    }

    private static bool IsRangedDefender(DefenderType defenderType)
    {
        return defenderType == DefenderType.Archer
            || defenderType == DefenderType.Mage
            || defenderType == DefenderType.Ranger
            || defenderType == DefenderType.Crossbow
            || defenderType == DefenderType.FireArcher
            || defenderType == DefenderType.Pyromancer
            || defenderType == DefenderType.Healer
            || defenderType == DefenderType.ElectroMage;
    }

    private static Modifier[] GetSharedModifiers(DefenderType defenderType)
    {
        // Trapper and Necromancer receive no shared melee or ranged upgrades, only their own
        // tables.
        if (defenderType == DefenderType.Trapper || defenderType == DefenderType.Necromancer)
        {
            return null;
        }

        return IsRangedDefender(defenderType) ? RangedModifiers : MeleeModifiers;
    }

    /// <summary>
    /// One table entry: which research it belongs to, which stat it changes, and the amount added
    /// per research level.
    /// </summary>
    private readonly struct Modifier
    {
        public readonly Research research;
        public readonly Stat stat;
        public readonly float amountPerLevel;
        public readonly AmountType amountType;

        /// <summary>
        /// The amount type defaults to Flat, so entries without a type add a fixed value per level.
        /// </summary>
        public Modifier(Research research, Stat stat, float amountPerLevel, AmountType amountType = AmountType.Flat)
        {
            this.research = research;
            this.stat = stat;
            this.amountPerLevel = amountPerLevel;
            this.amountType = amountType;
        }
    }

    /// <summary>
    /// Flat adds the scaled amount to the stat. Percentage multiplies the stat by one plus the
    /// scaled amount, or by one minus it for cooldown and respawn speed.
    /// </summary>
    private enum AmountType
    {
        Flat,
        Percentage
    }

    /// <summary>
    /// Internal stat categories used by the tables. Those with a direct counterpart are translated
    /// to DefenderStat for TryGetStatChange.
    /// </summary>
    private enum Stat
    {
        Damage,
        Speed,
        Health,
        Armor,
        AttackSpeed,
        Projectiles,
        CritChance,
        Range,
        RespawnSpeed,
        RespawnChance,
        Knockback,
        Piercing,
        Targets
    }
}
