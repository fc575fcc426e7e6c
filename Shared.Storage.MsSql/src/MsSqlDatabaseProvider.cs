using Microsoft.Data.SqlClient;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Shared.Storage.MsSql;

public class MsSqlDatabaseProvider : ISqlDatabaseProvider, IDisposable
{
    private readonly SqlDatabaseProviderWithConnectionPool<MsSqlDatabase> _databaseProviderWithConnectionPool;

    public MsSqlDatabaseProvider()
    {
        _databaseProviderWithConnectionPool = new(CreateConnectionPool, CreateDatabaseFromConnectionPool);
    }

    public MsSqlDatabase GetDatabase(SqlConnectionInfo connectionInfo)
    {
        return _databaseProviderWithConnectionPool.GetDatabase(connectionInfo);
    }

    ISqlDatabase ISqlDatabaseProvider.GetDatabase(SqlConnectionInfo connectionInfo)
    {
        return GetDatabase(connectionInfo);
    }

    /// <summary>
    /// 2601 and 2627 are SQL Server's duplicate key errors.
    /// </summary>
    public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
    {
        return ex is SqlException { Number: 2601 or 2627 } ? SqlDatabaseExceptionType.UniqueConstraintViolation : null;
    }

    /// <summary>
    /// Each open makes a new physical connection and each release closes it.
    /// </summary>
    public MsSqlDatabase GetNonConnectionPooledDatabase(SqlConnectionInfo connectionInfo)
    {
        var connectionString = new SqlConnectionStringBuilder(connectionInfo.ConnectionString) { Pooling = false }.ConnectionString;
        return new MsSqlDatabase(
            connectionInfo.DatabaseType ?? "",
            connectionInfo.Key ?? "",
            int.MaxValue,
            async ct =>
            {
                var connection = new SqlConnection(connectionString);
                await connection.OpenAsync(ct).ConfigureAwait(false);
                return connection;
            },
            c => c.Dispose());
    }

    public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
    {
        return _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);
    }

    public void Dispose()
    {
        _databaseProviderWithConnectionPool.Dispose();
    }

    private static DbConnectionPool CreateConnectionPool(SqlConnectionInfo connectionInfo)
    {
        // SqlClient's own pooling is off; DbConnectionPool keeps the connections.
        var connectionString = new SqlConnectionStringBuilder(connectionInfo.ConnectionString) { Pooling = false }.ConnectionString;
        return new DbConnectionPool(
            () => new SqlConnection(connectionString),
            connectionInfo.ConnectionPool.MaxConnections ?? 20,
            connectionInfo.ConnectionPool.MaxConnectionIdleTime ?? TimeSpan.FromMinutes(1),
            connectionInfo.ConnectionPool.MaxConnectionAge ?? TimeSpan.FromHours(1),
            connectionInfo.ConnectionPool.Name,
            connectionInfo.Key,
            connectionInfo.DatabaseType);
    }

    private static MsSqlDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
    {
        return new MsSqlDatabase(
            connectionPool.DatabaseType,
            connectionPool.ConnectionInfoKey,
            connectionPool.MaxActiveConnections,
            connectionPool.GetConnectionAsync,
            connectionPool.ReleaseConnection);
    }
}
