using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

// ReSharper disable once CheckNamespace
namespace Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes;

/// <summary>
/// Stores, for each referenced entity, its first dependent entity and the indexes of chunks that
/// list further dependents.
/// </summary>
public class SqliteChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider :
    ISqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider
{
    public string CreateFirstDependentEntitiesTableSqlScript()
    {
        return ChangeLogDbScripts.CreateSnapshotFirstDependentEntityByEntityIdFirstDependentEntitiesTable;
    }

    public string CreateOrUpdateFirstDependentEntitySql(string tableName)
    {
        return $"insert into {tableName} (" +
               $"ReferencedEntityId, FirstDependentEntityId, FirstDependentEntitySequence, DependentEntitiesChunkIndexes) " +
               $"values (@ReferencedEntityId, @FirstDependentEntityId, @FirstDependentEntitySequence, @DependentEntitySequenceChunkIndexes) " +
               $"on conflict (ReferencedEntityId) do update set " +
               $"FirstDependentEntityId = excluded.FirstDependentEntityId, " +
               $"FirstDependentEntitySequence = excluded.FirstDependentEntitySequence, " +
               $"DependentEntitiesChunkIndexes = excluded.DependentEntitiesChunkIndexes";
    }

    /// <summary>
    /// The chunk indexes are left out.
    /// </summary>
    public string GetFirstDependentEntitiesSql(string tableName, IEnumerable<string> referencedEntityIdParameters)
    {
        return $"select ReferencedEntityId, FirstDependentEntityId, FirstDependentEntitySequence from {tableName} " +
               $"where ReferencedEntityId in ({string.Join(",", referencedEntityIdParameters)})";
    }
}
