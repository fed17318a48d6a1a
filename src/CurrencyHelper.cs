/*
 * Gives each currency type a fixed display colour and loads its icon sprite from Resources by the
 * enum member's name. Any type without a case here is drawn white.
 */
using UnityEngine;

public static class CurrencyHelper
{
    /// <summary>
    /// The icon path is this prefix followed by the enum name, so CurrencyType.Crowns loads
    /// Currency/Crowns from a Resources folder.
    /// </summary>
    public const string IconResourcePrefix = "Currency/";

    public static Color GetColor(CurrencyType currencyType)
    {
        switch (currencyType)
        {
            case CurrencyType.XP:
                return new Color(0.55f, 0.85f, 1f);
            case CurrencyType.Crowns:
                return new Color(1f, 0.84f, 0.2f);
            case CurrencyType.Rage:
                return new Color(0.93f, 0.25f, 0.25f);
            case CurrencyType.Ember:
                return new Color(1f, 0.5f, 0.15f);
            case CurrencyType.Petals:
                return new Color(0.98f, 0.55f, 0.8f);
            case CurrencyType.Corn:
                return new Color(0.98f, 0.9f, 0.35f);
            case CurrencyType.Magic:
                return new Color(0.7f, 0.45f, 1f);
            case CurrencyType.Sparks:
                return new Color(0.45f, 0.95f, 0.95f);
            default:
                return Color.white;
        }
    }

    public static Sprite GetIcon(CurrencyType currencyType)
    {
        // Resources.Load runs again on every call, and a missing sprite comes back as null.
        return Resources.Load<Sprite>(IconResourcePrefix + currencyType);
    }
}
