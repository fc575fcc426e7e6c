/*
 * Supplies the PostgreSQL statements for the index that keeps each entity's current change
 * sequence and change type by EntityId: batch lookup, upsert, batch delete and the table creation
 * script. The caller always passes the table name in.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes
{
    public class PostgreSqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
    {
        /// <summary>
        /// Parameter names are joined as given with no @ added, so callers pass them already
        /// marked. An empty list yields in (), which PostgreSQL rejects.
        /// </summary>
        public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
        {
            //language=sql
            var sql = $"select EntityId, CurrentChangeSequence, CurrentChangeType from {tableName} " +
                      $"where EntityId in ({string.Join(",", entityIdParameters)}) ";
            return sql;
        }

        /// <summary>
        /// Upserts in one statement. The update CTE rewrites a matching row and returns it, and the
        /// insert runs only when nothing was returned. For an EntityId 7 already stored, the row is
        /// updated and nothing is inserted. For a new 7, the update touches zero rows and one row
        /// is inserted.
        /// </summary>
        public string CreateOrUpdateEntitySql(string tableName)
        {
            //language=sql
            var sql =
                $"with updatedOrCreatedEntity (EntityId, CurrentChangeSequence, CurrentChangeType)" +
                 "as (values (@EntityId, @CurrentChangeSequence, @CurrentChangeType)), " +
                 $"upsert as (update {tableName} m set " +
                      $"EntityId = entity.EntityId," +
                      $"CurrentChangeSequence = entity.CurrentChangeSequence," +
                      $"CurrentChangeType = entity.CurrentChangeType " +
                       "from updatedOrCreatedEntity entity" +
                       " where m.EntityId = entity.EntityId returning m.*)" +
                 $"insert into {tableName} (EntityId, CurrentChangeSequence, CurrentChangeType) " +
                 $"select EntityId, CurrentChangeSequence, CurrentChangeType from updatedOrCreatedEntity where not exists " +
                 $"(select 1 from upsert up where up.EntityId = updatedOrCreatedEntity.EntityId)";
            return sql;
        }

        /// <summary>
        /// Same list rule as GetEntitiesSql: the names must already carry @, and there must be at
        /// least one.
        /// </summary>
        public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
        {
            //language=sql
            var sql = $"delete from {tableName} " +
                      $"where EntityId in ({string.Join(",", entityIdParameters)})";
            return sql;
        }

        public string CreateIndexTableSqlScript()
        {
            return ChangeLogDbScripts.CreateEntityChangeByEntityIdIndexTable;
        }
    }
}
