/*
 * Builds the SQL for a snapshot index that stores one sequence per entity id in a caller-named
 * table. Reads and deletes take a list of id expressions, and the write is a single-statement
 * upsert. The entries in each list are joined with commas exactly as passed, with no "@" added.
 * Each entry must therefore already be a valid SQL expression, such as a parameter placeholder or
 * a literal.
 */
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

// ReSharper disable once CheckNamespace
namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes;

public class PostgreSqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider :
    ISqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider
{
    public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
        return $"select EntityId, Sequence from {tableName} " +
               $"where EntityId in ({string.Join(",", entityIdParameters)}) ";
    }

    public string CreateOrUpdateEntitySql(string tableName)
    {
        // The upsert puts the bound row in a CTE and updates a matching EntityId, returning the
        // updated rows. It inserts the row only when that update returned nothing, so an existing
        // id is overwritten and a new id is added.
        return $"with updatedOrCreatedEntity (EntityId, Sequence)" +
               $"as (values (@EntityId, @Sequence)), " +
               $"upsert as " +
               $"(update {tableName} m set " +
               $"EntityId = entity.EntityId," +
               $"Sequence = entity.Sequence " +
               $"from updatedOrCreatedEntity entity " +
               $"where m.EntityId = entity.EntityId " +
               $"returning m.*)" +
               $"insert into {tableName} (EntityId, Sequence) " +
               $"select EntityId, Sequence from updatedOrCreatedEntity " +
               $"where not exists " +
               $"(select 1 from upsert up where up.EntityId = updatedOrCreatedEntity.EntityId)";
    }

    public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
        return $"delete from {tableName} " +
               $"where EntityId in ({string.Join(",", entityIdParameters)})";
    }

    public string CreateIndexTableSqlScript()
    {
        return ChangeLogDbScripts.CreateSnapshotEntitySequenceByEntityIdIndexTable;
    }
}
