/*
 * Presents a pair of delegates, one that opens a connection and one that releases it, as a
 * PostgreSQL database for the shared SQL layer. Connections and transactions created here carry
 * the release delegate. Whoever supplied the opener, a pool or a plain open-and-dispose pair,
 * therefore decides how they are given back. The explicit interface members only forward to the
 * typed public methods.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Shared.Storage.PostgreSql;

public class PostgreSqlDatabase : ISqlCoreDatabase
{
    private readonly Func<CancellationToken, Task<DbConnection>> _openConnectionAsync;
    private readonly Action<DbConnection> _releaseConnection;

    public string DatabaseType { get; }
    public string ConnectionInfoKey { get; }
    public int MaxActiveConnections { get; }

    public PostgreSqlDatabase(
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

    /// <summary>
    /// No lock is taken: Disposable.Empty has nothing to release, so long-running queries are not
    /// limited here.
    /// </summary>
    public Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult<IDisposable>(Disposable.Empty);
    }

    async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
    {
        return await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
    {
        return await StartTransactionAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<DatabaseConnection> OpenConnectionAsync(
        CancellationToken cancellationToken)
    {
        var connection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);
        // DbTypeMap.GetDbType supplies the parameter type mapping, and the release delegate is
        // passed on to the connection.
        return new(
            this,
            connection,
            DbTypeMap.GetDbType,
            _releaseConnection);
    }

    public async Task<PostgreSqlDatabaseTransaction> StartTransactionAsync(
        CancellationToken cancellationToken)
    {
        // The helper gets the opener, the releaser and a callback that begins a RepeatableRead
        // transaction on the opened connection.
        var transaction = await DatabaseTransactionHelper.StartTransactionAsync(
            _openConnectionAsync,
            _releaseConnection,
            c => c.BeginTransaction(System.Data.IsolationLevel.RepeatableRead),
            cancellationToken).ConfigureAwait(false);

        // Wrapping in the PostgreSQL transaction gives it the COPY-based multi-row insert.
        return new(this, transaction, _releaseConnection);
    }
}
