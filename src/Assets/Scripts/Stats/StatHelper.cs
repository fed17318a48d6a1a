/*
 * Maps defender stats to a display colour and a localized name. Damage, Dps and CritChance share
 * red; MaxHealth, Armor and DamageReflection share green; Speed, AttackCooldown and RespawnSpeed
 * share blue; FireChance is orange, and every other stat is gold.
 */
using UnityEngine;

public static class StatHelper
{
    public const string StatNamePrefix = "stat.";

    public static Color GetColor(DefenderStat stat)
    {
        switch (stat)
        {
            case DefenderStat.Damage:
            case DefenderStat.Dps:
            case DefenderStat.CritChance:
                return new Color(0.94f, 0.33f, 0.27f);
            case DefenderStat.MaxHealth:
            case DefenderStat.Armor:
            case DefenderStat.DamageReflection:
                return new Color(0.36f, 0.78f, 0.36f);
            case DefenderStat.Speed:
            case DefenderStat.AttackCooldown:
            case DefenderStat.RespawnSpeed:
                return new Color(0.35f, 0.7f, 0.96f);
            case DefenderStat.FireChance:
                return new Color(1f, 0.55f, 0.15f);
            default:
                return new Color(0.98f, 0.84f, 0.38f);
        }
    }

    public static string GetDisplayName(DefenderStat stat)
    {
        // The key is the prefix plus the lowercased enum name, e.g. Armor gives "stat.armor".
        return LocalizationHelper.GetLocalizedString(StatNamePrefix + stat.ToString().ToLowerInvariant());
    }
}
