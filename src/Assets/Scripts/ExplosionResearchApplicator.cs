/*
 * Turns research levels into explosion numbers for mage fireballs and popcorn bursts. Each
 * Modifier row links one Research entry to a stat and a per-level amount. TryGetStatChange exposes
 * that table. The Resolve and Get methods compute live values by passing a ResearchData through
 * Change (level times per-level amount) or Multiplier (one plus that change). A null ResearchData
 * or a false apply flag gives zero change, so callers get the base value back. Results are floored
 * at zero or clamped to 0..1 as each method requires.
 */
using UnityEngine;

public static class ExplosionResearchApplicator
{
    private enum AmountType
    {
        Flat,
        Percentage
    }

    /// <summary>
    /// One table row holds the research that drives the bonus and the stat it is reported against.
    /// It also holds the amount added per research level and whether that amount is a fraction
    /// rather than a flat value.
    /// </summary>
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
    /// Each level adds 0.25 to the cascade chance, so level 4 reaches 1.0 and any higher level is
    /// clamped away by GetFireballCascadeChance.
    /// </summary>
    private static readonly Modifier FireballCascadeChance = new(
        Research.MageExplosionCascade,
        DefenderStat.Chance,
        0.25f,
        AmountType.Percentage);

    private static readonly Modifier FireballRange = new(
        Research.MageExplosionSize,
        DefenderStat.AttackRange,
        0.15f,
        AmountType.Percentage);

    private static readonly Modifier PopcornChance = new(
        Research.PopcornChance,
        DefenderStat.Chance,
        0.1f,
        AmountType.Percentage);

    private static readonly Modifier PopcornRange = new(
        Research.PopcornRadius,
        DefenderStat.AttackRange,
        0.25f,
        AmountType.Percentage);

    private static readonly Modifier PopcornDamage = new(
        Research.PopcornDamage,
        DefenderStat.Damage,
        0.5f,
        AmountType.Percentage);

    /// <summary>
    /// Scanned in order by TryGetStatChange, so if two rows named the same research only the first
    /// would be reported.
    /// </summary>
    private static readonly Modifier[] Modifiers =
    {
        FireballCascadeChance,
        FireballRange,
        PopcornChance,
        PopcornRange,
        PopcornDamage
    };

    /// <summary>
    /// Returns the stat and per-level amount linked to a research. On no match it returns false,
    /// with Damage, 0 and false set only because out parameters must be assigned.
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
    /// Only the two mage explosion researches map to a defender type. Every other research returns
    /// false, with Knight assigned only to satisfy the out parameter.
    /// </summary>
    public static bool TryGetAffectedDefenderType(
        Research research,
        out DefenderType defenderType)
    {
        switch (research)
        {
            case Research.MageExplosionCascade:
            case Research.MageExplosionSize:
                defenderType = DefenderType.Mage;
                return true;

            default:
                defenderType = DefenderType.Knight;
                return false;
        }
    }

    /// <summary>
    /// With a base range of 2 and size level 2 the result is 2 * (1 + 0.3) = 2.6. When
    /// applyMageResearch is false the multiplier is 1, so the base range comes back unchanged,
    /// floored at zero.
    /// </summary>
    public static float ResolveFireballRange(
        float baseRange,
        ResearchData research,
        bool applyMageResearch)
    {
        return Mathf.Max(
            0f,
            baseRange
            * Multiplier(
                research,
                FireballRange,
                applyMageResearch));
    }

    /// <summary>
    /// The chance is purely research-driven: level times 0.25, clamped to 0..1, and 0 when
    /// applyMageResearch is false.
    /// </summary>
    public static float GetFireballCascadeChance(
        ResearchData research,
        bool applyMageResearch)
    {
        return Mathf.Clamp01(
            Change(
                research,
                FireballCascadeChance,
                applyMageResearch));
    }

    public static float GetPopcornChance(
        ResearchData research)
    {
        return Mathf.Clamp01(Change(research, PopcornChance));
    }

    public static float ResolvePopcornRange(
        float baseRange,
        ResearchData research)
    {
        return Mathf.Max(
            0f,
            baseRange * Multiplier(research, PopcornRange));
    }

    /// <summary>
    /// Damage is scaled by the caller's multiplier and by 1 + 0.5 per level, then rounded to the
    /// nearest int. For example 10 * 1 * (1 + 0.5 * 3) = 25.
    /// </summary>
    public static int ResolvePopcornDamage(
        int baseDamage,
        float baseDamageMultiplier,
        ResearchData research)
    {
        return Mathf.Max(
            0,
            Mathf.RoundToInt(
                baseDamage
                * baseDamageMultiplier
                * Multiplier(research, PopcornDamage)));
    }

    /// <summary>
    /// Turns a fractional change into a factor, so zero levels give 1 and leave the base untouched.
    /// </summary>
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

    /// <summary>
    /// Popcorn chance at level 3, for example, gives 3 * 0.1 = 0.3.
    /// </summary>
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
    /// Null research data counts as level 0, so every public method still works before research
    /// data exists.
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
