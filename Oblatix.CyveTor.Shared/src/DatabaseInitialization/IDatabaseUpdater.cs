using Oblatix.CyveTor.Shared.DatabaseVersioning;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// Keeps the schema of one database name (e.g. "Document") in one database up to date.
/// </summary>
public interface IDatabaseUpdater
{
    string DatabaseName { get; }

    string ConnectionInfoKey { get; }

    /// <summary>
    /// Reads the stored version without changing anything; NotCreated for an empty database.
    /// </summary>
    Task<DatabaseVersionCheckResult> CheckAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Runs the updaters newer than the stored version, once each and in version order, in one
    /// transaction, and stores the new version.
    /// </summary>
    Task<DatabaseUpgrade> UpdateAsync(CancellationToken cancellationToken);

    Task CloseConnectionPoolAsync(CancellationToken cancellationToken);
}
