using System.Data;
using System.Data.Common;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// An open connection without a transaction; each statement commits on its own.
/// </summary>
public class DatabaseConnection : IDatabaseConnection
{
    private readonly Func<object?, DbType?> _getDbType;
    private readonly Action<DbConnection> _releaseConnection;
    private bool _disposed;

    public ISqlDatabase Database { get; }

    protected DbConnection Connection { get; }

    /// <summary>
    /// Rows per insert statement in InsertRowsAsync.
    /// </summary>
    protected virtual int MaxInsertBatchSize => 100;

    public DatabaseConnection(ISqlDatabase database, DbConnection connection, Func<object?, DbType?> getDbType, Action<DbConnection> releaseConnection)
    {
        Database = database;
        Connection = connection;
        _getDbType = getDbType;
        _releaseConnection = releaseConnection;
    }

    public Task<int> ExecuteNonQueryAsync(string sql, IEnumerable<DbQueryParameter>? parameters, CancellationToken cancellationToken)
        => DatabaseCommands.ExecuteNonQueryAsync(Connection, null, _getDbType, sql, parameters, cancellationToken);

    public Task<object?> ExecuteScalarAsync(string sql, IEnumerable<DbQueryParameter>? parameters, CancellationToken cancellationToken)
        => DatabaseCommands.ExecuteScalarAsync(Connection, null, _getDbType, sql, parameters, cancellationToken);

    public Task<T[]> QueryAsync<T>(string sql, IEnumerable<DbQueryParameter>? parameters, Func<DbDataReader, T> readRow, CancellationToken cancellationToken)
        => DatabaseCommands.QueryAsync(Connection, null, _getDbType, sql, parameters, readRow, cancellationToken);

    public virtual Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
        => DatabaseCommands.InsertRowsAsync(Connection, null, _getDbType, table, rows, MaxInsertBatchSize, cancellationToken);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _releaseConnection(Connection);
    }
}
