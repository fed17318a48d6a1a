using UnityEngine;
using UnityEngine.Localization;

/// <summary>How one action's primary binding is shown: its icon, its text and its localized name.</summary>
public readonly struct InputPresentation
{
    // The action, group, style and control path only select the presentation; no caller reads them back.
    public InputPresentation(
        InputManager.UIInputAction action,
        InputBindingGroup bindingGroup,
        InputDeviceStyle deviceStyle,
        string controlPath,
        string fallbackText,
        LocalizedString localizedName,
        Sprite sprite)
    {
        DisplayText = fallbackText;
        LocalizedName = localizedName;
        Sprite = sprite;
    }

    public string DisplayText { get; }
    public LocalizedString LocalizedName { get; }
    public Sprite Sprite { get; }
}
