using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// The schema change of one database name in this run: FromVersion is null when the schema was
/// created now; FromVersion equals ToVersion when it was already up to date.
/// </summary>
public sealed record DatabaseUpgrade(string ConnectionInfoKey, string DatabaseName, Version? FromVersion, Version ToVersion);

/// <summary>
/// The schema changes made by the database initialisation of this process.
/// </summary>
public class DatabaseUpgrades
{
    private readonly ConcurrentDictionary<(string, string), DatabaseUpgrade> _upgrades = new();

    public void Add(DatabaseUpgrade upgrade)
    {
        _upgrades[(upgrade.ConnectionInfoKey, upgrade.DatabaseName)] = upgrade;
    }

    /// <summary>
    /// Throws when that database was not initialised in this process.
    /// </summary>
    public DatabaseUpgrade Get(string connectionInfoKey, string databaseName)
    {
        return _upgrades.TryGetValue((connectionInfoKey, databaseName), out var upgrade)
            ? upgrade
            : throw new InvalidOperationException($"Database {databaseName} ({connectionInfoKey}) has not been initialized");
    }

    public DatabaseUpgrade[] GetAll() => _upgrades.Values.ToArray();
}
