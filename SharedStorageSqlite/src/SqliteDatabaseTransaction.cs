using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Databases;

namespace Shared.Storage.Sqlite;

public class SqliteDatabaseTransaction : DatabaseTransaction
{
    public SqliteDatabaseTransaction(SqliteDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection)
        : base(database, transaction, DbTypeMap.GetDbType, releaseConnection)
    {
    }

}
