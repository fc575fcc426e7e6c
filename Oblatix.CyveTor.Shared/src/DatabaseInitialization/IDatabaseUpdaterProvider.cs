using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DatabaseVersioning;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// Schema updates of one database on one kind of server.
/// </summary>
public interface IDatabaseUpdaterProvider
{
    string ConnectionInfoKey { get; }

    /// <summary>
    /// For messages: server and database.
    /// </summary>
    string DatabaseName { get; }

    IDatabaseConnection OpenConnection();

    Task CloseConnectionPoolAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Begins the update transaction.
    /// </summary>
    IDatabaseQueryable StartUpdate();

    void CommitUpdate(IDatabaseQueryable queryable);

    /// <summary>
    /// Null when the database is sound, otherwise what is wrong.
    /// </summary>
    string? CheckDatabaseForErrors();

    void CreateDatabase();

    DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow? latestVersionRow, DatabaseLastUseRow? lastUseRow, ISqlDatabaseVersionUpdater[] updaters);

    ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow? latestVersionRow, DatabaseLastUseRow? lastUseRow, ISqlDatabaseVersionUpdater[] updaters);
}
