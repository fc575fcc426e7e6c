using System.Data;
using System.Data.Common;
using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// A transaction on its own connection. Disposing it rolls back what was not committed and gives
/// the connection back.
/// </summary>
public class DatabaseTransaction : IDatabaseTransaction
{
    private readonly DbTransaction _transaction;
    private readonly Func<object?, DbType?> _getDbType;
    private readonly Action<DbConnection> _releaseConnection;
    private bool _completed;
    private bool _disposed;

    public ISqlDatabase Database { get; }

    protected DbConnection Connection { get; }

    /// <summary>
    /// Rows per insert statement in InsertRowsAsync.
    /// </summary>
    protected virtual int MaxInsertBatchSize => 100;

    public DatabaseTransaction(ISqlDatabase database, DbTransaction transaction, Func<object?, DbType?> getDbType, Action<DbConnection> releaseConnection)
    {
        Database = database;
        _transaction = transaction;
        Connection = transaction.Connection ?? throw new ArgumentException("Transaction has no connection", nameof(transaction));
        _getDbType = getDbType;
        _releaseConnection = releaseConnection;
    }

    public Task<int> ExecuteNonQueryAsync(string sql, IEnumerable<DbQueryParameter>? parameters, CancellationToken cancellationToken)
        => DatabaseCommands.ExecuteNonQueryAsync(Connection, _transaction, _getDbType, sql, parameters, cancellationToken);

    public Task<object?> ExecuteScalarAsync(string sql, IEnumerable<DbQueryParameter>? parameters, CancellationToken cancellationToken)
        => DatabaseCommands.ExecuteScalarAsync(Connection, _transaction, _getDbType, sql, parameters, cancellationToken);

    public Task<T[]> QueryAsync<T>(string sql, IEnumerable<DbQueryParameter>? parameters, Func<DbDataReader, T> readRow, CancellationToken cancellationToken)
        => DatabaseCommands.QueryAsync(Connection, _transaction, _getDbType, sql, parameters, readRow, cancellationToken);

    public virtual Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
        => DatabaseCommands.InsertRowsAsync(Connection, _transaction, _getDbType, table, rows, MaxInsertBatchSize, cancellationToken);

    public void Commit()
    {
        _transaction.Commit();
        _completed = true;
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await _transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        _completed = true;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            if (!_completed)
                _transaction.Rollback();
        }
        catch
        {
            // A broken connection cannot roll back; the server drops the transaction with it.
        }
        finally
        {
            _transaction.Dispose();
            _releaseConnection(Connection);
        }
    }
}
