/*
 * Adds a PostgreSQL-specific row insert to the shared transaction. A single row goes through the
 * base insert, and two or more rows are streamed with COPY on the transaction's connection.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Databases;
using Npgsql;

namespace Shared.Storage.PostgreSql;

public class PostgreSqlDatabaseTransaction : DatabaseTransaction
{
    protected override int MaxInsertBatchSize => 50;

    public PostgreSqlDatabaseTransaction(PostgreSqlDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection)
        : base(database, transaction, DbTypeMap.GetDbType, releaseConnection)
    {
    }

    public override async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
    {
        if (!rows.Any())
            return;

        // Checked before anything is written, e.g. a 3-column table with one 2-value row throws
        // and inserts nothing.
        if (rows.Any(r => r.Count != table.Columns.Length))
            throw new ArgumentException($"Invalid number of columns. Expected {table.Columns.Length}.");

        if (rows.Length == 1)
        {
            await base
                .InsertRowsAsync(table, rows, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            // The cast needs an NpgsqlConnection, which is what both of the provider's openers
            // create.
            await ((NpgsqlConnection)Connection)
                .InsertRowsUsingBulkCopyAsync(table, rows, cancellationToken);
        }
    }
}
