using Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.DatabaseVersioning;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// Creates and upgrades the schemas of every registered database updater, in registration order,
/// each database and name once, and records what changed in DatabaseUpgrades. With a lock
/// provider (several servers on one database) the work is done under the database lock.
/// </summary>
public class DatabaseInitializationService
{
    private readonly IEnumerable<IDatabaseUpdater> _updaters;
    private readonly DatabaseUpgrades _databaseUpgrades;
    private readonly IDatabaseLockProvider? _lockProvider;

    public DatabaseInitializationService(IEnumerable<IDatabaseUpdater> updaters, DatabaseUpgrades databaseUpgrades, IEnumerable<IDatabaseLockProvider> lockProviders)
    {
        _updaters = updaters;
        _databaseUpgrades = databaseUpgrades;
        _lockProvider = lockProviders.FirstOrDefault();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var updaters = GetUpdaters();
        if (updaters.Length == 0)
            throw new InvalidOperationException("No database is configured: no storage plugin registered a database updater.");

        var databaseLock = _lockProvider != null && updaters[0] is SqlDatabaseUpdater sqlDatabaseUpdater
            ? await sqlDatabaseUpdater.LockAsync(_lockProvider, cancellationToken).ConfigureAwait(false)
            : null;
        try
        {
            foreach (var updater in updaters)
                _databaseUpgrades.Add(await updater.UpdateAsync(cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            if (databaseLock != null)
                await databaseLock.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The stored versions against this server's, without changing anything.
    /// </summary>
    public async Task<DatabaseVersionCheckResult[]> CheckAsync(CancellationToken cancellationToken = default)
    {
        var results = new List<DatabaseVersionCheckResult>();
        foreach (var updater in GetUpdaters())
            results.Add(await updater.CheckAsync(cancellationToken).ConfigureAwait(false));
        return results.ToArray();
    }

    /// <summary>
    /// Closes the connection pools the databases opened.
    /// </summary>
    public async Task UninitializeAsync(CancellationToken cancellationToken = default)
    {
        foreach (var updater in GetUpdaters())
            await updater.CloseConnectionPoolAsync(cancellationToken).ConfigureAwait(false);
    }

    private IDatabaseUpdater[] GetUpdaters()
    {
        return _updaters
            .DistinctBy(u => (u.ConnectionInfoKey, u.DatabaseName))
            .ToArray();
    }
}
