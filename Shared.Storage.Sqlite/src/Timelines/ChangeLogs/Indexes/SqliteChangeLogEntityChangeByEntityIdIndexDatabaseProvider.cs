using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes
{
    /// <summary>
    /// Unlike the timeline provider, these methods add no @ prefix; callers must pass entries that
    /// already form valid SQL parameter references.
    /// </summary>
    public class SqliteChangeLogEntityChangeByEntityIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
    {
        public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
        {
            //language=sql
            var sql = $"select EntityId, CurrentChangeSequence, CurrentChangeType from {tableName} " +
                      $"where EntityId in ({string.Join(",", entityIdParameters)}) ";
            return sql;
        }

        /// <summary>
        /// Upsert in one statement: a row with the same EntityId is updated instead of inserted.
        /// </summary>
        public string CreateOrUpdateEntitySql(string tableName)
        {
            //language=sql
            var sql =
                $"insert into {tableName} (EntityId, CurrentChangeSequence, CurrentChangeType) " +
                 "values (@EntityId, @CurrentChangeSequence, @CurrentChangeType) " +
                 "on conflict (EntityId) do update set " +
                 "CurrentChangeSequence = excluded.CurrentChangeSequence, " +
                 "CurrentChangeType = excluded.CurrentChangeType";
            return sql;
        }

        public string CreateIndexTableSqlScript()
        {
            return ChangeLogDbScripts.CreateEntityChangeByEntityIdIndexTable;
        }
    }
}
