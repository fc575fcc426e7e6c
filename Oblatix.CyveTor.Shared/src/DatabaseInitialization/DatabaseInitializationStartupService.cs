using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// Brings the database schemas up to date, configures the document stores and makes the settings
/// kept in the database the writable source of the global settings.
/// </summary>
public class DatabaseInitializationStartupService : IStartupService
{
    private readonly DatabaseInitializationService _databaseInitializationService;
    private readonly DocumentDatabaseConfigurator _documentDatabaseConfigurator;
    private readonly DatabaseSettingsSource _databaseSettingsSource;
    private readonly GlobalAppSettings _globalAppSettings;

    public DatabaseInitializationStartupService(
        DatabaseInitializationService databaseInitializationService,
        DocumentDatabaseConfigurator documentDatabaseConfigurator,
        DatabaseSettingsSource databaseSettingsSource,
        GlobalAppSettings globalAppSettings)
    {
        _databaseInitializationService = databaseInitializationService;
        _documentDatabaseConfigurator = documentDatabaseConfigurator;
        _databaseSettingsSource = databaseSettingsSource;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        await _databaseInitializationService.InitializeAsync(cancellationToken).ConfigureAwait(false);
        _documentDatabaseConfigurator.EnsureConfigured();
        await _databaseSettingsSource.RefreshAsync(cancellationToken).ConfigureAwait(false);
        _globalAppSettings.SetSourceUpdater(_databaseSettingsSource);
        return StartupServiceStartResult.Initialized;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _globalAppSettings.SetSourceUpdater(null);
        await _databaseInitializationService.UninitializeAsync(cancellationToken).ConfigureAwait(false);
    }
}
