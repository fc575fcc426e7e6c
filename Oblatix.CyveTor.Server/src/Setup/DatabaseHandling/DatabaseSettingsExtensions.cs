using Oblatix.CyveTor.Server.Setup.DatabaseHandling.MsSql;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling.PostgreSql;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// The database settings of a setup choice: "database.provider", "database.connectionString" (the
/// core database) and "reporting.database.connectionString" (the reports database), in memory
/// or in the settings file.
/// </summary>
public static class DatabaseSettingsExtensions
{
    public static DynamicSettings SetPostgreSqlDatabase(this DynamicSettings settings, DatabaseSetupConnectionInfo connectionInfo) =>
        settings.SetDatabase("PostgreSql", connectionInfo,
            d => PostgreSqlSetupDatabaseProvider.CreateConnectionString(connectionInfo.ServerName, connectionInfo.Username, connectionInfo.Password, d));

    public static DynamicSettings SetMsSqlDatabase(this DynamicSettings settings, DatabaseSetupConnectionInfo connectionInfo) =>
        settings.SetDatabase("MsSql", connectionInfo,
            d => MsSqlSetupDatabaseProvider.CreateConnectionString(connectionInfo.ServerName, connectionInfo.Username, connectionInfo.Password, d));

    /// <summary>
    /// SQLite takes no connection strings: the ones of another provider are cleared.
    /// </summary>
    public static DynamicSettings SetSqliteDatabase(this DynamicSettings settings) =>
        settings
            .Update("database.provider", "SQLite")
            .Update("database.connectionString", null)
            .Update("reporting.database.connectionString", null);

    public static Task SetSqliteDatabaseAsync(this SettingsFileUpdater updater, CancellationToken cancellationToken = default) =>
        updater.SaveAsync(DynamicSettings.Empty.SetSqliteDatabase(), cancellationToken);

    public static Task SetPostgreSqlDatabaseAsync(this SettingsFileUpdater updater, DatabaseSetupConnectionInfo connectionInfo, CancellationToken cancellationToken = default) =>
        updater.SaveAsync(DynamicSettings.Empty.SetPostgreSqlDatabase(connectionInfo), cancellationToken);

    public static Task SetMsSqlDatabaseAsync(this SettingsFileUpdater updater, DatabaseSetupConnectionInfo connectionInfo, CancellationToken cancellationToken = default) =>
        updater.SaveAsync(DynamicSettings.Empty.SetMsSqlDatabase(connectionInfo), cancellationToken);

    private static DynamicSettings SetDatabase(this DynamicSettings settings, string provider, DatabaseSetupConnectionInfo connectionInfo, Func<string, string> createConnectionString) =>
        settings
            .Update("database.provider", provider)
            .Update("database.connectionString", createConnectionString(connectionInfo.CoreDatabaseName))
            .Update("reporting.database.connectionString", createConnectionString(connectionInfo.ReportsDatabaseName));

    private static async Task SaveAsync(this SettingsFileUpdater updater, DynamicSettings databaseSettings, CancellationToken cancellationToken)
    {
        using var settingsUpdater = await updater.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
        foreach (var (path, value) in databaseSettings.EnumerateLeaves())
            settingsUpdater.Update(path, value);
        await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
