/// <summary>
/// Turns research levels into multipliers for the three spell types and describes each research's
/// stat change. Each Modifier ties a research to a stat and a per-level amount. Apply picks
/// modifiers by the spell's runtime type and leaves other spell types untouched. TryGetStatChange
/// returns the first entry in Modifiers that matches the research.
/// </summary>
public static class SpellResearchApplicator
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
        /// <summary>
        /// Affects only the flag that TryGetStatChange reports; Apply treats every amount as a
        /// fraction added to 1.
        /// </summary>
        public readonly AmountType amountType;

        public Modifier(Research research, DefenderStat stat, float amountPerLevel, AmountType amountType = AmountType.Flat)
        {
            this.research = research;
            this.stat = stat;
            this.amountPerLevel = amountPerLevel;
            this.amountType = amountType;
        }
    }

    /// <summary>
    /// 0.5 per level, so level 2 gives a damage multiplier of 1 + 2 × 0.5 = 2.
    /// </summary>
    private static readonly Modifier PoisonDamage = new(Research.PoisonSpellDamage, DefenderStat.Damage, 0.5f, AmountType.Percentage);
    // Shown as a speed loss; applied as extra slow on top of the spell's base slow.
    private static readonly Modifier PoisonSpeedReduction = new(Research.PosionSpellSpeedReduction, DefenderStat.Speed, -0.1f, AmountType.Percentage);
    /// <summary>
    /// Range researches report AttackRange and arrow duration reports Duration for display.
    /// </summary>
    private static readonly Modifier PoisonRange = new(Research.PoisonSpellRange, DefenderStat.AttackRange, 0.25f, AmountType.Percentage);
    private static readonly Modifier FireDamage = new(Research.FireSpellStrength, DefenderStat.Damage, 0.5f, AmountType.Percentage);
    private static readonly Modifier FireRange = new(Research.FireSpellRange, DefenderStat.AttackRange, 0.25f, AmountType.Percentage);
    private static readonly Modifier ArrowDamage = new(Research.ArrowSpellDamage, DefenderStat.Damage, 0.5f, AmountType.Percentage);
    private static readonly Modifier ArrowDuration = new(Research.ArrowSpellDuration, DefenderStat.Duration, 0.5f, AmountType.Percentage);

    /// <summary>
    /// Only researches listed here are found by TryGetStatChange.
    /// </summary>
    private static readonly Modifier[] Modifiers =
    {
        PoisonDamage,
        PoisonSpeedReduction,
        PoisonRange,
        FireDamage,
        FireRange,
        ArrowDamage,
        ArrowDuration
    };

    public static void Apply(CursorPlacedSpell spell, ResearchData research)
    {
        switch (spell)
        {
            case FireSpell fireSpell:
                fireSpell.ApplyResearch(Multiplier(research, FireDamage), Multiplier(research, FireRange));
                break;
            case PoisonSpell poisonSpell:
                poisonSpell.ApplyResearch(
                    Multiplier(research, PoisonDamage),
                    Multiplier(research, PoisonRange),
                    -Change(research, PoisonSpeedReduction));
                break;
            case ArrowRainSpell arrowRainSpell:
                arrowRainSpell.ApplyResearch(
                    Multiplier(research, ArrowDamage),
                    Multiplier(research, ArrowDuration),
                    research.GetBool(Research.ArrowSpellFire));
                break;
        }
    }

    /// <summary>
    /// Reports the per-level amount, not the total for a current level. Unmatched research returns
    /// false with Damage, 0 and flat.
    /// </summary>
    public static bool TryGetStatChange(Research research, out DefenderStat stat, out float amount, out bool percentage)
    {
        foreach (Modifier modifier in Modifiers)
        {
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

    private static float Multiplier(ResearchData research, Modifier modifier)
    {
        return 1f + Change(research, modifier);
    }

    private static float Change(ResearchData research, Modifier modifier)
    {
        // Linear in level: level 0 gives no change, which is a multiplier of 1.
        return research.GetLevel(modifier.research) * modifier.amountPerLevel;
    }
}
