using System;
using System.Data.Common;
using Oblatix.CyveTor.Shared.Databases;

namespace Shared.Storage.Sqlite;

/// <summary>
/// Multi-row inserts use the base class's batched INSERT statements: SQLite has no bulk copy.
/// </summary>
public class SqliteDatabaseTransaction : DatabaseTransaction
{
    public SqliteDatabaseTransaction(SqliteDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection)
        : base(database, transaction, DbTypeMap.GetDbType, releaseConnection)
    {
    }
}
