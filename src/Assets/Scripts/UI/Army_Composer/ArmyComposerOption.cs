/*
 * Wraps one selectable army composer entry: a defender, spell or aura definition, plus whether it
 * is unlocked. Each constructor sets only one definition. The AlertId, Icon and DisplayName
 * getters check defender, then spell, then aura, and use the first non-null one. If that
 * definition is null, AlertId and Icon return null and DisplayName returns an empty string.
 */
using UnityEngine;

public sealed class ArmyComposerOption
{
    public ArmyComposerOptionType Type { get; }
    public DefenderDefinition DefenderDefinition { get; }
    public SpellDefinition SpellDefinition { get; }
    public AuraDefinition AuraDefinition { get; }
    public bool IsUnlocked { get; }
    /// <summary>
    /// Builds a key from the option type and the definition's own type. For example, a spell option
    /// yields "Option:Spell:Spell:" followed by spellType.
    /// </summary>
    public string AlertId
    {
        get
        {
            if (DefenderDefinition != null)
            {
                return $"Option:{Type}:Defender:{DefenderDefinition.type}";
            }

            if (SpellDefinition != null)
            {
                return $"Option:{Type}:Spell:{SpellDefinition.spellType}";
            }

            if (AuraDefinition != null)
            {
                return $"Option:{Type}:Aura:{AuraDefinition.auraType}";
            }

            return null;
        }
    }
    public Sprite Icon
    {
        get
        {
            if (DefenderDefinition != null)
            {
                return DefenderDefinition.icon;
            }

            if (SpellDefinition != null)
            {
                return SpellDefinition.icon;
            }

            if (AuraDefinition != null)
            {
                return AuraDefinition.icon;
            }

            return null;
        }
    }
    public string DisplayName
    {
        get
        {
            if (DefenderDefinition != null)
            {
                return DefenderDefinition.GetLocalizedName();
            }

            if (SpellDefinition != null)
            {
                return SpellDefinition.GetLocalizedName();
            }

            if (AuraDefinition != null)
            {
                return AuraDefinition.GetLocalizedName();
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Unlike the spell and aura constructors, which fix Type themselves, the defender constructor
    /// takes its option type from the caller.
    /// </summary>
    public ArmyComposerOption(
        ArmyComposerOptionType type,
        DefenderDefinition definition,
        bool isUnlocked
    )
    {
        Type = type;
        DefenderDefinition = definition;
        IsUnlocked = isUnlocked;
    }

    public ArmyComposerOption(SpellDefinition definition, bool isUnlocked)
    {
        Type = ArmyComposerOptionType.Spell;
        SpellDefinition = definition;
        IsUnlocked = isUnlocked;
    }

    public ArmyComposerOption(AuraDefinition definition, bool isUnlocked)
    {
        Type = ArmyComposerOptionType.Aura;
        AuraDefinition = definition;
        IsUnlocked = isUnlocked;
    }
}
