using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.DocumentDb.Sql;

/// <summary>
/// A step of the Document schema whose change is already in the table that version 1.0.0.0
/// creates (all columns and indexes the document SQL uses), so it only records its version.
/// KeyColumn is the server's spelling of the Key column ("Key" or "[Key]").
/// </summary>
public abstract class SqlDocumentDbVersionUpdater : ISqlDatabaseVersionUpdater
{
    protected SqlDocumentDbVersionUpdater(Version version, string? keyColumn = null)
    {
        Version = version;
        KeyColumn = keyColumn;
    }

    public Version Version { get; }

    public string? KeyColumn { get; }

    public virtual Task UpgradeAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken) => Task.CompletedTask;
}
