/*
 * Deletes the Google Calendar settings within the given scopes: an updater is opened over them,
 * told to delete, and committed, and the using declaration disposes it when the method ends.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

public class GarbageCollector
{
    private readonly GlobalAppSettings _appSettings;

    public GarbageCollector(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public async Task DeletePluginDataAsync(IReadOnlyList<SettingsScope> readOnlyList)
    {
        using var updater = await _appSettings.GetUpdaterAsync(readOnlyList.ToArray()).ConfigureAwait(false);
        updater.DeleteGoogleCalendar();
        await updater.CommitAsync().ConfigureAwait(false);
    }
}
