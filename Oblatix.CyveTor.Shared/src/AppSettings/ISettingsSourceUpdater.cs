namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The writable source of <see cref="GlobalAppSettings"/> (in the server: the settings kept in the
/// database). Its values lie above the read-only sources; an updater's commit replaces the
/// settings of one scope through <see cref="SaveSettingsAsync"/>.
/// </summary>
public interface ISettingsSourceUpdater : ISettingsSource
{
    /// <summary>
    /// Stores the whole settings of the scope; empty settings may remove the scope.
    /// After this returns, <see cref="ISettingsSource.GetSettings"/> gives the new settings.
    /// </summary>
    Task SaveSettingsAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken);
}
