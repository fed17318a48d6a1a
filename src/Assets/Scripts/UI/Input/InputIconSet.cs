/*
 * Maps input control paths to the sprite, localized name and fallback text shown for them, kept as
 * an editable asset with one device style. Lookups normalize both the query and each stored path
 * with the same static method, so paths written with or without a device prefix compare equal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "InputIconSet", menuName = "Game/Input/Icon Set")]
public sealed class InputIconSet : ScriptableObject
{
    [SerializeField] private InputDeviceStyle deviceStyle;
    [SerializeField] private List<ControlPresentation> controls = new List<ControlPresentation>();

    public InputDeviceStyle DeviceStyle => deviceStyle;
    public IReadOnlyList<ControlPresentation> Controls => controls;

    /// <summary>
    /// Linear scan that returns the first matching entry, so later duplicates are never reached;
    /// null entries are skipped, and a blank query matches an entry whose path is also blank.
    /// </summary>
    public bool TryGetControl(string controlPath, out ControlPresentation presentation)
    {
        var normalized = NormalizeControlPath(controlPath);
        for (var index = 0; index < controls.Count; index++)
        {
            var candidate = controls[index];
            if (candidate == null || !string.Equals(NormalizeControlPath(candidate.controlPath), normalized, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            presentation = candidate;
            return true;
        }

        presentation = null;
        return false;
    }

    public static string NormalizeControlPath(string controlPath)
    {
        if (string.IsNullOrWhiteSpace(controlPath))
        {
            return string.Empty;
        }

        var trimmed = controlPath.Trim().Replace('\\', '/');
        // Device prefix removal: "<Gamepad>/buttonSouth" becomes "buttonsouth" and
        // "/Keyboard/space" becomes "space"; a bare "/Mouse" has no second slash and yields an
        // empty string.
        var bindingEnd = trimmed.IndexOf(">/", StringComparison.Ordinal);
        if (trimmed.StartsWith("<", StringComparison.Ordinal) && bindingEnd >= 0)
        {
            trimmed = trimmed.Substring(bindingEnd + 2);
        }
        else if (trimmed.StartsWith("/", StringComparison.Ordinal))
        {
            var deviceEnd = trimmed.IndexOf('/', 1);
            trimmed = deviceEnd >= 0 ? trimmed.Substring(deviceEnd + 1) : string.Empty;
        }

        return trimmed.Trim('/').ToLowerInvariant();
    }

    [Serializable]
    public sealed class ControlPresentation
    {
        [Tooltip("A binding path such as <Gamepad>/buttonSouth, dpad/left, or <Mouse>/leftButton.")]
        public string controlPath;
        public Sprite sprite;
        public LocalizedString localizedName;
        [Tooltip("Shown immediately and used whenever the localized value is unavailable.")]
        public string fallbackText;
    }
}
