/*
 * Hands out PostgreSqlDatabase instances backed by a connection pool built from connection info,
 * and classifies PostgreSQL errors for the shared SQL layer. The pooled wrapper gets two
 * callbacks. One creates a DbConnectionPool from connection info. The other wraps that pool as a
 * database whose opener and releaser are the pool's get and release methods. A non-pooled variant
 * opens and disposes a new connection on each request.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Profiling;
using Npgsql;

namespace Shared.Storage.PostgreSql;

public class PostgreSqlDatabaseProvider : ISqlDatabaseProvider, IDisposable
{
    private readonly SqlDatabaseProviderWithConnectionPool<PostgreSqlDatabase> _databaseProviderWithConnectionPool;
    private bool _isDisposed;
    /// <summary>
    /// Serializes Dispose so the pooled wrapper is disposed once even with concurrent calls.
    /// </summary>
    private readonly object _syncRoot = new();

    public PostgreSqlDatabaseProvider()
    {
        _databaseProviderWithConnectionPool = new(
            CreateConnectionPoolFromConnectionString,
            CreateDatabaseFromConnectionPool);
    }

    public PostgreSqlDatabase GetDatabase(SqlConnectionInfo connectionInfo)
    {
        return _databaseProviderWithConnectionPool.GetDatabase(connectionInfo);
    }

    ISqlDatabase ISqlDatabaseProvider.GetDatabase(SqlConnectionInfo connectionInfo)
    {
        return GetDatabase(connectionInfo);
    }

    public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
    {
        // Exceptions not raised by the PostgreSQL server give null, meaning unclassified.
        if (!(ex is PostgresException pgEx))
            return null;

        var sqlState = pgEx.SqlState;
        // 23505 is the SQLSTATE for unique_violation; every other state is left unclassified.
        if (sqlState == "23505")
            return SqlDatabaseExceptionType.UniqueConstraintViolation;

        return null;
    }

    public string GetServerInfoSql()
    {
        return "select version()";
    }

    public PostgreSqlDatabase GetNonConnectionPooledDatabase(SqlConnectionInfo connectionInfo)
    {
        return new(
            connectionInfo.DatabaseType,
            connectionInfo.Key,
            int.MaxValue,
            async ct =>
            {
                using (Profiler.Task("PostgreSql.OpenConnection"))
                {
                    var connection = new NpgsqlConnection(connectionInfo.ConnectionString);
                    await connection.OpenAsync(ct).ConfigureAwait(false);
                    return connection;
                }
            },
            c => c.Dispose());
    }

    public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
    {
        return _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            // A second call returns here without touching the wrapper again.
            if (_isDisposed)
                return;

            _databaseProviderWithConnectionPool.Dispose();
            _isDisposed = true;
        }
    }

    private DbConnectionPool CreateConnectionPoolFromConnectionString(SqlConnectionInfo connectionInfo)
    {
        // Npgsql's own pooling is switched off so that DbConnectionPool is the only layer keeping
        // connections open.
        var builder =
            new NpgsqlConnectionStringBuilder(connectionInfo.ConnectionString) { Pooling = false };

        // Unset pool settings default to 20 connections, 1 minute idle time and 1 hour maximum
        // age.
        return new(
            () => new NpgsqlConnection(builder.ConnectionString),
            connectionInfo.ConnectionPool.MaxConnections ?? 20,
            connectionInfo.ConnectionPool.MaxConnectionIdleTime ?? TimeSpan.FromMinutes(1),
            connectionInfo.ConnectionPool.MaxConnectionAge ?? TimeSpan.FromHours(1),
            connectionInfo.ConnectionPool.Name,
            connectionInfo.Key,
            connectionInfo.DatabaseType);
    }

    private PostgreSqlDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
    {
        // The database borrows from and returns to this pool, and reports the pool's connection
        // limit.
        return new(
            connectionPool.DatabaseType,
            connectionPool.ConnectionInfoKey,
            connectionPool.MaxActiveConnections,
            connectionPool.GetConnectionAsync,
            connectionPool.ReleaseConnection);
    }
}
