/*
 * Maps fire research levels to burning values: damage, duration, ignite chance, spread chance and
 * fire-arrow chance. A table of Modifier rows backs the TryGetStatChange lookup. The helpers
 * compute Change as level times per-level amount and Multiplier as one plus that. Duration is the
 * only flat modifier, added directly instead of scaled. A null ResearchData or a false apply flag
 * contributes nothing.
 */
using System;
using UnityEngine;

public static class FireResearchApplicator
{
    private enum AmountType
    {
        Flat,
        Percentage
    }

    private readonly struct Modifier
    {
        public readonly Research research;
        public readonly DefenderStat stat;
        public readonly float amountPerLevel;
        public readonly AmountType amountType;

        public Modifier(
            Research research,
            DefenderStat stat,
            float amountPerLevel,
            AmountType amountType = AmountType.Flat)
        {
            this.research = research;
            this.stat = stat;
            this.amountPerLevel = amountPerLevel;
            this.amountType = amountType;
        }
    }

    /// <summary>
    /// This flat modifier adds 2 per level rather than scaling, so a base of 3 at level 2 gives 3 +
    /// 4 = 7.
    /// </summary>
    private static readonly Modifier FireDuration = new(
        Research.FireDuration,
        DefenderStat.Duration,
        2f);

    private static readonly Modifier FireChance = new(
        Research.FireChance,
        DefenderStat.Chance,
        0.05f,
        AmountType.Percentage);

    private static readonly Modifier FireSpreadChance = new(
        Research.FireSpreadChance,
        DefenderStat.Chance,
        0.25f,
        AmountType.Percentage);

    /// <summary>
    /// Each level adds 100% of the base damage, so level 1 doubles it and level 2 triples it.
    /// </summary>
    private static readonly Modifier FireDamage = new(
        Research.FireDamage,
        DefenderStat.Damage,
        1f,
        AmountType.Percentage);

    private static readonly Modifier FireArrowChance = new(
        Research.FireArrowSkill,
        DefenderStat.Chance,
        0.15f,
        AmountType.Percentage);

    private static readonly Modifier[] Modifiers =
    {
        FireDuration,
        FireChance,
        FireSpreadChance,
        FireDamage,
        FireArrowChance
    };

    /// <summary>
    /// The first matching row wins. A miss returns false with placeholder outputs.
    /// </summary>
    public static bool TryGetStatChange(
        Research research,
        out DefenderStat stat,
        out float amount,
        out bool percentage)
    {
        for (int i = 0; i < Modifiers.Length; i++)
        {
            Modifier modifier = Modifiers[i];

            if (modifier.research != research)
                continue;

            stat = modifier.stat;
            amount = modifier.amountPerLevel;
            percentage = modifier.amountType == AmountType.Percentage;

            return true;
        }

        stat = DefenderStat.Damage;
        amount = 0f;
        percentage = false;

        return false;
    }

    /// <summary>
    /// The int cast truncates toward zero rather than rounding, so 5 * 1 * 1.5 = 7.5 becomes 7.
    /// Negative products are floored to 0.
    /// </summary>
    public static int ResolveDamage(
        int sourceDamage,
        float baseDamageMultiplier,
        ResearchData research,
        bool applyResearch)
    {
        return Math.Max(
            0,
            (int)(
                sourceDamage
                * baseDamageMultiplier
                * Multiplier(research, FireDamage, applyResearch)));
    }

    public static float ResolveDuration(
        float baseDuration,
        ResearchData research,
        bool applyResearch)
    {
        return Mathf.Max(
            0f,
            baseDuration
            + Change(research, FireDuration, applyResearch));
    }

    /// <summary>
    /// These chance helpers always apply research and clamp to 0..1. Fire chance, for example,
    /// reaches 1 only at level 20 (20 * 0.05).
    /// </summary>
    public static float GetSpreadChance(
        ResearchData research)
    {
        return Mathf.Clamp01(
            Change(research, FireSpreadChance));
    }

    public static float GetFireChanceBonus(
        ResearchData research)
    {
        return Mathf.Clamp01(
            Change(research, FireChance));
    }

    public static float GetFireArrowChance(
        ResearchData research)
    {
        return Mathf.Clamp01(
            Change(research, FireArrowChance));
    }

    private static float Multiplier(
        ResearchData research,
        Modifier modifier,
        bool applyResearch = true)
    {
        return 1f + Change(
            research,
            modifier,
            applyResearch);
    }

    private static float Change(
        ResearchData research,
        Modifier modifier,
        bool applyResearch = true)
    {
        if (!applyResearch)
            return 0f;

        return Level(research, modifier.research)
               * modifier.amountPerLevel;
    }

    /// <summary>
    /// Null research data counts as level 0.
    /// </summary>
    private static int Level(
        ResearchData research,
        Research type)
    {
        if (research == null)
            return 0;

        return research.GetLevel(type);
    }
}
