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

    public string CreateDependentEntitiesChunkTableSqlScript()
    {
        return ChangeLogDbScripts.CreateSnapshotFirstDependentEntityByEntityIdDependentEntitiesChunkTable;
    }

    /// <summary>
    /// As in the other snapshot providers, parameter names are used verbatim and must already
    /// include the "@" prefix.
    /// </summary>
    public string GetDependentEntitiesChunksSql(string tableName, IEnumerable<string> chunkIndexParameters)
    {
        return $"select ChunkIndex, DependentEntitySequences, DependentEntityIds, ReferencedEntityIds from {tableName} " +
               $"where ChunkIndex in ({string.Join(",", chunkIndexParameters)})";
    }

    /// <summary>
    /// Same update-then-insert-if-absent pattern as the entity upsert, keyed on ChunkIndex.
    /// </summary>
    public string CreateOrUpdateDependentEntitiesChunkSql(string tableName)
    {
        return $"insert into {tableName} (" +
               $"ChunkIndex, DependentEntitySequences, DependentEntityIds, ReferencedEntityIds) " +
               $"values (@ChunkIndex, @DependentEntitySequences, @DependentEntityIds, @ReferencedEntityIds) " +
               $"on conflict (ChunkIndex) do update set " +
               $"DependentEntitySequences = excluded.DependentEntitySequences, " +
               $"DependentEntityIds = excluded.DependentEntityIds, " +
               $"ReferencedEntityIds = excluded.ReferencedEntityIds";
    }

    public string DeleteDependentEntitiesChunksSql(string tableName, IEnumerable<string> chunkIndexParameters)
    {
        return $"delete from {tableName} " +
               $"where ChunkIndex in ({string.Join(",", chunkIndexParameters)})";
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

    public string DeleteFirstDependentEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
        return $"delete from {tableName} " +
               $"where ReferencedEntityId in ({string.Join(",", entityIdParameters)})";
    }

    /// <summary>
    /// This variant leaves out the chunk indexes. Use GetFirstDependentEntitiesWithChunkIndexesSql
    /// when they are needed.
    /// </summary>
    public string GetFirstDependentEntitiesSql(string tableName, IEnumerable<string> referencedEntityIdParameters)
    {
        return $"select ReferencedEntityId, FirstDependentEntityId, FirstDependentEntitySequence from {tableName} " +
               $"where ReferencedEntityId in ({string.Join(",", referencedEntityIdParameters)})";
    }

    public string GetFirstDependentEntitiesWithChunkIndexesSql(
        string tableName,
        IEnumerable<string> referencedEntityIdParameters
    )
    {
        return $"select ReferencedEntityId, FirstDependentEntityId, FirstDependentEntitySequence, DependentEntitiesChunkIndexes from {tableName} " +
               $"where ReferencedEntityId in ({string.Join(",", referencedEntityIdParameters)})";
    }
}
