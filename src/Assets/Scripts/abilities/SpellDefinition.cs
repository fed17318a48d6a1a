/*
 * Spell asset with a type, icon, localized name, cooldown and the prefab that SpellManager
 * instantiates. GetLocalizedName uses the localized string when it is set. Otherwise it returns an
 * English name per spell type, or the asset name for any other type.
 */
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "SpellDefinition", menuName = "Game/Spell", order = 30)]
public sealed class SpellDefinition : ScriptableObject
{
    public SpellType spellType;
    public Sprite icon;
    public LocalizedString localizedName = new LocalizedString();
    [Min(0.01f)] public float cooldown = 10f;
    public CursorPlacedSpell prefab;

    public string GetLocalizedName()
    {
        if (localizedName != null && !localizedName.IsEmpty)
            return localizedName.GetLocalizedString();

        return spellType switch
        {
            SpellType.ArrowSpell => "Arrow Spell",
            SpellType.PoisonSpell => "Poison Spell",
            SpellType.FireSpell => "Fire Spell",
            _ => name
        };
    }
}
