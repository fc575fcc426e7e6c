using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// Keeps one connection pool and one database object per connection info.
/// </summary>
public class SqlDatabaseProviderWithConnectionPool<TDatabase> : IDisposable
{
    private readonly Func<SqlConnectionInfo, DbConnectionPool> _createConnectionPool;
    private readonly Func<DbConnectionPool, TDatabase> _createDatabase;
    private readonly ConcurrentDictionary<SqlConnectionInfo, (DbConnectionPool Pool, TDatabase Database)> _databases = new();
    private readonly object _syncRoot = new();

    public SqlDatabaseProviderWithConnectionPool(
        Func<SqlConnectionInfo, DbConnectionPool> createConnectionPool,
        Func<DbConnectionPool, TDatabase> createDatabase)
    {
        _createConnectionPool = createConnectionPool;
        _createDatabase = createDatabase;
    }

    public TDatabase GetDatabase(SqlConnectionInfo connectionInfo)
    {
        if (_databases.TryGetValue(connectionInfo, out var existing))
            return existing.Database;
        lock (_syncRoot)
        {
            if (_databases.TryGetValue(connectionInfo, out existing))
                return existing.Database;
            var pool = _createConnectionPool(connectionInfo);
            var database = _createDatabase(pool);
            _databases[connectionInfo] = (pool, database);
            return database;
        }
    }

    /// <summary>
    /// Closes every pool; the next GetDatabase makes a new one.
    /// </summary>
    public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            foreach (var entry in _databases.Values)
                entry.Pool.Dispose();
            _databases.Clear();
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        CloseConnectionPoolAsync(CancellationToken.None).Wait();
    }
}
