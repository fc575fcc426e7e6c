namespace Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;

/// <summary>
/// The web app's theme as stored in "display.theme".
/// </summary>
public enum Themes
{
    NotSet = 0,
    Light = 1,
    Dark = 2,
}
