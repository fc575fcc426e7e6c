using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling.Sqlite;

/// <summary>
/// The SQLite choice of the setup wizard. SQLite needs no connection string (its files lie in the
/// data folder), so the choice writes database.provider and switches setup over to the database,
/// initialising it, as an existing database of the other providers is switched to.
/// </summary>
public class SqliteDatabaseConnectionHandler(Lazy<DatabaseConnectionHandler> databaseConnectionHandler, SettingsFileUpdater settingsFileUpdater)
{
    public Task<string> HandleSqliteDatabaseProviderSelectedAndGetNavigationUrlAsync(CancellationToken cancellationToken = default) =>
        databaseConnectionHandler.Value.HandleExistingDatabaseAndGetNavigationUrl(
            DynamicSettings.Empty.SetSqliteDatabase(),
            settingsFileUpdater.SetSqliteDatabaseAsync,
            cancellationToken);
}
