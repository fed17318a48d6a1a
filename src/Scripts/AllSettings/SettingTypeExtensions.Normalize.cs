public static partial class SettingTypeExtensions
{
    /// <summary>
    /// Corrects a stored int for settings whose older or out-of-range values need mapping; other
    /// settings pass their value through.
    /// </summary>
    public static int NormalizeValue(this SettingType settingType, int value)
    {
        switch (settingType)
        {
            case SettingType.WindowMode:
                // A stored legacy exclusive-fullscreen value is read as fullscreen.
                return value == LegacyWindowModeExclusiveFullscreen ? WindowModeFullscreen : value;

            case SettingType.Monitor:
                // Monitor numbers count from 1, so 0 or a negative value becomes 1.
                return value < 1 ? 1 : value;

            default:
                return value;
        }
    }
}
