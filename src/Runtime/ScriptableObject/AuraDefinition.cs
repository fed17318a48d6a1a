/*
 * Asset holding an aura type, icon and localized name. GetLocalizedName returns the localized text
 * when it is set, or else an English name for each known aura type, falling back to the asset's
 * name.
 */
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "AuraDefinition", menuName = "Game/Aura", order = 31)]
public sealed class AuraDefinition : ScriptableObject
{
    public AuraType auraType;
    public Sprite icon;
    public LocalizedString localizedName = new LocalizedString();

    public string GetLocalizedName()
    {
        if (localizedName != null && !localizedName.IsEmpty)
            return localizedName.GetLocalizedString();

        return auraType switch
        {
            AuraType.Strength => "Strength Aura",
            AuraType.Heal => "Heal Aura",
            AuraType.Full => "Full Aura",
            AuraType.Banner => "Banner Aura",
            _ => name
        };
    }
}
