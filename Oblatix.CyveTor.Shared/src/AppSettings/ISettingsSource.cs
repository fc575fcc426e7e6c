namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// A source of settings: the built-in defaults, the settings file, settings given in memory or
/// the settings kept in the database.
/// </summary>
public interface ISettingsSource
{
    /// <summary>
    /// The settings that this source holds for the scope (<see cref="SettingsScope.Global"/> for
    /// the global settings); <see cref="DynamicSettings.Empty"/> when it holds none.
    /// </summary>
    DynamicSettings GetSettings(SettingsScope scope);
}
