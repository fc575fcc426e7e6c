/*
 * Builds the SQL for a change-log index that keeps one reference count per entity id in a
 * caller-named table. It reads and deletes in batches by entity-id parameter names, each prefixed
 * with "@". It inserts and updates single rows. The update replaces the stored count with
 * @ReferenceCount and does not add to it.
 */
using System.Linq;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

// ReSharper disable once CheckNamespace
namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes;

internal class PostgreSqlChangeLogEntityReferenceCountIndexDatabaseProvider :
    ISqlChangeLogEntityReferenceCountIndexDatabaseProvider
{
    public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
        return $"select EntityId, ReferenceCount from {tableName} " +
               $"where EntityId in ({string.Join(",", entityIdParameters.Select(p => "@" + p))})";
    }

    public string CreateEntitySql(string tableName)
    {
        // Column and parameter names follow the entry type's property names through nameof,
        // keeping SQL and the entry type in step.
        return $"insert into {tableName}({nameof(ChangeLogEntityReferenceCountIndexEntry.EntityId)}, " +
               $"{nameof(ChangeLogEntityReferenceCountIndexEntry.ReferenceCount)}) " +
               $"values(@EntityId, @ReferenceCount)";
    }

    public string UpdateEntitySql(string tableName)
    {
        return $"update {tableName} set {nameof(ChangeLogEntityReferenceCountIndexEntry.ReferenceCount)} = @{nameof(ChangeLogEntityReferenceCountIndexEntry.ReferenceCount)} " +
               $"where {nameof(ChangeLogEntityReferenceCountIndexEntry.EntityId)} = @{nameof(ChangeLogEntityReferenceCountIndexEntry.EntityId)}";
    }

    public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
        // Parameter names ["e0","e1"] give "where EntityId in (@e0,@e1)". The list must be
        // non-empty.
        return $"delete from {tableName} where EntityId in ({string.Join(",", entityIdParameters.Select(p => "@" + p))})";
    }

    public string CreateIndexTableSqlScript()
    {
        return ChangeLogDbScripts.CreateEntityReferenceCountIndexTable;
    }
}
