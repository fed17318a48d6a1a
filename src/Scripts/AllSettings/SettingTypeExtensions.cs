/*
 * Defines, for each SettingType, the PlayerPrefs key, the value kind, the default value and how
 * values are loaded and saved, as extension methods on the enum. LoadValue and SaveValue both pick
 * the PlayerPrefs getter or setter from GetValueKind. A setting's kind, its default method and the
 * type passed to SaveValue must therefore all agree. Enum values outside the switches make the
 * public lookups throw ArgumentOutOfRangeException.
 */
using System;
using UnityEngine;
public static partial class SettingTypeExtensions
{
    /// <summary>
    /// Default Resolution value, and what NormalizeResolution returns for empty or unrecognised
    /// text.
    /// </summary>
    public const string AutomaticResolution = "Automatic";
    public const int WindowModeWindowed = 1;
    public const int WindowModeFullscreen = 2;
    private const int LegacyWindowModeExclusiveFullscreen = 0;

    /// <summary>
    /// Resolution strings in the "1280 X 720" form that NormalizeResolution matches against,
    /// ignoring case.
    /// </summary>
    public static readonly string[] CommonResolutions =
    {
        AutomaticResolution,
        "1280 X 720",
        "1366 X 768",
        "1600 X 900",
        "1920 X 1080",
        "2560 X 1440",
        "3440 X 1440",
        "3840 X 2160",
        "7680 X 4320"
    };

    /// <summary>
    /// Each key is the PlayerPrefs entry used by LoadValue and SaveValue, so renaming one makes the
    /// stored value unreachable and the default is read instead.
    /// </summary>
    public static string GetPlayerPrefsKey(this SettingType settingType)
    {
        switch (settingType)
        {
            case SettingType.MasterVolume:
                return "master_volume";

            case SettingType.GameVolume:
                return "game_volume";

            case SettingType.MusicVolume:
                return "music_volume";

            case SettingType.Blood:
                return "blood";

            case SettingType.PostProcessing:
                return "post_processing";

            case SettingType.Shadows:
                return "shadows";

            case SettingType.MuteWhenUnfocused:
                return "mute_when_unfocused";

            case SettingType.Screenshake:
                return "screenshake";

            case SettingType.Cinematics:
                return "cinematics";

            case SettingType.Monitor:
                return "monitor";

            case SettingType.Resolution:
                return "resolution";

            case SettingType.WindowMode:
                return "window_mode";

            case SettingType.Vsync:
                return "vsync";

            case SettingType.DamageNumbers:
                return "damage_numbers";

            default:
                throw new ArgumentOutOfRangeException(nameof(settingType), settingType, null);
        }
    }

    /// <summary>
    /// Decides which PlayerPrefs type and which default method each setting uses: the three volumes
    /// are floats, Monitor and WindowMode ints, Resolution a string, and the other eight settings
    /// bools.
    /// </summary>
    public static SettingValueKind GetValueKind(this SettingType settingType)
    {
        switch (settingType)
        {
            case SettingType.MasterVolume:
            case SettingType.GameVolume:
            case SettingType.MusicVolume:
                return SettingValueKind.Float;

            case SettingType.Blood:
            case SettingType.PostProcessing:
            case SettingType.Shadows:
            case SettingType.MuteWhenUnfocused:
            case SettingType.Screenshake:
            case SettingType.Cinematics:
            case SettingType.Vsync:
            case SettingType.DamageNumbers:
                return SettingValueKind.Bool;

            case SettingType.Monitor:
            case SettingType.WindowMode:
                return SettingValueKind.Int;

            case SettingType.Resolution:
                return SettingValueKind.String;

            default:
                throw new ArgumentOutOfRangeException(nameof(settingType), settingType, null);
        }
    }

    /// <summary>
    /// Derived from the kind, so adding a setting needs only a GetValueKind case for this to
    /// follow.
    /// </summary>
    public static Type GetValueType(this SettingType settingType)
    {
        switch (settingType.GetValueKind())
        {
            case SettingValueKind.Float:
                return typeof(float);

            case SettingValueKind.Bool:
                return typeof(bool);

            case SettingValueKind.Int:
                return typeof(int);

            case SettingValueKind.String:
                return typeof(string);

            default:
                throw new ArgumentOutOfRangeException(nameof(settingType), settingType, null);
        }
    }

    /// <summary>
    /// Reads the stored value, or the setting's default when no entry exists, and wraps it in a
    /// SettingValue of the matching type.
    /// </summary>
    public static ISettingValue LoadValue(this SettingType settingType)
    {
        switch (settingType.GetValueKind())
        {
            case SettingValueKind.Float:
                return new SettingValue<float>(
                    PlayerPrefs.GetFloat(
                        settingType.GetPlayerPrefsKey(),
                        settingType.GetDefaultFloat()));

            case SettingValueKind.Bool:
                // Bools are stored as ints and read back as true only for exactly 1. A default of
                // true reads as 1 when the key is missing, and a stored 5 would read as false.
                return new SettingValue<bool>(
                    PlayerPrefs.GetInt(
                        settingType.GetPlayerPrefsKey(),
                        settingType.GetDefaultBool() ? 1 : 0) == 1);

            case SettingValueKind.Int:
                int intValue = PlayerPrefs.GetInt(
                    settingType.GetPlayerPrefsKey(),
                    settingType.GetDefaultInt());

                // Only the int kind passes the loaded value through NormalizeValue before wrapping
                // it.
                return new SettingValue<int>(settingType.NormalizeValue(intValue));

            case SettingValueKind.String:
                return new SettingValue<string>(
                    PlayerPrefs.GetString(
                        settingType.GetPlayerPrefsKey(),
                        settingType.GetDefaultString()));

            default:
                throw new ArgumentOutOfRangeException(nameof(settingType), settingType, null);
        }
    }

    /// <summary>
    /// Casting through object unboxes value to the kind's exact type, so T must match it. Saving
    /// MasterVolume with an int 1 throws InvalidCastException rather than storing 1f.
    /// </summary>
    public static void SaveValue<T>(this SettingType settingType, T value)
    {
        switch (settingType.GetValueKind())
        {
            case SettingValueKind.Float:
                PlayerPrefs.SetFloat(settingType.GetPlayerPrefsKey(), (float)(object)value);
                break;

            case SettingValueKind.Bool:
                // Writes 1 or 0, matching the exactly-1 test in LoadValue.
                PlayerPrefs.SetInt(settingType.GetPlayerPrefsKey(), (bool)(object)value ? 1 : 0);
                break;

            case SettingValueKind.Int:
                PlayerPrefs.SetInt(settingType.GetPlayerPrefsKey(), (int)(object)value);
                break;

            case SettingValueKind.String:
                PlayerPrefs.SetString(settingType.GetPlayerPrefsKey(), (string)(object)value);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(settingType), settingType, null);
        }
    }

    /// <summary>
    /// True only for the three volume settings.
    /// </summary>
    private static bool ShouldClamp01(this SettingType settingType)
    {
        return settingType == SettingType.MasterVolume
            || settingType == SettingType.GameVolume
            || settingType == SettingType.MusicVolume;
    }

    /// <summary>
    /// Default volumes are master 0.7, game 0.5 and music 0.4. Each default method covers exactly
    /// the settings GetValueKind gives its kind, so LoadValue never reaches these throws for an
    /// enum value GetValueKind accepts.
    /// </summary>
    private static float GetDefaultFloat(this SettingType settingType)
    {
        switch (settingType)
        {
            case SettingType.MasterVolume:
                return 0.7f;

            case SettingType.GameVolume:
                return 0.5f;

            case SettingType.MusicVolume:
                return 0.4f;

            default:
                throw new InvalidOperationException(
                    $"Setting {settingType} does not have a float default.");
        }
    }

    /// <summary>
    /// MuteWhenUnfocused is the only bool setting that defaults to off.
    /// </summary>
    private static bool GetDefaultBool(this SettingType settingType)
    {
        switch (settingType)
        {
            case SettingType.Blood:
            case SettingType.PostProcessing:
            case SettingType.Shadows:
            case SettingType.Screenshake:
            case SettingType.Cinematics:
            case SettingType.Vsync:
            case SettingType.DamageNumbers:
                return true;

            case SettingType.MuteWhenUnfocused:
                return false;

            default:
                throw new InvalidOperationException(
                    $"Setting {settingType} does not have a bool default.");
        }
    }

    /// <summary>
    /// Monitor defaults to 1 and WindowMode to WindowModeFullscreen, which is 2.
    /// </summary>
    private static int GetDefaultInt(this SettingType settingType)
    {
        switch (settingType)
        {
            case SettingType.Monitor:
                return 1;

            case SettingType.WindowMode:
                return WindowModeFullscreen;

            default:
                throw new InvalidOperationException(
                    $"Setting {settingType} does not have an int default.");
        }
    }

    private static string GetDefaultString(this SettingType settingType)
    {
        switch (settingType)
        {
            case SettingType.Resolution:
                return AutomaticResolution;

            default:
                throw new InvalidOperationException(
                    $"Setting {settingType} does not have a string default.");
        }
    }

    /// <summary>
    /// Returns a canonical entry of CommonResolutions. Null, blank or unknown text gives
    /// AutomaticResolution, and a match that ignores case returns the list's own spelling, so "1920
    /// x 1080" becomes "1920 X 1080" and "automatic" becomes "Automatic".
    /// </summary>
    private static string NormalizeResolution(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return AutomaticResolution;
        }

        if (string.Equals(value, AutomaticResolution, StringComparison.OrdinalIgnoreCase))
        {
            return AutomaticResolution;
        }

        foreach (string resolution in CommonResolutions)
        {
            if (string.Equals(value, resolution, StringComparison.OrdinalIgnoreCase))
            {
                return resolution;
            }
        }

        return AutomaticResolution;
    }
}
