/*
 * Turns a skill key into a displayed title or description. It looks up the localized text in the
 * "StringTable" table, falls back to the key itself or a fixed English message, and then fills in
 * placeholders. When the key names a Research value, stat, unit, trap and spell placeholders are
 * filled in that order, from the research applicators, the army composer and fixed name tables.
 * ${key} tokens are resolved last, so names inserted earlier are scanned for them too. One
 * instance is kept as the static Instance, but the substitution helpers are static and do not use
 * it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Localization.Settings;

/// <summary>
/// Resolves authored English research descriptions into the current UI language.
/// </summary>
public class SkillDescriptionManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; later instances destroy their GameObject.
    /// </summary>
    public static SkillDescriptionManager Instance { get; private set; }

    private const string StatChangePlaceholder = "{StatChange}";
    private const string StatPlaceholder = "{Stat}";
    private const string UnitPlaceholder = "{Unit}";
    private const string UnitPluralPlaceholder = "{UnitPlural}";
    private const string TrapPlaceholder = "{trap}";
    private const string TrapPluralPlaceholder = "{trap.plural}";
    private const string SpellPlaceholder = "{spell}";
    /// <summary>
    /// Matches tokens such as ${trap.bombtrap} and captures the text between the braces as the
    /// table key; keys cannot contain braces.
    /// </summary>
    private static readonly Regex LocalizationPlaceholder = new(@"\$\{(?<key>[^{}]+)\}", RegexOptions.Compiled);
    
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        
        Instance = this;
    }
    
    /// <summary>
    /// The fallback title is the key itself, and it still goes through placeholder substitution.
    /// </summary>
    public string GetTitle(string key)
    {
        if (TryGetLocalizedText(LocalizationHelper.GetSkillTitleKey(key), out string title))
        {
            return InsertSkillValues(key, title);
        }

        return InsertSkillValues(key, GetFallbackTitle(key));
    }
        
    public string GetDescription(string key)
    {
        if (TryGetLocalizedText(LocalizationHelper.GetSkillDescriptionKey(key), out string description))
        {
            return InsertSkillValues(key, description);
        }

        return InsertSkillValues(key, GetFallbackDescription(key));
    }

    /// <summary>
    /// The key must match a Research name exactly, case included; other keys only get ${...}
    /// substitution.
    /// </summary>
    private static string InsertSkillValues(string key, string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        if (SkillNode.TryGetResearch(key, out Research research))
        {
            text = InsertStatValues(research, text);
            text = InsertDefenderTypeValues(research, text);
            text = InsertTrapValues(research, text);
            text = InsertSpellValues(research, text);
        }

        return InsertLocalizedValues(text);
    }

    /// <summary>
    /// The applicators are tried in a fixed order, and the first that recognizes the research
    /// supplies the stat, the delta and whether the delta is a fraction; if none does, the text is
    /// returned untouched.
    /// </summary>
    private static string InsertStatValues(Research research, string text)
    {
        bool found = DefenderResearchApplicator.TryGetStatChange(research, out DefenderStat stat, out float delta, out bool isPercent);
        if (!found) found = TowerResearchApplicator.TryGetStatChange(research, out stat, out delta, out isPercent);
        if (!found) found = TrapResearchApplicator.TryGetStatChange(research, out stat, out delta, out isPercent);
        if (!found) found = SpellResearchApplicator.TryGetStatChange(research, out stat, out delta, out isPercent);
        if (!found) found = FireResearchApplicator.TryGetStatChange(research, out stat, out delta, out isPercent);
        if (!found) found = ExplosionResearchApplicator.TryGetStatChange(research, out stat, out delta, out isPercent);
        if (!found) found = AuraResearchApplicator.TryGetStatChange(research, out stat, out delta, out isPercent);
        if (!found) return text;

        string statColor = ColorUtility.ToHtmlStringRGBA(StatHelper.GetColor(stat));
        string statName = $"<b><color=#{statColor}>{StatHelper.GetDisplayName(stat)}</color></b>";
        // Both the capitalized and the lower-case placeholder spellings are replaced with the same
        // bold, colored stat name.
        text = text.Replace(StatPlaceholder, statName).Replace("{stat}", statName);

        // A zero delta counts as an increase and shows "+".
        string sign = delta >= 0f ? "+" : "-";
        // Percent deltas are fractions: 0.15 becomes "15%", and -0.125 becomes "12.5%" after a "-"
        // sign, since "0.#" keeps at most one decimal.
        string amount = isPercent
            ? $"{Mathf.Abs(delta) * 100f:0.#}%"
            : DefenderStatDisplayHelper.FormatValue(stat, Mathf.Abs(delta));
        string statChange = $"<b><color=#{statColor}>{sign}{amount}</color></b>";
        text = text.Replace(StatChangePlaceholder, statChange).Replace("{statChange}", statChange);

        return text;
    }

    private static string InsertDefenderTypeValues(Research research, string text)
    {
        // Sources are tried in order: the unit this research unlocks, the first defender type it
        // affects, the explosion applicator, then the banner mapping.
        IReadOnlyList<DefenderType> affectedTypes = DefenderResearchApplicator.GetAffectedDefenderTypes(research);
        bool found = ArmyComposer.TryGetDefenderTypeForUnlockResearch(research, out DefenderType type);
        if (!found && affectedTypes.Count > 0)
        {
            type = affectedTypes[0];
            found = true;
        }
        if (!found) found = ExplosionResearchApplicator.TryGetAffectedDefenderType(research, out type);
        if (!found) found = TryGetDefenderTypeForDescription(research, out type);

        if (found)
        {
            // Uses the army composer's definition when the game manager and composer exist;
            // otherwise it uses a fallback name, pluralized by appending "s".
            var definition = GameManager.Instance != null && GameManager.Instance.armyComposer != null
                ? GameManager.Instance.armyComposer.GetDefinition(type)
                : null;
            string unitName = definition != null ? definition.GetLocalizedName() : DefenderDefinition.GetFallbackName(type);
            string unitPlural = definition != null ? definition.GetLocalizedPluralName() : DefenderDefinition.GetFallbackName(type) + "s";
            text = text.Replace(UnitPluralPlaceholder, unitPlural).Replace("{unit.plural}", unitPlural);
            text = text.Replace(UnitPlaceholder, unitName).Replace("{unit}", unitName);
        }

        return text;
    }

    /// <summary>
    /// The out value is Knight when nothing matches, but the caller reads it only when true is
    /// returned.
    /// </summary>
    private static bool TryGetDefenderTypeForDescription(Research research, out DefenderType defenderType)
    {
        switch (research)
        {
            case Research.InvisibleBanner:
            case Research.BannerStrength:
                defenderType = DefenderType.Banner;
                return true;
            default:
                defenderType = DefenderType.Knight;
                return false;
        }
    }

    private static string InsertTrapValues(Research research, string text)
    {
        if (!TryGetTrapType(research, out TrapType trapType))
        {
            return text;
        }

        // Each trap type has a table key, and its plural sits under the same key plus ".plural",
        // e.g. "trap.bombtrap.plural".
        string singularKey = trapType switch
        {
            TrapType.Spike => "trap.spiketrap",
            TrapType.Bomb => "trap.bombtrap",
            TrapType.Dummy => "trap.targetdummy",
            TrapType.Tesla => "trap.teslatrap",
            _ => string.Empty
        };

        // A trap type without a key leaves the trap placeholders in the text.
        if (string.IsNullOrEmpty(singularKey))
        {
            return text;
        }

        string trapName = TryGetLocalizedText(singularKey, out string localizedName)
            ? localizedName
            : GetFallbackTrapName(trapType, false);
        string trapPlural = TryGetLocalizedText(singularKey + ".plural", out string localizedPlural)
            ? localizedPlural
            : GetFallbackTrapName(trapType, true);

        return text.Replace(TrapPluralPlaceholder, trapPlural).Replace(TrapPlaceholder, trapName);
    }

    private static string InsertLocalizedValues(string text)
    {
        // Each token whose key has a non-empty table entry is replaced by that entry, and unknown
        // keys keep the original ${...} text. The replacement is a single pass, so tokens inside
        // inserted values are not resolved again.
        return LocalizationPlaceholder.Replace(text, match =>
            TryGetLocalizedText(match.Groups["key"].Value, out string value) ? value : match.Value);
    }

    private static string InsertSpellValues(Research research, string text)
    {
        // Beam researches are checked first and return early, so they never reach the spell-type
        // mapping.
        if (IsAstralBeamResearch(research))
        {
            string beamName = TryGetLocalizedText("spell.astralbeam", out string localizedName)
                ? localizedName
                : "Astral Beam";
            return text.Replace(SpellPlaceholder, beamName);
        }

        if (!TryGetSpellType(research, out SpellType spellType))
        {
            return text;
        }

        string singularKey = spellType switch
        {
            SpellType.ArrowSpell => "spell.arrow",
            SpellType.PoisonSpell => "spell.poison",
            SpellType.FireSpell => "spell.fire",
            _ => string.Empty
        };

        // A spell type without a key gives an empty key, which TryGetLocalizedText rejects, so the
        // name falls back to the enum value's own name.
        string spellName = TryGetLocalizedText(singularKey, out string localized)
            ? localized
            : GetFallbackSpellName(spellType);
        return text.Replace(SpellPlaceholder, spellName);
    }

    private static bool IsAstralBeamResearch(Research research)
    {
        return research is Research.GoldenTouch
            or Research.BeamDamage
            or Research.BeamPlusSpells
            or Research.BeamArea
            or Research.BeamCurse
            or Research.BeamEarthquake;
    }

    /// <summary>
    /// The out value is Spike when nothing matches; only the return value tells whether the
    /// research belongs to a trap.
    /// </summary>
    private static bool TryGetTrapType(Research research, out TrapType trapType)
    {
        switch (research)
        {
            case Research.SpikeTrap:
            case Research.SpikeTrapExtraUse:
            case Research.SpikeTrapDamage:
            case Research.SpikeTrapRange:
                trapType = TrapType.Spike;
                return true;

            case Research.BombTrap:
            case Research.BombTrapDamage:
            case Research.BombTrapRange:
            case Research.BombTrapFireChance:
                trapType = TrapType.Bomb;
                return true;

            case Research.TargetDummy:
            case Research.TargetDummyRespawn:
            case Research.TargetDummyHealth:
            case Research.TargetDummyReflectDamage:
                trapType = TrapType.Dummy;
                return true;

            case Research.TeslaTrapExplosion:
            case Research.TeslaTrapExtraUse:
            case Research.TeslaTrap:
                trapType = TrapType.Tesla;
                return true;

            default:
                trapType = TrapType.Spike;
                return false;
        }
    }

    /// <summary>
    /// Follows the trap mapping's pattern, with PoisonSpell as the out value that is ignored when
    /// false is returned.
    /// </summary>
    private static bool TryGetSpellType(Research research, out SpellType spellType)
    {
        switch (research)
        {
            case Research.ArrowSpell:
            case Research.ArrowSpellDamage:
            case Research.ArrowSpellDuration:
            case Research.ArrowSpellFire:
                spellType = SpellType.ArrowSpell;
                return true;

            case Research.PoisonSpell:
            case Research.PoisonSpellDamage:
            case Research.PosionSpellSpeedReduction:
            case Research.PoisonSpellRange:
                spellType = SpellType.PoisonSpell;
                return true;

            case Research.FireSpell:
            case Research.FireSpellStrength:
            case Research.FireSpellRange:
                spellType = SpellType.FireSpell;
                return true;

            default:
                spellType = SpellType.PoisonSpell;
                return false;
        }
    }

    private static string GetFallbackTrapName(TrapType trapType, bool plural)
    {
        string singular = trapType switch
        {
            TrapType.Spike => "Spike Trap",
            TrapType.Bomb => "Bomb Trap",
            TrapType.Dummy => "Target Dummy",
            TrapType.Tesla => "Tesla Trap",
            _ => trapType.ToString()
        };

        if (!plural)
        {
            return singular;
        }

        // Target Dummy has an irregular plural; the other types append "s", e.g. "Bomb Traps".
        return trapType == TrapType.Dummy ? "Target Dummies" : singular + "s";
    }

    private static string GetFallbackSpellName(SpellType spellType)
    {
        return spellType switch
        {
            SpellType.ArrowSpell => "Arrow Spell",
            SpellType.PoisonSpell => "Poison Spell",
            SpellType.FireSpell => "Fire Spell",
            _ => spellType.ToString()
        };
    }

    /// <summary>
    /// Reads the current-language entry from the "StringTable" table; a blank key, a missing entry
    /// or an empty translation all return false, so the caller uses its fallback.
    /// </summary>
    private static bool TryGetLocalizedText(string localizationKey, out string localizedText)
    {
        localizedText = string.Empty;

        if (string.IsNullOrWhiteSpace(localizationKey))
        {
            return false;
        }

        var tableEntry = LocalizationSettings.StringDatabase.GetTableEntry("StringTable", localizationKey);
        if (tableEntry.Entry == null)
        {
            return false;
        }

        localizedText = tableEntry.Entry.GetLocalizedString();
        return !string.IsNullOrEmpty(localizedText);
    }

    private string GetFallbackTitle(string key)
    {
        return key;
    }
    
    /// <summary>
    /// The same message is returned for every key that lacks a localized description.
    /// </summary>
    private string GetFallbackDescription(string key)
    {
        return "No description available.";
    }
}
