using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes
{
    /// <summary>
    /// Statements for the index keyed by entity type and id.
    /// </summary>
    public class SqliteChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider
    {
        public string GetEntitiesSql(string tableName)
        {
            //language=sql
            var sql =
                $"select EntityId, CurrentChangeSequence, CurrentChangeType, BaseState from {tableName} " +
                $"where EntityType = @EntityType and EntityId >= @FromEntityId order by EntityId limit @MaxCount";
            return sql;
        }

        /// <summary>
        /// Entries are inserted into the IN list unchanged, so they must already be parameter
        /// references, and the list must not be empty.
        /// </summary>
        public string GetEntityIdsSql(string tableName, IEnumerable<string> entityIdParameters)
        {
            //language=sql
            var sql = $"select EntityId from {tableName} where EntityId in ({string.Join(",", entityIdParameters)})";
            return sql;
        }

        public string CreateEntitySql(string tableName)
        {
            //language=sql
            var sql = $"insert into {tableName}(EntityId, EntityType, CurrentChangeSequence, CurrentChangeType, BaseState) " +
                      $"values(@EntityId, @EntityType, @CurrentChangeSequence, @CurrentChangeType, @BaseState)";
            return sql;
        }

        /// <summary>
        /// Leaves EntityType and BaseState as they are and filters on EntityId alone, so EntityId
        /// is taken to be unique in the table.
        /// </summary>
        public string UpdateEntitySql(string tableName)
        {
            //language=sql
            var sql =
                $"update {tableName} set CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeType = @CurrentChangeType " +
                $"where EntityId = @EntityId ";
            return sql;
        }

        public string CreateIndexTableSqlScript()
        {
            return ChangeLogDbScripts.CreateEntityChangeByEntityTypeAndIdIndexTable;
        }
    }
}
