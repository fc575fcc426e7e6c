using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Sequences;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// The document rows of the core database, together with that database.
/// </summary>
public class SqlCoreDocumentDatabase : SqlDocumentDatabase
{
    public ISqlCoreDatabase Database { get; }

    public SqlCoreDocumentDatabase(ISqlDocumentDatabaseProvider provider, ISqlSequence sequence, ISqlCoreDatabase database)
        : base(provider, sequence)
    {
        Database = database;
    }
}
