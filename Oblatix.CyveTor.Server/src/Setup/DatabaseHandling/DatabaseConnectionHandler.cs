/*
 * Runs the setup wizard's database steps and turns each outcome into a navigation URL, or null
 * when no navigation is needed. ConnectOrGetNavigationUrlAsync reads the state of the configured
 * database and either initializes the shared setup provider or sends the user to provider
 * selection or an error page. The Handle methods create a new MsSql or PostgreSql database, or
 * switch to an existing one: they uninitialize the setup provider, rewrite the settings file and
 * initialize again. Each method that changes state holds the initializer's public lock for its
 * whole run, and translated progress messages go to the loading-context observer.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling.MsSql;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling.PostgreSql;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling.Sqlite;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared;
using System.Net;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public class DatabaseConnectionHandler(
    DatabaseServiceProviderFactory databaseServiceProviderFactory,
    ISetupDatabaseServiceProvider setupDatabaseServiceProvider,
    ISetupDatabaseServiceProviderInitializer setupDatabaseServiceProviderInitializer,
    SettingsFileUpdater settingsFileUpdater,
    SqliteDatabaseConnectionHandler sqliteDatabaseConnectionHandler,
    DatabaseStateReader databaseStateReader,
    TranslationCache translationCache,
    IObserver<LoadingContextChanged> loadingContextObserver)
{
    private readonly DatabaseServiceProviderFactory _databaseServiceProviderFactory = databaseServiceProviderFactory;
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
    private readonly ISetupDatabaseServiceProviderInitializer _setupDatabaseServiceProviderInitializer = setupDatabaseServiceProviderInitializer;
    private readonly SettingsFileUpdater _settingsFileUpdater = settingsFileUpdater;
    private readonly SqliteDatabaseConnectionHandler _sqliteDatabaseConnectionHandler = sqliteDatabaseConnectionHandler;
    private readonly DatabaseStateReader _databaseStateReader = databaseStateReader;
    private readonly TranslationCache _translationCache = translationCache;
    private readonly IObserver<LoadingContextChanged> _loadingContextObserver = loadingContextObserver;

    public async Task<string?> ConnectOrGetNavigationUrlAsync(CancellationToken cancellationToken = default)
    {
        // Holding the lock means two concurrent requests cannot both see an uninitialized provider
        // and both call InitializeAsync, which would throw for the second.
        using var _ = await _setupDatabaseServiceProviderInitializer.LockAsync(cancellationToken).ConfigureAwait(false);
        if (_setupDatabaseServiceProvider.IsInitialized)
        {
            return null;
        }

        try
        {
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
            // Passes no explicit settings, unlike the existing-database path, which passes the
            // candidate settings.
            var databaseState = await _databaseStateReader.GetAsync(null, cancellationToken).ConfigureAwait(false);
            switch (databaseState)
            {
                case DatabaseState.UpToDate:
                // Both states take the same path; UpgradeNeeded gets no separate handling here and
                // goes through the initializer's DatabaseInitializationService like UpToDate.
                case DatabaseState.UpgradeNeeded:
                    _loadingContextObserver.OnNext(new LoadingContextChanged(translation.Mapper["setup.initializingDb"]));
                    // The delay is cancellable; a cancelled token throws here, and the catch below
                    // turns that into an error URL before initialization is attempted.
                    await Task.Delay(1000, cancellationToken);
                    await _setupDatabaseServiceProviderInitializer.InitializeAsync(cancellationToken).ConfigureAwait(false);
                    return null;

                case DatabaseState.NotConfigured:
                    return Urls.DatabaseProviders("");

                case DatabaseState.IncompatibleVersion:
                    return Urls.Error(translation.Mapper["setup.incompatibleDbVersion"], WebUtility.UrlEncode(Urls.ConnectionStrings("")));
            
                default:
                    // Because this is thrown inside the try, an unknown state also ends as an
                    // error URL rather than an exception.
                    throw new ArgumentOutOfRangeException(nameof(databaseState), databaseState, "Unknown database action");
            }
        }
        catch (Exception e)
        {
            // Every failure, including initialization errors, becomes an error URL that carries
            // the raw exception message and the encoded connection-strings page URL.
            return Urls.Error(e.Message, WebUtility.UrlEncode(Urls.ConnectionStrings("")));
        }
    }

    public async Task<string> HandleDatabaseProviderSelectedAndGetNavigationUrlAsync(
        string databaseProvider, bool createNewDatabase, CancellationToken cancellationToken = default)
    {
        // Exact, case-sensitive match on "SQLite"; every other name goes to the admin-credentials
        // page when a new database is wanted, otherwise to the database-settings page.
        if (databaseProvider == "SQLite")
            return
                await _sqliteDatabaseConnectionHandler.HandleSqliteDatabaseProviderSelectedAndGetNavigationUrlAsync(
                    cancellationToken).ConfigureAwait(false);

        return createNewDatabase
            ? Urls.DatabaseAdministratorCredentials("")
            : Urls.DatabaseSettings("", false);
    }

    public async Task<string> HandleCreateDatabaseAndGetNavigationUrl(
        DatabaseSetupConnectionInfo connectionInfo,
        string adminUsername, string adminPassword,
        CancellationToken cancellationToken = default)
    {
        // The lock spans creation, the settings change and re-initialization, so no other handler
        // can switch databases in between.
        using var _ = await _setupDatabaseServiceProviderInitializer.LockAsync(cancellationToken).ConfigureAwait(false);
        
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        _loadingContextObserver.OnNext(new LoadingContextChanged(translation.Mapper.GetValueOrDefault("setup.creatingDb")));

        var databaseSettings = CreateDatabaseSettings(connectionInfo);

        // A temporary provider built only from the new connection info, used just to create the
        // database and disposed at the end of the method; it is separate from the shared setup
        // provider.
        using var databaseServiceProvider = _databaseServiceProviderFactory.Create(databaseSettings);
        
        var databaseSetupService = databaseServiceProvider.GetRequiredService<DatabaseSetupService>();
        // Runs before the current provider or the settings file is touched, so if creation fails
        // the existing connection and settings stay as they were.
        await databaseSetupService.CreateDatabaseAsync(connectionInfo, adminUsername, adminPassword,
            cancellationToken).ConfigureAwait(false);
        _loadingContextObserver.OnNext(new LoadingContextChanged(translation.Mapper.GetValueOrDefault("setup.initializingDb")));
        // First uninitialize, then update the settings file
        await _setupDatabaseServiceProviderInitializer.UninitializeAsync(cancellationToken).ConfigureAwait(false);
        await UpdateSettingsFileAsync(connectionInfo, cancellationToken).ConfigureAwait(false);
        await Task.Delay(1000, cancellationToken);
        // This succeeds only because of the uninitialize above; if it fails, the setup provider
        // stays uninitialized while the settings file already points at the new database.
        await _setupDatabaseServiceProviderInitializer
            .InitializeAsync(cancellationToken)
            .ConfigureAwait(false);

        return Urls.Index();
    }

    public async Task<string> HandleExistingDatabaseAndGetNavigationUrl(
        DatabaseSetupConnectionInfo connectionInfo, CancellationToken cancellationToken = default)
    {
        // Throws InvalidOperationException for any provider other than MsSql or PostgreSql, before
        // any lock is taken.
        var databaseSettings = CreateDatabaseSettings(connectionInfo);
        // The settings-file write is passed in as a delegate, so the overload runs it only after
        // the state check passes and after the current database is uninitialized.
        return await HandleExistingDatabaseAndGetNavigationUrl(databaseSettings,
                    ct => UpdateSettingsFileAsync(connectionInfo, ct), cancellationToken)
            .ConfigureAwait(false);
    }
    
    public async Task<string> HandleExistingDatabaseAndGetNavigationUrl(
        DynamicSettings databaseSettings, Func<CancellationToken, Task> updateSettingsFileAsync,
        CancellationToken cancellationToken = default)
    {
        using var _ = await _setupDatabaseServiceProviderInitializer.LockAsync(cancellationToken).ConfigureAwait(false);
        
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        
        // Reads the state of the candidate database described by databaseSettings, not the one
        // currently configured.
        var databaseState = await _databaseStateReader.GetAsync(databaseSettings, cancellationToken).ConfigureAwait(false);
        
        switch (databaseState)
        {
            // There is no NotConfigured case here; that state falls to default and throws.
            case DatabaseState.UpToDate:
            case DatabaseState.UpgradeNeeded:
                // Uninitialize current database
                await _setupDatabaseServiceProviderInitializer.UninitializeAsync(cancellationToken).ConfigureAwait(false);
                _loadingContextObserver.OnNext(new LoadingContextChanged(translation.Mapper.GetValueOrDefault("setup.initializingDb")));
                // Update settings file
                await updateSettingsFileAsync(cancellationToken).ConfigureAwait(false);
                // Initialize new database
                await Task.Delay(1000, cancellationToken);
                await _setupDatabaseServiceProviderInitializer.InitializeAsync(cancellationToken).ConfigureAwait(false);
                return Urls.Index();

            case DatabaseState.IncompatibleVersion:
                // Thrown before anything is uninitialized, so the current connection and settings
                // file remain in place.
                throw new UserDisplayException("setup.incompatibleDbVersion");
            
            default:
                throw new ArgumentOutOfRangeException(nameof(databaseState), databaseState,
                    $"Unknown database state: {databaseState}");
        }
    }

    /// <summary>
    /// Builds in-memory settings for the chosen provider, starting from DynamicSettings.Empty; the
    /// names must match exactly the ones UpdateSettingsFileAsync accepts.
    /// </summary>
    private DynamicSettings CreateDatabaseSettings(DatabaseSetupConnectionInfo connectionInfo)
    {
        switch (connectionInfo.DatabaseProvider)
        {
            case "MsSql":
                return DynamicSettings.Empty
                    .SetMsSqlDatabase(connectionInfo);

            case "PostgreSql":
                return DynamicSettings.Empty
                    .SetPostgreSqlDatabase(connectionInfo);
        }

        throw new InvalidOperationException("Invalid database provider: " + connectionInfo.DatabaseProvider);
    }

    /// <summary>
    /// Writes the same connection info to the persisted settings file, using the same provider
    /// names and the same failure for any other name.
    /// </summary>
    private async Task UpdateSettingsFileAsync(
        DatabaseSetupConnectionInfo connectionInfo,
        CancellationToken cancellationToken)
    {
        switch (connectionInfo.DatabaseProvider)
        {
            case "MsSql":
                await _settingsFileUpdater.SetMsSqlDatabaseAsync(connectionInfo, cancellationToken)
                    .ConfigureAwait(false);
                break;

            case "PostgreSql":
                await _settingsFileUpdater.SetPostgreSqlDatabaseAsync(connectionInfo, cancellationToken)
                    .ConfigureAwait(false);
                break;

            default:
                throw new InvalidOperationException("Invalid database provider: " + connectionInfo.DatabaseProvider);
        }
    }
}
