/*
 * Builds the SQL for a snapshot index made of two caller-named tables. One maps each referenced
 * entity id to its first dependent entity, that entity's sequence, and the chunk indexes holding
 * its further dependents. The other stores those chunks by ChunkIndex as lists of dependent
 * sequences, dependent ids and referenced ids. Both tables are created from shared scripts and
 * written with the same CTE upsert. A matching key is updated, and otherwise the row is inserted.
 * Batch reads and deletes join the given expressions with commas as passed, without adding "@", so
 * each entry must already be valid SQL.
 */
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

// ReSharper disable once CheckNamespace
namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes;

public class PostgreSqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider :
    ISqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider
{
    /// <summary>
    /// The table script for the per-referenced-entity rows, which
    /// CreateOrUpdateFirstDependentEntitySql and the getters use.
    /// </summary>
    public string CreateFirstDependentEntitiesTableSqlScript()
    {
        return ChangeLogDbScripts.CreateSnapshotFirstDependentEntityByEntityIdFirstDependentEntitiesTable;
    }

    public string CreateDependentEntitiesChunkTableSqlScript()
    {
        return ChangeLogDbScripts.CreateSnapshotFirstDependentEntityByEntityIdDependentEntitiesChunkTable;
    }

    public string GetDependentEntitiesChunksSql(string tableName, IEnumerable<string> chunkIndexParameters)
    {
        // Reads the chunks whose indexes the first-dependent rows point to through
        // DependentEntitiesChunkIndexes.
        return $"select ChunkIndex, DependentEntitySequences, DependentEntityIds, ReferencedEntityIds from {tableName} " +
               $"where ChunkIndex in ({string.Join(",", chunkIndexParameters)})";
    }

    public string CreateOrUpdateDependentEntitiesChunkSql(string tableName)
    {
        // Updates the chunk with the bound ChunkIndex when it exists and inserts it otherwise. All
        // three list columns are replaced as a whole, not merged.
        return $"with updatedOrCreatedChunk (" +
               $"ChunkIndex, DependentEntitySequences, DependentEntityIds, ReferencedEntityIds)" +
               $"as (values (@ChunkIndex, @DependentEntitySequences, @DependentEntityIds, @ReferencedEntityIds)), " +
               $"upsert as " +
               $"(update {tableName} m set " +
               $"ChunkIndex = chunk.ChunkIndex," +
               $"DependentEntitySequences = chunk.DependentEntitySequences," +
               $"DependentEntityIds = chunk.DependentEntityIds," +
               $"ReferencedEntityIds = chunk.ReferencedEntityIds " +
               $"from updatedOrCreatedChunk chunk " +
               $"where m.ChunkIndex = chunk.ChunkIndex " +
               $"returning m.*)" +
               $"insert into {tableName} (" +
               $"ChunkIndex, DependentEntitySequences, DependentEntityIds, ReferencedEntityIds) " +
               $"select ChunkIndex, DependentEntitySequences, DependentEntityIds, ReferencedEntityIds from updatedOrCreatedChunk " +
               $"where not exists " +
               $"(select 1 from upsert up where up.ChunkIndex = updatedOrCreatedChunk.ChunkIndex)";
    }

    public string DeleteDependentEntitiesChunksSql(string tableName, IEnumerable<string> chunkIndexParameters)
    {
        return $"delete from {tableName} " +
               $"where ChunkIndex in ({string.Join(",", chunkIndexParameters)})";
    }

    public string CreateOrUpdateFirstDependentEntitySql(string tableName)
    {
        // Upserts by ReferencedEntityId. The chunk-index value binds from
        // @DependentEntitySequenceChunkIndexes, whose name differs from the
        // DependentEntitiesChunkIndexes column it fills, so the caller must supply a parameter
        // with that name.
        return $"with updatedOrCreatedEntity (" +
               $"ReferencedEntityId, FirstDependentEntityId, FirstDependentEntitySequence, DependentEntitiesChunkIndexes)" +
               $"as (values (" +
               $"@ReferencedEntityId, " +
               $"@FirstDependentEntityId, " +
               $"@FirstDependentEntitySequence, " +
               $"@DependentEntitySequenceChunkIndexes)), " +
               $"upsert as " +
               $"(update {tableName} m set " +
               $"ReferencedEntityId = entity.ReferencedEntityId," +
               $"FirstDependentEntityId = entity.FirstDependentEntityId," +
               $"FirstDependentEntitySequence = entity.FirstDependentEntitySequence," +
               $"DependentEntitiesChunkIndexes = entity.DependentEntitiesChunkIndexes " +
               $"from updatedOrCreatedEntity entity " +
               $"where m.ReferencedEntityId = entity.ReferencedEntityId " +
               $"returning m.*)" +
               $"insert into {tableName} (" +
               $"ReferencedEntityId, " +
               $"FirstDependentEntityId, " +
               $"FirstDependentEntitySequence, " +
               $"DependentEntitiesChunkIndexes) " +
               $"select ReferencedEntityId, FirstDependentEntityId, FirstDependentEntitySequence, DependentEntitiesChunkIndexes " +
               "from updatedOrCreatedEntity " +
               $"where not exists " +
               $"(select 1 from upsert up where up.ReferencedEntityId = updatedOrCreatedEntity.ReferencedEntityId)";
    }

    public string DeleteFirstDependentEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
        // Deletes only the first-dependent rows. Chunk rows are removed separately through
        // DeleteDependentEntitiesChunksSql.
        return $"delete from {tableName} " +
               $"where ReferencedEntityId in ({string.Join(",", entityIdParameters)})";
    }

    /// <summary>
    /// Leaves out the chunk indexes, for callers that need only the first dependent.
    /// GetFirstDependentEntitiesWithChunkIndexesSql adds them.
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
