/*
 * Runs at startup to copy each user's legacy tag key shortcuts into user-scoped global application
 * settings. Users are handled one at a time. For each, it opens an updater for the User scope
 * keyed by owner id, sets the converted shortcuts, commits, then stamps MigratedUtc and saves the
 * legacy record. Because the stamp is saved after each commit, an interruption leaves earlier
 * users marked and later ones waiting for the next start.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Users;

#pragma warning disable CS0612 //to disable Obsolete warning on legacy tag key shortcut

namespace Oblatix.CyveTor.Server.Settings;

public class MigrateUserSettingsToGlobalAppSettingsService : IStartupService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly MigrateLegacyUserSettingsDatabase _userSettingsDatabase;

    public MigrateUserSettingsToGlobalAppSettingsService(
        GlobalAppSettings globalAppSettings,
        MigrateLegacyUserSettingsDatabase userSettingsDatabase)
    {
        _globalAppSettings = globalAppSettings;
        _userSettingsDatabase = userSettingsDatabase;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var allUserSettings = await _userSettingsDatabase.GetSettingsForAllUsers(cancellationToken).ConfigureAwait(false);

        if (allUserSettings is null)
        {
            return StartupServiceStartResult.Ok;
        }

        foreach (var userSetting in allUserSettings)
        {
            // Users already stamped are skipped, so their shortcuts are not written again on later
            // startups.
            if (userSetting.MigratedUtc.HasValue)
            {
                continue;
            }

            // The updater is disposed at the end of this block, after the commit and before the
            // legacy record is stamped and saved.
            using (var updater = await _globalAppSettings.GetUpdaterAsync(
                       new[]
                       {
                           new SettingsScope("User",
                               userSetting.OwnerId.ToString())
                       },
                       allManualSettings: null,
                       cancellationToken))
            {
                updater.SetTaggingKeyShortcuts(userSetting.TagKeyShortcuts
                    .Select(TagShortcut.FromTagKeyShortcut)
                    .ToArray());

                await updater.CommitAsync(cancellationToken);
            }

            userSetting.MigratedUtc = DateTime.UtcNow;

            await _userSettingsDatabase.SaveSettings(userSetting, cancellationToken).ConfigureAwait(false);
        }

        return StartupServiceStartResult.Ok;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
