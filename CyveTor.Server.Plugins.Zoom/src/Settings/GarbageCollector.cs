using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Zoom.Settings;

/// <summary>
/// Deletes the plugin's stored settings within the given scopes.
/// </summary>
public class GarbageCollector(GlobalAppSettings appSettings)
{
    public async Task DeletePluginDataAsync(IReadOnlyList<SettingsScope> scopes)
    {
        using var updater = await appSettings.GetUpdaterAsync(scopes.ToArray()).ConfigureAwait(false);
        updater.DeleteZoom();
        await updater.CommitAsync().ConfigureAwait(false);
    }
}
