/*
 * Scales unit stats by the biome of a level, using a fixed table of modifiers per biome; a biome
 * with no table entry leaves units untouched. Apply on a Unit sends defenders through a
 * LiveDefenderStatTarget wrapper and handles every other unit directly, filtering each modifier by
 * faction. Both paths share the same per-stat rules: percentage amounts multiply the stat by one
 * plus the amount, flat amounts add it, and each result is clamped to that stat's floor or range.
 * Modifiers act on the current stat values, so calling Apply twice on the same unit compounds
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class UnitBiomeApplicator
{
    private enum Stat
    {
        Damage,
        Speed,
        Health,
        Armor,
        AttackSpeed,
        CritChance,
        Range,
        RespawnSpeed,
        RespawnChance,
        Knockback,
        Targets
    }

    private enum AmountType
    {
        Flat,
        Percentage
    }

    private enum AffectedFaction
    {
        All,
        Defenders,
        Enemies
    }

    /// <summary>
    /// One immutable stat change: amount is a fraction for Percentage (-0.30 means minus 30%) and
    /// an absolute value for Flat. Flat and affecting all factions are the defaults.
    /// </summary>
    private readonly struct Modifier
    {
        public readonly Stat stat;
        public readonly float amount;
        public readonly AmountType amountType;
        public readonly AffectedFaction affectedFaction;

        public Modifier(Stat stat, float amount, AmountType amountType = AmountType.Flat, AffectedFaction affectedFaction = AffectedFaction.All)
        {
            this.stat = stat;
            this.amount = amount;
            this.amountType = amountType;
            this.affectedFaction = affectedFaction;
        }
    }

    /// <summary>
    /// Swamp slows defenders by 30%: a speed of 2.0 becomes 2.0 * (1 - 0.30) = 1.4, while enemies
    /// keep their speed.
    /// </summary>
    private static readonly Modifier[] SwampModifiers =
    {
        new Modifier(Stat.Speed, -0.30f, AmountType.Percentage, AffectedFaction.Defenders)
    };

    /// <summary>
    /// Both Apply overloads look up modifiers here, and a biome missing from this map is a no-op.
    /// </summary>
    private static readonly Dictionary<LevelBiome, Modifier[]> ModifiersByBiome = new Dictionary<LevelBiome, Modifier[]>
    {
        { LevelBiome.Swamp, SwampModifiers }
    };

    public static void Apply(Unit unit, LevelBiome biome)
    {
        if (unit == null || !ModifiersByBiome.TryGetValue(biome, out Modifier[] modifiers))
            return;

        // Defenders are rewritten through the stat-target interface instead of the Unit fields, so
        // the faction filter below runs only for non-defenders.
        if (unit is Defender defender)
        {
            Apply(new LiveDefenderStatTarget(defender), biome);
            return;
        }

        foreach (Modifier modifier in modifiers)
        {
            if (AffectsUnit(unit, modifier.affectedFaction))
                ApplyModifier(unit, modifier);
        }
    }

    public static void ApplyCurrentBiome(Unit unit)
    {
        Level level = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        if (level != null)
            Apply(unit, level.biome);
    }

    /// <summary>
    /// Applies each modifier not reserved for enemies, that is those for All or Defenders; a null
    /// target or an unmapped biome does nothing.
    /// </summary>
    internal static void Apply(IDefenderStatTarget target, LevelBiome biome)
    {
        if (target == null || !ModifiersByBiome.TryGetValue(biome, out Modifier[] modifiers))
            return;

        foreach (Modifier modifier in modifiers)
        {
            if (modifier.affectedFaction != AffectedFaction.Enemies)
                ApplyModifier(target, modifier);
        }
    }

    /// <summary>
    /// All matches any unit, while Defenders and Enemies match by runtime type, so a unit that is
    /// neither gets only the All modifiers.
    /// </summary>
    private static bool AffectsUnit(Unit unit, AffectedFaction affectedFaction)
    {
        return affectedFaction switch
        {
            AffectedFaction.Defenders => unit is Defender,
            AffectedFaction.Enemies => unit is Enemy,
            _ => true
        };
    }

    private static void ApplyModifier(Unit unit, Modifier modifier)
    {
        switch (modifier.stat)
        {
            case Stat.Damage:
                unit.damage = Mathf.Max(0, ApplyChange(unit.damage, modifier));
                break;
            case Stat.Speed:
                unit.speed = Mathf.Max(0f, ApplyChange(unit.speed, modifier));
                break;
            case Stat.Health:
                // Max hits never drops below one, even under a -100% or large flat penalty.
                unit.maxHits = Mathf.Max(1, ApplyChange(unit.maxHits, modifier));
                break;
            case Stat.Armor:
                unit.armor = Mathf.Max(0, ApplyChange(unit.armor, modifier));
                break;
            case Stat.AttackSpeed:
                // Attack speed works on the cooldown inversely: a +0.25 percentage turns a 1.0 s
                // cooldown into 0.75 s, and any amount of 1 or more brings it to zero. A flat
                // amount subtracts seconds, floored at zero.
                unit.attackCooldown = modifier.amountType == AmountType.Percentage
                    ? unit.attackCooldown * Mathf.Max(0f, 1f - modifier.amount)
                    : Mathf.Max(0f, unit.attackCooldown - modifier.amount);
                break;
            case Stat.CritChance:
                unit.critChance = Mathf.Clamp01(ApplyChange(unit.critChance, modifier));
                break;
            case Stat.Range:
                // Range is handed to the unit along with the raw amount and whether that amount is
                // a percentage.
                unit.ApplyAttackRangeModifier(modifier.amount, modifier.amountType == AmountType.Percentage);
                break;
            case Stat.RespawnSpeed:
                // Follows the same inverse rule as attack speed: a positive amount shortens the
                // respawn value, so a 0.5 percentage halves it.
                unit.respawnSpeed = modifier.amountType == AmountType.Percentage
                    ? unit.respawnSpeed * Mathf.Max(0f, 1f - modifier.amount)
                    : Mathf.Max(0f, unit.respawnSpeed - modifier.amount);
                break;
            case Stat.RespawnChance:
                unit.respawnChance = Mathf.Clamp01(ApplyChange(unit.respawnChance, modifier));
                break;
            case Stat.Knockback:
                unit.knockbackStrength = Mathf.Max(0f, ApplyChange(unit.knockbackStrength, modifier));
                break;
            case Stat.Targets:
                unit.targets = Mathf.Max(1, ApplyChange(unit.targets, modifier));
                break;
        }
    }

    /// <summary>
    /// Mirrors the Unit overload but writes through the defender stat-target properties; when
    /// adding a stat, keep the two switches in step.
    /// </summary>
    private static void ApplyModifier(IDefenderStatTarget target, Modifier modifier)
    {
        switch (modifier.stat)
        {
            case Stat.Damage:
                target.Damage = Mathf.Max(0, ApplyChange(target.Damage, modifier));
                break;
            case Stat.Speed:
                target.Speed = Mathf.Max(0f, ApplyChange(target.Speed, modifier));
                break;
            case Stat.Health:
                target.MaxHealth = Mathf.Max(1, ApplyChange(target.MaxHealth, modifier));
                break;
            case Stat.Armor:
                target.Armor = Mathf.Max(0, ApplyChange(target.Armor, modifier));
                break;
            case Stat.AttackSpeed:
                target.AttackCooldown = modifier.amountType == AmountType.Percentage
                    ? target.AttackCooldown * Mathf.Max(0f, 1f - modifier.amount)
                    : Mathf.Max(0f, target.AttackCooldown - modifier.amount);
                break;
            case Stat.CritChance:
                target.CritChance = Mathf.Clamp01(ApplyChange(target.CritChance, modifier));
                break;
            case Stat.Range:
                target.ApplyAttackRangeModifier(modifier.amount, modifier.amountType == AmountType.Percentage);
                break;
            case Stat.RespawnSpeed:
                target.RespawnSpeed = modifier.amountType == AmountType.Percentage
                    ? target.RespawnSpeed * Mathf.Max(0f, 1f - modifier.amount)
                    : Mathf.Max(0f, target.RespawnSpeed - modifier.amount);
                break;
            case Stat.RespawnChance:
                target.RespawnChance = Mathf.Clamp01(ApplyChange(target.RespawnChance, modifier));
                break;
            case Stat.Knockback:
                target.Knockback = Mathf.Max(0f, ApplyChange(target.Knockback, modifier));
                break;
            case Stat.Targets:
                target.Targets = Mathf.Max(1, ApplyChange(target.Targets, modifier));
                break;
        }
    }

    /// <summary>
    /// Integer stats round the result: 10 with -0.30 becomes RoundToInt(7.0) = 7, and a flat 1.6
    /// adds 2. Mathf.RoundToInt sends exact halves to the even integer.
    /// </summary>
    private static int ApplyChange(int current, Modifier modifier)
    {
        return modifier.amountType == AmountType.Percentage
            ? Mathf.RoundToInt(current * (1f + modifier.amount))
            : current + Mathf.RoundToInt(modifier.amount);
    }

    /// <summary>
    /// Float version with no rounding; the callers do the clamping.
    /// </summary>
    private static float ApplyChange(float current, Modifier modifier)
    {
        return modifier.amountType == AmountType.Percentage
            ? current * (1f + modifier.amount)
            : current + modifier.amount;
    }
}
