/*
 * Scales a defender's damage and max health by 1% per progression level. The level comes from
 * DefenderProgressData, where GoldenKnights share the Knight entry.
 */
using UnityEngine;

public static class DefenderProgressionApplicator
{
    private const float StatIncreasePerLevel = 0.01f;

    public static void Apply(Defender defender, DefenderProgressData progression)
    {
        if (defender == null || progression == null)
        {
            return;
        }

        DefenderType progressionType = GetProgressionType(defender.defenderType);
        DefenderProgressEntry progress = progression.Get(progressionType);
        // No entry means level 1, and a stored level below 0 counts as 0.
        int level = progress != null ? Mathf.Max(0, progress.level) : 1;

        Apply(new LiveDefenderStatTarget(defender), level);
    }

    internal static void Apply(IDefenderStatTarget target, int level)
    {
        if (target == null)
        {
            return;
        }

        level = Mathf.Max(0, level);
        // Level 10 gives ×1.1, so damage 20 becomes 22 and max health 150 becomes 165. Each call
        // multiplies whatever values the target currently reports.
        float statMultiplier = 1f + (level * StatIncreasePerLevel);
        target.Damage = Mathf.Max(0, Mathf.RoundToInt(target.Damage * statMultiplier));
        target.MaxHealth = Mathf.Max(1, Mathf.RoundToInt(target.MaxHealth * statMultiplier));
    }

    public static DefenderType GetProgressionType(DefenderType defenderType)
    {
        return defenderType == DefenderType.GoldenKnight
            ? DefenderType.Knight
            : defenderType;
    }
}
