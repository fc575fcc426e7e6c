using System.Globalization;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;
using Oblatix.CyveTor.Shared.DatabaseRegistry;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DatabaseVersioning;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;

/// <summary>
/// Keeps a database name's schema up to date in a SQL database, with its version kept in the
/// database's registry under "DatabaseVersion.{name}" and the newest version known to the last
/// server that used it under "DatabaseLastUse.{name}".
/// </summary>
public class SqlDatabaseUpdater : IDatabaseUpdater
{
    private const string LockKey = "DatabaseLock";
    private readonly Func<SqlConnectionInfo> _getConnectionInfo;
    private readonly ISqlDatabaseUpdaterProviderFactory _providerFactory;
    private readonly IDatabaseRegistryTable _registryTable;
    private readonly ISqlDatabaseVersionUpdater[] _updaters;
    private IDatabaseUpdaterProvider? _provider;

    public string DatabaseName { get; }

    public string ConnectionInfoKey => Provider.ConnectionInfoKey ?? "";

    public SqlDatabaseUpdater(
        string databaseName,
        Func<SqlConnectionInfo> getConnectionInfo,
        ISqlDatabaseUpdaterProviderFactory providerFactory,
        IDatabaseRegistryTable registryTable,
        ISqlDatabaseVersionUpdater[] updaters)
    {
        DatabaseName = databaseName;
        _getConnectionInfo = getConnectionInfo;
        _providerFactory = providerFactory;
        _registryTable = registryTable;
        _updaters = updaters;
    }

    private IDatabaseUpdaterProvider Provider => _provider ??= _providerFactory.Create(_getConnectionInfo());

    private string VersionKey => "DatabaseVersion." + DatabaseName;

    private string LastUseKey => "DatabaseLastUse." + DatabaseName;

    public async Task<DatabaseVersionCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        using var connection = Provider.OpenConnection();
        await _registryTable.EnsureCreatedAsync(connection, cancellationToken).ConfigureAwait(false);
        var (versionRow, lastUseRow) = await ReadRowsAsync(connection, cancellationToken).ConfigureAwait(false);
        return Provider.CheckDatabaseVersion(versionRow, lastUseRow, _updaters);
    }

    public async Task<DatabaseUpgrade> UpdateAsync(CancellationToken cancellationToken)
    {
        var provider = Provider;
        provider.CreateDatabase();
        if (provider.CheckDatabaseForErrors() is { } error)
            throw new InvalidOperationException($"Database {provider.DatabaseName}: {error}");

        using var queryable = provider.StartUpdate();
        await _registryTable.EnsureCreatedAsync(queryable, cancellationToken).ConfigureAwait(false);
        var (versionRow, lastUseRow) = await ReadRowsAsync(queryable, cancellationToken).ConfigureAwait(false);
        var check = provider.CheckDatabaseVersion(versionRow, lastUseRow, _updaters);
        if (check.State == DatabaseVersionState.IncompatibleVersion)
            throw new InvalidOperationException(
                $"Database {provider.DatabaseName} has {DatabaseName} version {check.CurrentVersion}, newer than this server's {check.LatestVersion}.");

        foreach (var updater in provider.GetUpgraders(versionRow, lastUseRow, _updaters))
            await updater.UpgradeAsync(queryable, cancellationToken).ConfigureAwait(false);

        if (versionRow?.Version != check.LatestVersion)
            await SetAsync(queryable, VersionKey, check.LatestVersion, cancellationToken).ConfigureAwait(false);
        if (lastUseRow == null || lastUseRow.LatestKnownVersion < check.LatestVersion)
            await SetAsync(queryable, LastUseKey, check.LatestVersion, cancellationToken).ConfigureAwait(false);
        provider.CommitUpdate(queryable);

        return new DatabaseUpgrade(ConnectionInfoKey, DatabaseName, versionRow?.Version, check.LatestVersion);
    }

    public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
    {
        return _provider?.CloseConnectionPoolAsync(cancellationToken) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Takes the database lock in the registry: free, ours, or left by a dead owner; otherwise
    /// waits for it. Disposing the result frees it.
    /// </summary>
    public async Task<IAsyncDisposable> LockAsync(IDatabaseLockProvider lockProvider, CancellationToken cancellationToken)
    {
        while (true)
        {
            DatabaseRegistryRow? lockRow;
            using (var connection = Provider.OpenConnection())
            {
                await _registryTable.EnsureCreatedAsync(connection, cancellationToken).ConfigureAwait(false);
                lockRow = await _registryTable.GetAsync(connection, LockKey, cancellationToken).ConfigureAwait(false);
                if (lockRow == null
                    || lockProvider.IsLockOwnedByMe(lockRow.Value)
                    || !await lockProvider.IsLockOwnerAliveAsync(lockRow.Value, cancellationToken).ConfigureAwait(false))
                {
                    DatabaseRegistryRow? taken = null;
                    try
                    {
                        taken = await _registryTable.SetAsync(connection, LockKey, lockProvider.CreateLock(), lockRow?.Timestamp, cancellationToken).ConfigureAwait(false);
                    }
                    catch when (lockRow == null)
                    {
                        // Another server created the lock first.
                    }
                    if (taken != null)
                        return new RegistryLock(this, taken);
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<(DatabaseVersionRow?, DatabaseLastUseRow?)> ReadRowsAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        var version = await _registryTable.GetAsync(queryable, VersionKey, cancellationToken).ConfigureAwait(false);
        var lastUse = await _registryTable.GetAsync(queryable, LastUseKey, cancellationToken).ConfigureAwait(false);
        return (
            version == null ? null : new DatabaseVersionRow(DatabaseName, Version.Parse(version.Value), version.Timestamp, version.UpdatedUtcTime),
            lastUse == null ? null : new DatabaseLastUseRow(DatabaseName, Version.Parse(lastUse.Value), lastUse.Timestamp, lastUse.UpdatedUtcTime));
    }

    private async Task SetAsync(IDatabaseQueryable queryable, string key, Version version, CancellationToken cancellationToken)
    {
        var current = await _registryTable.GetAsync(queryable, key, cancellationToken).ConfigureAwait(false);
        if (await _registryTable.SetAsync(queryable, key, version.ToString(), current?.Timestamp, cancellationToken).ConfigureAwait(false) == null)
            throw new InvalidOperationException($"Registry value {key} was changed by another server");
    }

    private sealed class RegistryLock(SqlDatabaseUpdater owner, DatabaseRegistryRow row) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            using var connection = owner.Provider.OpenConnection();
            await owner._registryTable.DeleteAsync(connection, LockKey, row.Timestamp, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
