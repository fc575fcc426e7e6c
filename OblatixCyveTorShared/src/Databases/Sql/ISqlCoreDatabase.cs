namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// The core database, which may hold back long-running queries so they do not take every
/// connection.
/// </summary>
public interface ISqlCoreDatabase : ISqlDatabase
{
    Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
