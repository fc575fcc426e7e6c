/*
 * Converts between three theme forms: the page's setting strings such as "light" or
 * "blueLegacyClient", stored theme names such as "Light" or "Blue", and the LegacyTheme enum.
 * Matching is exact and case-sensitive, and unknown input gives "default", null or Blue.
 */
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

public static class ClientSettingsThemeHelper
{
    /// <summary>
    /// Both "default" and "light" map to Blue, as does any unknown string.
    /// </summary>
    public static LegacyTheme FormatLegacyThemeFromThemeName(this string themeName)
    {
        return themeName switch
        {
            "default" => LegacyTheme.Blue,
            "light" => LegacyTheme.Blue,
            "dark" => LegacyTheme.Dark,
            "highContrast" => LegacyTheme.HighContrast,
            "blueLegacyClient" => LegacyTheme.Blue,
            "greenLegacyClient" => LegacyTheme.Green,
            _ => LegacyTheme.Blue,
        };
    }

    /// <summary>
    /// The reverse of FormatThemeSettingFromThemeName for the listed values, with "default" mapping
    /// to null. For example, "highContrast" gives "HighContrast", which maps back to
    /// "highContrast".
    /// </summary>
    public static string? FormatThemNameFromThemeSetting(this string themeSettings)
    {
        return themeSettings switch
        {
            "default" => null,
            "light" => "Light",
            "dark" => "Dark",
            "highContrast" => "HighContrast",
            "blueLegacyClient" => "Blue",
            "greenLegacyClient" => "Green",
            _ => null,
        };
    }

    public static string FormatThemeSettingFromThemeName(this string? themeName)
    {
        return themeName switch
        {
            null => "default",
            "Light" => "light",
            "Dark" => "dark",
            "HighContrast" => "highContrast",
            "Blue" => "blueLegacyClient",
            "Green" => "greenLegacyClient",
            _ => "default",
        };
    }
}
