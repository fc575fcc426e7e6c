using System.Data.Common;
using Oblatix.CyveTor.Shared.Databases;

namespace Shared.Storage.MsSql;

public class MsSqlDatabaseTransaction : DatabaseTransaction
{
    /// <summary>
    /// SQL Server takes at most 2100 parameters in one statement.
    /// </summary>
    protected override int MaxInsertBatchSize => 50;

    public MsSqlDatabaseTransaction(MsSqlDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection)
        : base(database, transaction, DbTypeMap.GetDbType, releaseConnection)
    {
    }

    /// <summary>
    /// Column names are bracketed: SQL Server reserves KEY, a column of the report tables.
    /// </summary>
    public override Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
        => base.InsertRowsAsync(table with { Columns = table.Columns.Select(c => c with { Name = $"[{c.Name}]" }).ToArray() }, rows, cancellationToken);
}
