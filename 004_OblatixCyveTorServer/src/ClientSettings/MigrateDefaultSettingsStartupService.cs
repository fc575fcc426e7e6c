/*
 * Startup hook that runs the default settings migration when the server starts and passes the
 * cancellation token through. It reports success only after the migration finishes, and an
 * exception from the migration propagates out of StartAsync.
 */
using Oblatix.CyveTor.Server.Settings.Migrations;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.ClientSettings;

public class MigrateDefaultSettingsStartupService : IStartupService
{
    private readonly DefaultSettingsMigrationService _migrationService;

    public MigrateDefaultSettingsStartupService(DefaultSettingsMigrationService migrationService)
    {
        _migrationService = migrationService;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        await _migrationService.MigrateAsync(cancellationToken).ConfigureAwait(false);

        return StartupServiceStartResult.Success;
    }

    /// <summary>
    /// Completes at once without calling the migration service.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(StartupServiceStartResult.Failed);
    }
}
