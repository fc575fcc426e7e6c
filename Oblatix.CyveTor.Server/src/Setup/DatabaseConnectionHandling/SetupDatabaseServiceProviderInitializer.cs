/*
 * Keeps one database-backed service provider for setup and exposes it through GetService only
 * after InitializeAsync has fully succeeded. InitializeAsync builds a provider from the factory,
 * then initializes the database, configures the document database, refreshes the database settings
 * source and attaches it to GlobalAppSettings, and migrates default settings. Only after all of
 * that does it publish the provider; any failure undoes the database initialization and disposes
 * the provider. UninitializeAsync reverses the process and drops the provider. A private lock
 * keeps the two state changes apart, while a separate public lock is handed to callers so they can
 * hold one critical section across several calls.
 */
using Oblatix.CyveTor.Server.Settings.Migrations;
using Oblatix.CyveTor.Server.Setup.Pages;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

public class SetupDatabaseServiceProviderInitializer(
    DatabaseServiceProviderFactory databaseServiceProviderFactory)
    : ISetupDatabaseServiceProviderInitializer
{
    /// <summary>
    /// True only after every step of InitializeAsync has completed, because the field is assigned
    /// last.
    /// </summary>
    public bool IsInitialized => _serviceProvider != null;

    private readonly DatabaseServiceProviderFactory _databaseServiceProviderFactory = databaseServiceProviderFactory;
    private IServiceProvider? _serviceProvider = null;
    /// <summary>
    /// Never taken by this class itself; callers hold it through LockAsync, and because it is a
    /// different lock from the private one, they can still call InitializeAsync or
    /// UninitializeAsync while holding it.
    /// </summary>
    private readonly AsyncLock _publicAsyncLock = new AsyncLock();
    /// <summary>
    /// Serializes InitializeAsync and UninitializeAsync so that the check of IsInitialized and the
    /// change to it happen as one step.
    /// </summary>
    private readonly AsyncLock _privateAsyncLock = new AsyncLock();

    public object? GetService(Type serviceType)
    {
        // Throws before initialization instead of returning null, so GetRequiredService callers
        // see a clear cause.
        return (_serviceProvider ??
                throw new InvalidOperationException("Database service provider not initialized"))
            .GetService(serviceType);
    }


    public Task<IDisposable> LockAsync(
        CancellationToken cancellationToken = default)
    {
        return _publicAsyncLock.LockAsync(cancellationToken);
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        using var _ = await _privateAsyncLock.LockAsync(cancellationToken).ConfigureAwait(false);
        // A second InitializeAsync without an UninitializeAsync in between throws, so switching
        // databases must uninitialize first.
        if (IsInitialized)
        {
            throw new InvalidOperationException("Already initialized");
        }

        var databaseServiceProvider = _databaseServiceProviderFactory.Create();
        try
        {
            var databaseInitializationService = databaseServiceProvider.GetRequiredService<DatabaseInitializationService>();
            // The inner try undoes the database initialization when a later step fails; the outer
            // catch then disposes the provider, including when resolving
            // DatabaseInitializationService itself fails.
            try
            {
                await databaseInitializationService.InitializeAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                
                databaseServiceProvider.GetRequiredService<DocumentDatabaseConfigurator>().EnsureConfigured();
                var settingsSource = databaseServiceProvider.GetRequiredService<DatabaseSettingsSource>();
                await settingsSource.RefreshAsync(cancellationToken).ConfigureAwait(false);
                databaseServiceProvider.GetRequiredService<GlobalAppSettings>().SetSourceUpdater(settingsSource);
                // A database made here gets the default settings (client settings, work time) that
                // the server's start writes only into the database it initialises itself.
                await databaseServiceProvider.GetRequiredService<DefaultSettingsMigrationService>().MigrateAsync(cancellationToken).ConfigureAwait(false);

                // Published last, so a failure in any step above leaves IsInitialized false.
                _serviceProvider = databaseServiceProvider;
            }
            catch
            {
                await databaseInitializationService.UninitializeAsync(cancellationToken).ConfigureAwait(false);
                throw;
            }
        }
        catch
        {
            databaseServiceProvider.Dispose();
            throw;
        }
    }

    public async Task UninitializeAsync(CancellationToken cancellationToken)
    {
        using var _ = await _privateAsyncLock.LockAsync(cancellationToken).ConfigureAwait(false);
        if (!IsInitialized)
        {
            // Calling this when nothing is initialized does nothing, so it is safe to call before
            // any InitializeAsync.
            return;
        }

        // Resolved through this class's own GetService, so it comes from the currently published
        // provider.
        var databaseInitializationService = this.GetRequiredService<DatabaseInitializationService>();
        await databaseInitializationService.UninitializeAsync(cancellationToken).ConfigureAwait(false);

        // The provider is dropped and disposed here.
        var serviceProvider = _serviceProvider;
        // The field is cleared before disposal, so GetService throws rather than reaching a
        // disposed provider.
        _serviceProvider = null;
        (serviceProvider as IDisposable)?.Dispose();
    }
}
