/*
 * Wraps lookups in the Unity Localization string table named by StringTable, turning game concepts
 * into keys and keys into display text. Constants hold the fixed keys. The key helpers and the
 * name and currency methods build keys from a prefix plus a lower-cased identifier, then pass them
 * to GetLocalizedString or to one of the argument-passing variants. Each variant wraps one named
 * value in a dictionary, so a table entry can refer to it as number, color, unit or text.
 * GetCurrencyText tries a direct currency key first and falls back to a skill-point entry that
 * nests a localized unit name.
 */
using System.Collections.Generic;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

public static class LocalizationHelper
{
    /// <summary>
    /// Name of the one table every lookup in this class reads from; entries placed under any other
    /// table cannot be reached through these helpers.
    /// </summary>
    public const string StringTable = "StringTable";
    /// <summary>
    /// Key of the entry that GetAllCapsText fills with the caller's text under the argument name
    /// text.
    /// </summary>
    public const string AllCaps = "allcaps";
    public const string NotInDemo = "notInDemo";

    public const string MenuContinue = "menu.continue";
    public const string MenuStartNew = "menu.startNew";
    public const string MenuNoSave = "menu.noSave";
    public const string MenuTimeOnSave = "menu.timeOnSave";

    public const string InstructionSpawn = "instruction.spawn";
    public const string InstructionGold = "instruction.gold";
    public const string InstructionCursor = "instruction.cursor";
    public const string InstructionSurvive = "instruction.survive";
    public const string InstructionSkillPoints = "instruction.skillpoints";
    public const string InstructionDefend = "instruction.defend";
    public const string InstructionArmy = "instruction.army";
    public const string InstructionTank = "instruction.tank";
    public const string InstructionSpell = "instruction.spell";

    public const string InputActionSpawnUnit = "input.action.spawnunit";
    public const string InputActionSpell = "input.action.spell";
    public const string InputActionAstralBeam = "input.action.astralbeam";

    public const string GameLevelWithNumber = "game.levelWithNumber";
    public const string GameLevelShortWithNumber = "game.lvlWithNumber";
    public const string GameBeatLevel = "game.beatLevel";
    public const string GameLevelShort = "game.lvl";
    public const string GameMaxLevel = "game.maxlevel";
    public const string GameXP = "game.xp";
    public const string GameRage = "game.rage";
    public const string GameCrowns = "game.crowns";
    public const string GameEmber = "game.ember";
    public const string GamePetals = "game.petals";
    public const string GameCorn = "game.corn";
    public const string GameMagic = "game.magic";
    public const string GameSparks = "game.spark";
    public const string GameLevel = "game.level";
    public const string GameLevelTooltip = "game.level.tooltip";
    public const string GameUpgrade = "game.upgrade";
    public const string GameBattle = "game.battle";
    public const string GameConfigure = "game.configure";
    public const string GameExplore = "game.explore";
    public const string GameJournal = "game.journal";
    public const string GameHardLevel = "game.hardlevel";
    public const string GameVeryHardLevel = "game.veryhardlevel";
    /// <summary>
    /// GetCurrencyText looks this entry up with a localized unit name passed under the argument
    /// name unit.
    /// </summary>
    public const string GameSkillPoint = "game.skillpoint";

    public const string Locked = "locked";

    public const string GameOverFirst = "gameover.first";
    public const string GameOverLost = "gameover.lost";
    public const string GameOverWin = "gameover.win";
    public const string GameSubsequentWin = "gameover.subsequentwin";
    public const string GameOverDefeat = "gameover.defeat";

    /// <summary>
    /// Each prefix is joined to a lower-cased identifier by the helpers below, e.g. skill key
    /// "Fireball" becomes skill.title.fireball.
    /// </summary>
    public const string SkillTitlePrefix = "skill.title.";
    public const string SkillDescriptionPrefix = "skill.description.";
    public const string UnitNamePrefix = "unit.";
    public const string LevelNamePrefix = "level.";

    /// <summary>
    /// Returns an empty string for null, empty or whitespace input instead of a bare prefix, so
    /// callers get no half-built key.
    /// </summary>
    public static string GetSkillTitleKey(string skillKey)
    {
        if (string.IsNullOrWhiteSpace(skillKey))
        {
            return string.Empty;
        }

        // Lower-casing uses the invariant culture so the key does not change with the player's
        // system locale, for example the Turkish dotless i.
        return SkillTitlePrefix + skillKey.ToLowerInvariant();
    }

    /// <summary>
    /// Same rules as GetSkillTitleKey, with the description prefix instead.
    /// </summary>
    public static string GetSkillDescriptionKey(string skillKey)
    {
        if (string.IsNullOrWhiteSpace(skillKey))
        {
            return string.Empty;
        }

        return SkillDescriptionPrefix + skillKey.ToLowerInvariant();
    }

    /// <summary>
    /// Maps a defender type to its localized name; every type except the two below uses unit. plus
    /// the lower-cased enum name, e.g. Knight becomes unit.knight.
    /// </summary>
    public static string GetLocalizedUnitName(DefenderType defenderType)
    {
        string key;

        switch (defenderType)
        {
            // These two table keys don't follow the enum name; the default rule would build
            // unit.pikeman and unit.crossbow instead.
            case DefenderType.Pikeman:
                key = "unit.pike";
                break;
            case DefenderType.Crossbow:
                key = "unit.crossbowman";
                break;
            default:
                key = UnitNamePrefix + defenderType.ToString().ToLowerInvariant();
                break;
        }

        return GetLocalizedString(key);
    }

    /// <summary>
    /// An empty or whitespace id returns an empty string without any table lookup; otherwise level.
    /// plus the lower-cased id is looked up.
    /// </summary>
    public static string GetLocalizedLevelName(string levelId)
    {
        if (string.IsNullOrWhiteSpace(levelId))
        {
            return string.Empty;
        }

        return GetLocalizedString(LevelNamePrefix + levelId.ToLowerInvariant());
    }

    /// <summary>
    /// The number is turned into text with the current culture and passed as the only formatting
    /// argument, inside a dictionary under the name number; a table entry reads it by that name, so
    /// renaming the dictionary key breaks every entry that uses it.
    /// </summary>
    public static string GetLocalizedStringWithNumber(string key, int number)
    {
        Dictionary<string, string> replacements = new Dictionary<string, string>
        {
            { "number", number.ToString() }
        };

        StringDatabase stringDatabase = LocalizationSettings.StringDatabase;
        return stringDatabase.GetLocalizedString(
            table: StringTable,
            key: key,
            arguments: new object[] { replacements });
    }

    /// <summary>
    /// Same pattern as GetLocalizedStringWithNumber, with the caller's color string passed under
    /// the name color.
    /// </summary>
    public static string GetLocalizedStringWithColor(string key, string color)
    {
        Dictionary<string, string> replacements = new Dictionary<string, string>
        {
            { "color", color }
        };

        StringDatabase stringDatabase = LocalizationSettings.StringDatabase;
        return stringDatabase.GetLocalizedString(
            table: StringTable,
            key: key,
            arguments: new object[] { replacements });
    }

    /// <summary>
    /// Same pattern, with the unit text passed under the name unit; GetCurrencyText passes an
    /// already-localized unit name here.
    /// </summary>
    public static string GetLocalizedStringWithUnit(string key, string unit)
    {
        Dictionary<string, string> replacements = new Dictionary<string, string>
        {
            { "unit", unit }
        };

        StringDatabase stringDatabase = LocalizationSettings.StringDatabase;
        return stringDatabase.GetLocalizedString(
            table: StringTable,
            key: key,
            arguments: new object[] { replacements });
    }

    /// <summary>
    /// Plain lookup with no arguments; the name and currency helpers end here unless they need a
    /// formatting argument.
    /// </summary>
    public static string GetLocalizedString(string key)
    {
        var stringDatabase = LocalizationSettings.StringDatabase;
        return stringDatabase.GetLocalizedString(StringTable, key);
    }

    /// <summary>
    /// Does no lookup of the text itself: the text goes unchanged into the allcaps entry, so the
    /// caller must supply text that is already localized.
    /// </summary>
    public static string GetAllCapsText(string text)
    {
        Dictionary<string, string> replacements = new Dictionary<string, string>
        {
            { "text", text }
        };

        StringDatabase stringDatabase = LocalizationSettings.StringDatabase;
        return stringDatabase.GetLocalizedString(
            table: StringTable,
            key: AllCaps,
            arguments: new object[] { replacements });
    }

    /// <summary>
    /// Uses the direct currency label when it is non-empty. Otherwise it falls back to skill-point
    /// currencies: for example, a currency that maps to Knight skill points produces the
    /// game.skillpoint entry with the text of unit.knight as unit. Any other currency returns an
    /// empty string.
    /// </summary>
    public static string GetCurrencyText(CurrencyType currencyType)
    {
        string currencyKey = GetCurrencyKey(currencyType);
        // An empty key skips the table lookup entirely, and an empty lookup result also drops
        // through to the skill-point fallback.
        string label = string.IsNullOrEmpty(currencyKey) ? string.Empty : GetLocalizedString(currencyKey);
        if (!string.IsNullOrEmpty(label))
        {
            return label;
        }

        if (SkillPointTypeHelper.TryFromCurrencyType(currencyType, out SkillPointType skillPointType))
        {
            DefenderType defenderType = SkillPointTypeHelper.ToDefenderType(skillPointType);
            return GetLocalizedStringWithUnit(GameSkillPoint, GetLocalizedUnitName(defenderType));
        }

        return string.Empty;
    }

    /// <summary>
    /// Only the eight listed currencies have a fixed key; every other value, skill-point currencies
    /// included, returns empty, which sends GetCurrencyText to its fallback.
    /// </summary>
    public static string GetCurrencyKey(CurrencyType currencyType)
    {
        switch (currencyType)
        {
            case CurrencyType.Crowns:
                return GameCrowns;
            case CurrencyType.Rage:
                return GameRage;
            case CurrencyType.XP:
                return GameXP;
            case CurrencyType.Ember:
                return GameEmber;
            case CurrencyType.Petals:
                return GamePetals;
            case CurrencyType.Corn:
                return GameCorn;
            case CurrencyType.Magic:
                return GameMagic;
            case CurrencyType.Sparks:
                return GameSparks;
            default:
                return string.Empty;
        }
    }
}
