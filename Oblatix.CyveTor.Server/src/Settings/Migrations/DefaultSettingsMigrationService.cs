using Newtonsoft.Json;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.Settings.Migrations;

public class DefaultSettingsMigrationService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly DatabaseUpgrades _databaseUpgrades;
    private readonly DocumentDatabase _documentDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;

    public DefaultSettingsMigrationService(GlobalAppSettings globalAppSettings,
        DatabaseUpgrades databaseUpgrades,
        DocumentDatabase documentDatabase,
        IMultitenancySettings multitenancySettings,
        LeaveTypeDatabase leaveTypeDatabase)
    {
        _globalAppSettings = globalAppSettings;
        _databaseUpgrades = databaseUpgrades;
        _documentDatabase = documentDatabase;
        _multitenancySettings = multitenancySettings;
        _leaveTypeDatabase = leaveTypeDatabase;
    }
    
    /// <summary>
    /// Runs only when the document store has no previous version, so defaults are written once on a
    /// fresh database and never overwrite settings on an upgraded one.
    /// </summary>
    public async Task MigrateAsync(CancellationToken cancellationToken = default)
    {
        // This can happen only on first database initialization when the DatabaseInitializer database upgrades.
        if (_databaseUpgrades.Get(_documentDatabase.ConnectionInfoKey, "Document").FromVersion == null)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken)
                                                        .ConfigureAwait(false);
            // Client settings are seeded only when the global scope has none; an existing value is
            // left alone even on first initialization. Without any, the built-in defaults are
            // seeded: the global defaults and one profile for everyone.
            if (_globalAppSettings.GetSnapshotForGlobalScope().GetClientSettings() == null)
            {
                var clientSettings = updater.GetClientSettings() ?? CreateDefaultClientSettings();

                // Every profile is switched on; a null profile list stays null rather than
                // becoming empty.
                clientSettings = clientSettings with
                {
                    Profiles = clientSettings.Profiles?.Select(p => p with
                    {
                        Enabled = true
                    }).ToArray(),
                };

                updater.SetClientSettings(clientSettings);
            }

            if (_multitenancySettings.Enabled)
            {
                updater.SetAllowAppendTags(true);
            }

            updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings
            {
                Source = ActiveTimeSource.Both,
                Type = ActiveTagsType.All,
                Tags = Array.Empty<string>()
            });

            // Commit is not cancellable, so once the updater has collected changes they are either
            // all saved or the call fails, rather than stopping partway on a cancelled request.
            await updater.CommitAsync(CancellationToken.None)
                         .ConfigureAwait(false);

            // The built-in annual leave type (the one leave type with a special type, which no
            // request can make, edit or delete) is written with the database.
            await _leaveTypeDatabase.SaveAsync(new LeaveType(0, "Annual leave", null, "#03C988", SpecialLeaveType.AnnualLeave, null, DateTime.UtcNow),
                CancellationToken.None).ConfigureAwait(false);
        }
    }

    private static ClientSettings.ClientSettings CreateDefaultClientSettings() =>
        new(
            Content: null,
            Enabled: true,
            Global: JsonConvert.SerializeObject(ClientSettingsDto.CreateDefaultGlobal(), JsonSettings.Default),
            Profiles:
            [
                new ClientSettingsProfile(
                    Id: "everyone",
                    Name: null,
                    UserIds: null,
                    Content: JsonConvert.SerializeObject(ClientSettingsDto.CreateDefaultEveryone(), JsonSettings.Default),
                    Enabled: true),
            ]);
}
