/*
 * Runs at startup to move legacy server settings into the global application settings once, and
 * later to remove the legacy document. The legacy record's MigratedUtcDate is the marker. It is
 * set only after the merged settings are committed, so a failure before that leaves the record
 * unmarked and the migration runs again on the next startup. Ninety days after that date, all
 * ServerSettings documents are deleted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Settings;

public class
    MigrateFromServerSettingsToGlobalAppSettingsService : IStartupService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly DocumentDatabase _documentDatabase;
    private readonly LegacyServerSettingsDatabase _legacyServerSettingsDatabase;

    public MigrateFromServerSettingsToGlobalAppSettingsService(
        GlobalAppSettings globalAppSettings,
        DocumentDatabase documentDatabase,
        LegacyServerSettingsDatabase legacyServerSettingsDatabase)
    {
        _globalAppSettings = globalAppSettings;
        _documentDatabase = documentDatabase;
        _legacyServerSettingsDatabase = legacyServerSettingsDatabase;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var serverSettings = await _legacyServerSettingsDatabase.GetAsync(cancellationToken);

        if (serverSettings is null)
        {
            return StartupServiceStartResult.Ok;
        }

        if (!serverSettings.MigratedUtcDate.HasValue)
        {
            // Starting from empty settings means only the migrated keys are merged. The global
            // defaults are passed along to each update.
            var migratedDynamicSettings = DynamicSettings.Empty
                .MigrateToGlobalAppSettings(serverSettings, _globalAppSettings.Defaults);

            await MergeDynamicSettingsWithGlobalAppSettings(_globalAppSettings, migratedDynamicSettings);

            serverSettings.MigratedUtcDate = DateTime.UtcNow;
            await _legacyServerSettingsDatabase.UpdateAsync(serverSettings, cancellationToken).ConfigureAwait(false);
        }

        // This check runs on every start, including the one that just migrated. With the date set
        // to now, it stays false until ninety days pass: a migration on day 0 leads to deletion at
        // the first start after day 90.
        if (serverSettings.MigratedUtcDate.Value.AddDays(90) < DateTime.UtcNow)
        {
            //invalidation date reached
            //delete legacy server settings document to free up space
            await _documentDatabase.DeleteAsync<ServerSettings>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
        }

        return StartupServiceStartResult.Ok;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes the migrated values into the global scope through an updater and commits them. Both
    /// the updater request and the commit use CancellationToken.None, so the startup token cannot
    /// cancel them.
    /// </summary>
    private async Task MergeDynamicSettingsWithGlobalAppSettings(GlobalAppSettings globalAppSettings,
        DynamicSettings dynamicSettings)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None).ConfigureAwait(false);

        updater.Merge(dynamicSettings.Serialize());

        await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
    }
}
