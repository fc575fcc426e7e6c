namespace Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

/// <summary>
/// The theme of the older desktop clients.
/// </summary>
public enum LegacyTheme
{
    Blue,
    Green,
    Dark,
    HighContrast,
}
