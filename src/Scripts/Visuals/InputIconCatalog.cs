/*
 * ScriptableObject holding one InputIconSet per device style, with a default instance loaded
 * lazily from Resources. GetIconSet maps a style to its set and falls back to the Xbox set when
 * the PlayStation or generic gamepad set is unassigned.
 */
using UnityEngine;

/// <summary>
/// Stores one set of control icons for every device style this game supports.
/// </summary>
[CreateAssetMenu(fileName = "InputIconCatalog", menuName = "Game/Input/Icon Catalog")]
public sealed class InputIconCatalog : ScriptableObject
{
    private const string ResourcesPath = "InputIconCatalog";
    private static InputIconCatalog defaultCatalog;

    [SerializeField] private InputIconSet keyboardMouse;
    [SerializeField] private InputIconSet xbox;
    [SerializeField] private InputIconSet playStation;
    [SerializeField] private InputIconSet genericGamepad;

    public static InputIconCatalog Default
    {
        get
        {
            // If the asset is missing, this returns null, and the load is tried again on the next
            // access.
            if (defaultCatalog == null)
            {
                defaultCatalog = Resources.Load<InputIconCatalog>(ResourcesPath);
            }

            return defaultCatalog;
        }
    }

    /// <summary>
    /// Clears the cached catalog when the runtime starts, so the static does not hold an object
    /// from an earlier play session if domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetDefaultCatalog()
    {
        defaultCatalog = null;
    }

    public InputIconSet GetIconSet(InputDeviceStyle deviceStyle)
    {
        InputIconSet selected = deviceStyle switch
        {
            InputDeviceStyle.KeyboardMouse => keyboardMouse,
            InputDeviceStyle.Xbox => xbox,
            InputDeviceStyle.PlayStation => playStation,
            InputDeviceStyle.GenericGamepad => genericGamepad,
            _ => null
        };

        // Keyboard and mouse has no fallback, so an unassigned keyboard set or an unknown style
        // returns null.
        if (selected == null && deviceStyle is InputDeviceStyle.PlayStation or InputDeviceStyle.GenericGamepad)
        {
            selected = xbox;
        }

        return selected;
    }
}
