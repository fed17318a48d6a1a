/*
 * Holds per-defender settings as a ScriptableObject asset and turns them into troop costs, XP
 * thresholds and display names. Troop cost grows by a multiplier that research can soften. The XP
 * curve gives the total XP needed to reach each level, and a level is found by walking that curve
 * upward from 1; the static defaults run the same math without an asset. Names come from the
 * localization tables, with the plural looked up under a sibling key, or are built from the
 * DefenderType when no entry exists.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using System;
using UnityEngine.Localization.Tables;

[CreateAssetMenu(fileName = "DefenderDefinition", menuName = "Game/Defender")]
public class DefenderDefinition : ScriptableObject
{
    /// <summary>
    /// These defaults feed both the inspector fields below and the static Default* methods used
    /// when no definition asset is at hand.
    /// </summary>
    public const int DefaultBaseXpToLevel2 = 1000;
    public const float DefaultXpGrowthMultiplier = 1.5f;
    public const float DefaultXpGrowthExponent = 1.5f;

    [Header("Troop Cost")]
    [SerializeField, Min(1)] private int startingTroopCost = 10;
    [SerializeField, Min(1f)] private float troopCostMultiplier = 1.2f;
    /// <summary>
    /// The level of this research shrinks the cost multiplier, but only while
    /// scaleCostMultiplierWithResearch is on.
    /// </summary>
    [SerializeField] private Research costMultiplierResearch = Research.KnightCost;
    [SerializeField, Min(0f)] private float costMultiplierReductionPerLevel = 0.1f;
    [SerializeField, Min(1f)] private float minimumTroopCostMultiplier = 1f;

    [Header("Level Curve")]
    [Tooltip("Base amount added to the total XP curve.")]
    [SerializeField, Min(1)] private int baseXpToLevel2 = DefaultBaseXpToLevel2;
    [Tooltip("Multiplier in the total XP curve.")]
    [SerializeField, Min(0f)] private float xpGrowthMultiplier = DefaultXpGrowthMultiplier;
    [Tooltip("Exponent in the total XP curve. Level 1 starts at zero XP.")]
    [SerializeField, Min(1f)] private float xpGrowthExponent = DefaultXpGrowthExponent;

    public DefenderType type;
    public Sprite icon;

    public LocalizedString localizedName = new();
    public Defender prefab;

    [SerializeField]
    private bool scaleCostMultiplierWithResearch = false;

    public int GetStartingTroopCost()
    {
        return Mathf.Max(1, startingTroopCost);
    }

    /// <summary>
    /// Returns the next troop cost from the current one, and the result is always at least one
    /// above the clamped current cost. With research on at level 2, the default multiplier becomes
    /// 1 + 0.2 × (1 − 0.2) = 1.16, so a cost of 10 becomes floor(11.6) = 11. With research off, a
    /// cost of 3 gives floor(3.6) = 3, which the last step raises to 4.
    /// </summary>
    public int ScaleTroopCost(int currentCost, ResearchData research)
    {
        currentCost = Mathf.Max(1, currentCost);
        float multiplier = Mathf.Max(1f, troopCostMultiplier);

        if (scaleCostMultiplierWithResearch && research != null)
        {
            int researchLevel = research.GetLevel(costMultiplierResearch);
            // Research shrinks only the part of the multiplier above 1, and
            // minimumTroopCostMultiplier puts a floor under the result however high the level
            // goes.
            multiplier = Mathf.Max(
                minimumTroopCostMultiplier,
                1f + ((multiplier - 1f) * (1f - (researchLevel * costMultiplierReductionPerLevel)))
            );
        }

        int scaledCost = Mathf.FloorToInt(currentCost * multiplier);
        return Mathf.Max(scaledCost, currentCost + 1);
    }

    public long GetTotalXpRequiredForLevel(int targetLevel)
    {
        return CalculateTotalXpRequiredForLevel(
            targetLevel,
            baseXpToLevel2,
            xpGrowthMultiplier,
            xpGrowthExponent);
    }

    public int GetLevelForTotalXp(long totalXp)
    {
        return CalculateLevelForTotalXp(totalXp, this);
    }

    public static int GetDefaultLevelForTotalXp(long totalXp)
    {
        return CalculateLevelForTotalXp(totalXp, null);
    }

    public static long GetDefaultTotalXpRequiredForLevel(int targetLevel)
    {
        return CalculateTotalXpRequiredForLevel(
            targetLevel,
            DefaultBaseXpToLevel2,
            DefaultXpGrowthMultiplier,
            DefaultXpGrowthExponent);
    }

    private static long CalculateTotalXpRequiredForLevel(
        int targetLevel,
        int baseXp,
        float growthMultiplier,
        float growthExponent)
    {
        if (targetLevel <= 1)
        {
            return 0;
        }

        double multiplier = Math.Max(0d, growthMultiplier);
        double exponent = Math.Max(1d, growthExponent);
        double safeBaseXp = Math.Max(1, baseXp);
        double levelOffset = targetLevel - 1d;
        // Total = m·(L−2)^e + base·(L−1). With defaults, level 2 needs 1000 and level 3 needs
        // 1.5·1 + 2000 = 2001.5, rounded up to 2002. Level 5 needs 1.5·3^1.5 + 4000 ≈ 4007.8, so
        // 4008.
        double total = multiplier * Math.Pow(levelOffset - 1d, exponent)
            + (safeBaseXp * levelOffset);
        total = Math.Max(0d, total);

        // long.MaxValue also serves as the unreachable marker that stops CalculateLevelForTotalXp.
        if (double.IsInfinity(total) || total >= long.MaxValue)
        {
            return long.MaxValue;
        }

        return Math.Max(1L, (long)Math.Ceiling(total));
    }

    /// <summary>
    /// Walks levels upward from 1, recomputing the threshold for the next level at each step, and
    /// stops at the first level the XP doesn't reach; a null definition uses the defaults. With
    /// defaults, 2001 XP passes level 2 (1000) but not level 3 (2002), so the result is 2. Negative
    /// XP counts as 0, which gives level 1.
    /// </summary>
    private static int CalculateLevelForTotalXp(long totalXp, DefenderDefinition definition)
    {
        int level = 1;
        totalXp = Math.Max(0L, totalXp);

        while (level < int.MaxValue)
        {
            long required = definition != null
                ? definition.GetTotalXpRequiredForLevel(level + 1)
                : GetDefaultTotalXpRequiredForLevel(level + 1);

            if (totalXp < required || required == long.MaxValue)
            {
                break;
            }

            level++;
        }

        return level;
    }

    // ---------------------------------------------------------
    // 🌐 LOCALIZED NAME
    // ---------------------------------------------------------

    public string GetLocalizedName()
    {
        if (localizedName != null && !localizedName.IsEmpty)
            return localizedName.GetLocalizedString();

        return GetFallbackName(type);
    }

    public string GetLocalizedPluralName()
    {
        if (localizedName != null && !localizedName.IsEmpty)
        {
            var table = LocalizationSettings.StringDatabase;

            var baseEntry = table.GetTableEntry(
                localizedName.TableReference,
                localizedName.TableEntryReference);

            if (baseEntry.Entry != null)
            {
                // The plural text lives in the same table under the singular entry's key plus
                // ".plural".
                string pluralKey = baseEntry.Entry.Key + ".plural";

                var pluralEntry = table.GetTableEntry(
                    localizedName.TableReference,
                    pluralKey);

                if (pluralEntry.Entry != null)
                {
                    string pluralValue = pluralEntry.Entry.GetLocalizedString();
                    if (!string.IsNullOrWhiteSpace(pluralValue))
                        return pluralValue;
                }
            }
        }

        // fallback pluralization
        return GetFallbackName(type) + "s";
    }

    public static string GetFallbackName(DefenderType type)
    {
        string raw = type.ToString();

        // 🔥 Insert space before each capital letter (except first char)
        for (int i = raw.Length - 1; i > 0; i--)
        {
            if (char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1]))
            {
                raw = raw.Insert(i, " ");
            }
        }

        return raw;
    }
}
