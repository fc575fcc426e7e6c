using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.DatabaseRegistry;

/// <summary>
/// Named values kept in a database (schema versions, last use, locks, and whatever its users
/// keep), on a connection or transaction the caller gives.
/// </summary>
public interface IDatabaseRegistryTable
{
    /// <summary>
    /// Creates the table when it does not exist.
    /// </summary>
    Task EnsureCreatedAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken);

    Task<DatabaseRegistryRow?> GetAsync(IDatabaseQueryable queryable, string registryKey, CancellationToken cancellationToken);

    Task<DatabaseRegistryRow[]> GetByKeyStartAsync(IDatabaseQueryable queryable, string registryKeyStart, CancellationToken cancellationToken);

    /// <summary>
    /// Writes the value: creates the row when currentTimestamp is null, otherwise changes it only
    /// while its timestamp is currentTimestamp. Returns the written row, or null when the row was
    /// changed by someone else in between.
    /// </summary>
    Task<DatabaseRegistryRow?> SetAsync(IDatabaseQueryable queryable, string registryKey, string value, string? currentTimestamp, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the row while its timestamp is currentTimestamp.
    /// </summary>
    Task<bool> DeleteAsync(IDatabaseQueryable queryable, string registryKey, string currentTimestamp, CancellationToken cancellationToken);
}
