using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;

/// <summary>
/// Brings a database's schema to Version from the version before it. Updaters run in version
/// order, each once, in the update transaction.
/// </summary>
public interface ISqlDatabaseVersionUpdater
{
    Version Version { get; }

    Task UpgradeAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken);
}
