using System.Data;
using System.Data.Common;

namespace Oblatix.CyveTor.Shared.Database;

/// <summary>
/// A pool of open connections. At most MaxActiveConnections are handed out at once; others wait.
/// A released connection is kept for reuse unless it is broken, older than the maximum age, or
/// the pool is closed; idle connections older than the idle time are closed on the next take.
/// </summary>
public class DbConnectionPool : IDisposable
{
    private readonly Func<DbConnection> _createConnection;
    private readonly TimeSpan _maxConnectionIdleTime;
    private readonly TimeSpan _maxConnectionAge;
    private readonly SemaphoreSlim _activeConnections;
    private readonly object _syncRoot = new();
    private readonly Stack<(DbConnection Connection, DateTime ReleasedUtc)> _idle = new();
    private readonly Dictionary<DbConnection, DateTime> _createdUtc = new();
    private bool _disposed;

    public int MaxActiveConnections { get; }
    public string? Name { get; }
    public string ConnectionInfoKey { get; }
    public string DatabaseType { get; }

    public DbConnectionPool(
        Func<DbConnection> createConnection,
        int maxActiveConnections,
        TimeSpan maxConnectionIdleTime,
        TimeSpan maxConnectionAge,
        string? name,
        string? connectionInfoKey,
        string? databaseType)
    {
        _createConnection = createConnection;
        MaxActiveConnections = maxActiveConnections;
        _maxConnectionIdleTime = maxConnectionIdleTime;
        _maxConnectionAge = maxConnectionAge;
        Name = name;
        ConnectionInfoKey = connectionInfoKey ?? "";
        DatabaseType = databaseType ?? "";
        _activeConnections = new SemaphoreSlim(maxActiveConnections, maxActiveConnections);
    }

    public async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
    {
        await _activeConnections.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = DateTime.UtcNow;
            lock (_syncRoot)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                while (_idle.TryPop(out var idle))
                {
                    if (now - idle.ReleasedUtc <= _maxConnectionIdleTime && idle.Connection.State == ConnectionState.Open)
                        return idle.Connection;
                    CloseLocked(idle.Connection);
                }
            }

            var connection = _createConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            lock (_syncRoot)
                _createdUtc[connection] = now;
            return connection;
        }
        catch
        {
            _activeConnections.Release();
            throw;
        }
    }

    public void ReleaseConnection(DbConnection connection)
    {
        lock (_syncRoot)
        {
            var created = _createdUtc.GetValueOrDefault(connection, DateTime.MinValue);
            if (_disposed || connection.State != ConnectionState.Open || DateTime.UtcNow - created > _maxConnectionAge)
                CloseLocked(connection);
            else
                _idle.Push((connection, DateTime.UtcNow));
        }
        _activeConnections.Release();
    }

    private void CloseLocked(DbConnection connection)
    {
        _createdUtc.Remove(connection);
        try
        {
            connection.Dispose();
        }
        catch
        {
            // Closing a broken connection may fail; it is dropped either way.
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            _disposed = true;
            while (_idle.TryPop(out var idle))
                CloseLocked(idle.Connection);
        }
    }
}
