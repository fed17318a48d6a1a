/*
 * Turns research levels into aura effects. Each Modifier ties a Research to a stat and an amount
 * per level, Change multiplies the level by that amount, and Multiplier adds one. The Resolve and
 * Get methods combine these with fixed base bonuses for strength, banner and heal auras, and a
 * null ResearchData counts as level zero. TryGetStatChange looks a research up in the Modifiers
 * table to report which stat it changes and by how much per level.
 */
using UnityEngine;

public static class AuraResearchApplicator
{
    private const float StrengthAuraBaseDamageMultiplier = 1.4f;
    private const float StrengthAuraBaseAttackSpeedMultiplier = 3f;
    private const float BannerBaseDamageIncrease = 0.2f;
    private const float BannerBaseSpeedIncrease = 0.1f;

    /// <summary>
    /// Amounts are fractions per level; for example, AuraRange adds 50% range per level.
    /// </summary>
    private static readonly Modifier AuraRange = new(Research.AuraRange, DefenderStat.AttackRange, 0.5f, AmountType.Percentage);
    private static readonly Modifier AuraDamage = new(Research.AuraAttackDamage, DefenderStat.Damage, 1f, AmountType.Percentage);
    private static readonly Modifier AuraAttackSpeed = new(Research.AuraAttackSpeed, DefenderStat.AttackCooldown, 0.2f, AmountType.Percentage);
    private static readonly Modifier AuraSpeed = new(Research.AuraSpeed, DefenderStat.Speed, 0.1f, AmountType.Percentage);
    private static readonly Modifier HealAuraArmor = new(Research.HealAuraArmor, DefenderStat.Armor, 0.1f, AmountType.Percentage);
    private static readonly Modifier HealAuraSecondChance = new(Research.HealAuraSecondChance, DefenderStat.RespawnChance, 0.5f, AmountType.Percentage);
    private static readonly Modifier HealAuraStrength = new(Research.HealAuraStrength, DefenderStat.Damage, 1f, AmountType.Percentage);
    private static readonly Modifier BannerDamage = new(Research.BannerStrength, DefenderStat.Damage, 0.2f, AmountType.Percentage);
    private static readonly Modifier BannerSpeed = new(Research.BannerStrength, DefenderStat.Speed, 0.1f, AmountType.Percentage);

    /// <summary>
    /// BannerSpeed is not in this table, so a BannerStrength lookup reports only the damage change.
    /// </summary>
    private static readonly Modifier[] Modifiers =
    {
        AuraRange,
        AuraDamage,
        AuraAttackSpeed,
        AuraSpeed,
        HealAuraArmor,
        HealAuraSecondChance,
        HealAuraStrength,
        BannerDamage
    };

    public static bool TryGetStatChange(Research research, out DefenderStat stat, out float amount, out bool percentage)
    {
        // The first matching entry wins.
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

    public static float ResolveAuraRange(float baseRange, ResearchData research)
    {
        return Mathf.Max(0f, baseRange * Multiplier(research, AuraRange));
    }

    public static float ResolveAttackCooldown(float baseCooldown, bool hasStrengthAura, ResearchData research)
    {
        if (!hasStrengthAura)
            return baseCooldown;

        // Level 0 divides the cooldown by 3; at level 2 the divisor is 3.4, so a 1.0 s cooldown
        // becomes about 0.294 s. The 0.01 floor prevents dividing by zero.
        float speedMultiplier = StrengthAuraBaseAttackSpeedMultiplier + Change(research, AuraAttackSpeed);
        return baseCooldown / Mathf.Max(0.01f, speedMultiplier);
    }

    public static int ResolveAttackDamage(int baseDamage, bool hasStrengthAura, bool hasBannerAura, bool applyPlayerResearch, ResearchData research)
    {
        float damageMultiplier = 1f;

        // Example: base 100 with a strength aura and AuraDamage level 1 gives 1.4 × 2 = 2.8;
        // adding a banner at level 0 multiplies by 1.2, giving 336.
        if (hasStrengthAura)
        {
            damageMultiplier *= StrengthAuraBaseDamageMultiplier;
            if (applyPlayerResearch)
                damageMultiplier *= Multiplier(research, AuraDamage);
        }

        if (hasBannerAura)
            damageMultiplier *= 1f + BannerBaseDamageIncrease + Change(research, BannerDamage, applyPlayerResearch);

        return Mathf.Max(0, Mathf.RoundToInt(baseDamage * damageMultiplier));
    }

    public static float GetMovementSpeedMultiplier(bool hasStrengthAura, bool hasBannerAura, bool applyPlayerResearch, ResearchData research)
    {
        float speedMultiplier = 1f;

        // A strength aura adds no base speed, only the speed from research.
        if (hasStrengthAura && applyPlayerResearch)
            speedMultiplier *= Multiplier(research, AuraSpeed);

        if (hasBannerAura)
            speedMultiplier *= 1f + BannerBaseSpeedIncrease + Change(research, BannerSpeed, applyPlayerResearch);

        return speedMultiplier;
    }

    public static int ResolveIncomingDamage(int damage, bool hasHealAura, bool applyPlayerResearch, ResearchData research)
    {
        if (!hasHealAura || !applyPlayerResearch)
            return damage;

        // Level 3 gives a multiplier of 0.7, so 100 damage becomes 70; from level 10 upward the
        // multiplier is 0.
        float damageMultiplier = Mathf.Max(0f, 1f - Change(research, HealAuraArmor));
        return Mathf.Max(0, Mathf.RoundToInt(damage * damageMultiplier));
    }

    public static int ResolveHealing(int baseHealing, ResearchData research)
    {
        // For example 500 healing at level 1 becomes 1000.
        return Mathf.Max(0, Mathf.RoundToInt(baseHealing * Multiplier(research, HealAuraStrength)));
    }

    public static float ResolveRespawnChance(float currentChance, bool hasHealAura, ResearchData research)
    {
        if (!hasHealAura)
            return Mathf.Clamp01(currentChance);

        // Keeps the higher of the current chance and the research chance; level 1 gives 0.5, and
        // level 2 or higher clamps to 1.
        return Mathf.Clamp01(Mathf.Max(currentChance, Change(research, HealAuraSecondChance)));
    }

    private static float Multiplier(ResearchData research, Modifier modifier)
    {
        return 1f + Change(research, modifier);
    }

    private static float Change(ResearchData research, Modifier modifier, bool applyResearch = true)
    {
        // With research turned off, the modifier adds nothing.
        if (!applyResearch)
            return 0f;

        return Level(research, modifier.research) * modifier.amountPerLevel;
    }

    private static int Level(ResearchData research, Research type)
    {
        return research != null ? research.GetLevel(type) : 0;
    }

    private readonly struct Modifier
    {
        public readonly Research research;
        public readonly DefenderStat stat;
        public readonly float amountPerLevel;
        public readonly AmountType amountType;

        public Modifier(Research research, DefenderStat stat, float amountPerLevel, AmountType amountType = AmountType.Flat)
        {
            this.research = research;
            this.stat = stat;
            this.amountPerLevel = amountPerLevel;
            this.amountType = amountType;
        }
    }

    private enum AmountType
    {
        Flat,
        Percentage
    }
}
