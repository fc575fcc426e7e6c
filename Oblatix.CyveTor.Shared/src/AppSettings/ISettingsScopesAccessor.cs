namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Gives the settings scopes of the current request or job (null when none is set), used by
/// <see cref="GlobalAppSettings.GetSnapshot"/> when no scopes are given.
/// </summary>
public interface ISettingsScopesAccessor
{
    SettingsScope[]? Scopes { get; }
}
