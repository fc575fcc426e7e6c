/*
 * Deletes this plugin's stored settings in the given scopes. It opens an updater for those scopes,
 * removes the plugin's entries and commits, and the updater is disposed when the method exits,
 * whether it succeeds or fails.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

public class GarbageCollector
{
    private readonly GlobalAppSettings _appSettings;

    public GarbageCollector(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public async Task DeletePluginDataAsync(IReadOnlyList<SettingsScope> readOnlyList)
    {
        var scopes = readOnlyList.ToArray();
        using var updater = await _appSettings.GetUpdaterAsync(scopes).ConfigureAwait(false);

        updater.DeleteOffice365Calendar();

        await updater.CommitAsync().ConfigureAwait(false);
    }
}
