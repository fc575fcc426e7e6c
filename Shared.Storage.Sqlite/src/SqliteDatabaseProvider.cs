using System;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Profiling;
using Microsoft.Data.Sqlite;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;

namespace Shared.Storage.Sqlite;

public class SqliteDatabaseProvider : ISqlDatabaseProvider, IDisposable
{
    /// <summary>
    /// Keyed by connection info. Each connection info maps to one pool and one database.
    /// </summary>
    private readonly SqlDatabaseProviderWithConnectionPool<SqliteDatabase> _databaseProviderWithConnectionPool;
    private bool _isDisposed;
    private readonly object _syncRoot = new();

    /// <summary>
    /// The server loads this plugin from its folder (Plugins/Storage.Sqlite), where the native
    /// SQLite library of each platform lies under runtimes/; the plugin's deps.json tells which
    /// one is this platform's.
    /// </summary>
    static SqliteDatabaseProvider()
    {
        var resolver = new AssemblyDependencyResolver(typeof(SqliteDatabaseProvider).Assembly.Location);
        NativeLibrary.SetDllImportResolver(
            typeof(SQLitePCL.SQLite3Provider_e_sqlite3).Assembly,
            (name, _, _) => resolver.ResolveUnmanagedDllToPath(name) is { } path ? NativeLibrary.Load(path) : IntPtr.Zero);
    }

    public SqliteDatabaseProvider()
    {
        _databaseProviderWithConnectionPool = new(
            CreateConnectionPoolFromConnectionString,
            CreateDatabaseFromConnectionPool);
    }

    public SqliteDatabase GetDatabase(SqlConnectionInfo connectionInfo)
    {
        return _databaseProviderWithConnectionPool.GetDatabase(connectionInfo);
    }

    ISqlDatabase ISqlDatabaseProvider.GetDatabase(SqlConnectionInfo connectionInfo)
    {
        return GetDatabase(connectionInfo);
    }

    public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
    {
        // Returns null for other exceptions and for any other error code, so callers treat those as
        // unclassified. 2067 and 1555 are SQLite's SQLITE_CONSTRAINT_UNIQUE and _PRIMARYKEY.
        if (ex is SqliteException { SqliteExtendedErrorCode: 2067 or 1555 })
            return SqlDatabaseExceptionType.UniqueConstraintViolation;

        return null;
    }

    /// <summary>
    /// Each open creates a new physical connection and each release disposes it. The active
    /// connection limit is int.MaxValue, so it is effectively unbounded.
    /// </summary>
    public SqliteDatabase GetNonConnectionPooledDatabase(SqlConnectionInfo connectionInfo)
    {
        return new(
            connectionInfo.DatabaseType,
            connectionInfo.Key,
            int.MaxValue,
            async ct =>
            {
                using (Profiler.Task("Sqlite.OpenConnection"))
                {
                    var connection = new SqliteConnection(connectionInfo.ConnectionString);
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

    /// <summary>
    /// Locked and flagged so concurrent or repeated Dispose calls dispose the pool only once.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_isDisposed)
                return;

            _databaseProviderWithConnectionPool.Dispose();
            _isDisposed = true;
        }
    }

    /// <summary>
    /// The connection of a database type from the settings. Without a connection string the
    /// database is the file "{DatabaseType}.db" in the data folder (paths.dataDir): Core.db, and
    /// Reporting.db for the activity reports.
    /// </summary>
    public static SqlConnectionInfo GetConnectionInfo(IGlobalAppSettingsSnapshot appSettingsSnapshot, string databaseType)
    {
        var connectionInfo = appSettingsSnapshot.GetConnectionInfo(databaseType);
        if (!string.IsNullOrEmpty(connectionInfo.ConnectionString))
            return connectionInfo;
        var dataSource = Path.Combine(appSettingsSnapshot.DataDir(), databaseType + ".db");
        return connectionInfo with { ConnectionString = new SqliteConnectionStringBuilder { DataSource = dataSource }.ConnectionString };
    }

    private DbConnectionPool CreateConnectionPoolFromConnectionString(SqlConnectionInfo connectionInfo)
    {
        // Microsoft.Data.Sqlite's own pooling is turned off because DbConnectionPool does the
        // pooling. Both layers pooling together would keep connections out of this pool's limits.
        var builder =
            new SqliteConnectionStringBuilder(connectionInfo.ConnectionString) { Pooling = false };

        // Defaults when the settings leave them unset: 20 connections, idle for up to 1 minute,
        // and a maximum age of 1 hour.
        return new(
            () => new SqliteConnection(builder.ConnectionString),
            connectionInfo.ConnectionPool.MaxConnections ?? 20,
            connectionInfo.ConnectionPool.MaxConnectionIdleTime ?? TimeSpan.FromMinutes(1),
            connectionInfo.ConnectionPool.MaxConnectionAge ?? TimeSpan.FromHours(1),
            connectionInfo.ConnectionPool.Name,
            connectionInfo.Key,
            connectionInfo.DatabaseType);
    }

    private SqliteDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
    {
        return new(
            connectionPool.DatabaseType,
            connectionPool.ConnectionInfoKey,
            connectionPool.MaxActiveConnections,
            connectionPool.GetConnectionAsync,
            connectionPool.ReleaseConnection);
    }
}
