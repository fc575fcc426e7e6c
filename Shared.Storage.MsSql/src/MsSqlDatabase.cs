using System.Data;
using System.Data.Common;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Shared.Storage.MsSql;

/// <summary>
/// A SQL Server database reached through an open function and a release function, so that one
/// class serves pooled and non-pooled connections.
/// </summary>
public class MsSqlDatabase : ISqlCoreDatabase
{
    private readonly Func<CancellationToken, Task<DbConnection>> _openConnectionAsync;
    private readonly Action<DbConnection> _releaseConnection;

    public string DatabaseType { get; }
    public string ConnectionInfoKey { get; }
    public int MaxActiveConnections { get; }

    public MsSqlDatabase(
        string databaseType,
        string connectionInfoKey,
        int maxActiveConnections,
        Func<CancellationToken, Task<DbConnection>> openConnectionAsync,
        Action<DbConnection> releaseConnection)
    {
        DatabaseType = databaseType;
        ConnectionInfoKey = connectionInfoKey;
        MaxActiveConnections = maxActiveConnections;
        _openConnectionAsync = openConnectionAsync;
        _releaseConnection = releaseConnection;
    }

    async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
    {
        return await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
    {
        return await StartTransactionAsync(IsolationLevel.Snapshot, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);
        return new DatabaseConnection(this, connection, DbTypeMap.GetDbType, _releaseConnection);
    }

    /// <summary>
    /// Ordinary work runs under snapshot isolation (enabled on the database by the update
    /// provider); schema updates ask for Serializable.
    /// </summary>
    public async Task<MsSqlDatabaseTransaction> StartTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken)
    {
        var transaction = await DatabaseTransactionHelper.StartTransactionAsync(
            _openConnectionAsync,
            _releaseConnection,
            c => c.BeginTransaction(isolationLevel),
            cancellationToken).ConfigureAwait(false);
        return new MsSqlDatabaseTransaction(this, transaction, _releaseConnection);
    }
}
