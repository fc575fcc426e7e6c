/*
 * Supplies SQL Server statement text for an index that maps each referenced entity id to its first
 * dependent entity, with further dependents stored in numbered chunk rows. Table-creation scripts
 * come from ChangeLogDbScripts, while every other statement takes its table name from the caller,
 * so one provider can serve several such tables. Unlike the reporting provider, the IN-list
 * methods insert the given strings as they are, without adding @. Those strings must therefore
 * already be complete parameter references or literal values.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.MsSql.Timelines.ChangeLogs.Indexes
{
    public class MsSqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider : ISqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider
    {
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
            // For example, ["@c0", "@c1"] gives "where ChunkIndex in (@c0,@c1)"; the strings are
            // joined without any prefix.
            return $"select ChunkIndex, DependentEntitySequences, DependentEntityIds, ReferencedEntityIds from {tableName} " +
                   $"where ChunkIndex in ({string.Join(",", chunkIndexParameters)})";
        }
        
        public string CreateOrUpdateDependentEntitiesChunkSql(string tableName)
        {
            // One batch either inserts the chunk or overwrites all three of its columns, depending
            // on whether a row with that ChunkIndex already exists.
            return
                $"if not exists (select * from {tableName} where ChunkIndex = @ChunkIndex) " +
                $"  insert into {tableName}(ChunkIndex, DependentEntitySequences, DependentEntityIds, ReferencedEntityIds) " +
                $"  values (@ChunkIndex, @DependentEntitySequences, @DependentEntityIds, @ReferencedEntityIds)" +
                "else " +
                $"  update {tableName} set " +
                $"   DependentEntitySequences = @DependentEntitySequences, " +
                $"   DependentEntityIds = @DependentEntityIds, " +
                $"   ReferencedEntityIds = @ReferencedEntityIds " +
                $"   where ChunkIndex = @ChunkIndex";
        }
        
        public string DeleteDependentEntitiesChunksSql(string tableName, IEnumerable<string> chunkIndexParameters)
        {
            // Same joining rule as the chunk select: the given strings appear unchanged inside the
            // IN list.
            return $"delete from {tableName} " +
                   $"where ChunkIndex in ({string.Join(",", chunkIndexParameters)})";
        }
        
        public string CreateOrUpdateFirstDependentEntitySql(string tableName)
        {
            // The column DependentEntitiesChunkIndexes is filled from a parameter named
            // @DependentEntitySequenceChunkIndexes, so the caller must bind that name rather than
            // the column name.
            return
                $"if not exists (select * from {tableName} where ReferencedEntityId = @ReferencedEntityId) " +
                $"  insert into {tableName}(ReferencedEntityId, FirstDependentEntityId, FirstDependentEntitySequence, DependentEntitiesChunkIndexes) " +
                $"  values (@ReferencedEntityId, @FirstDependentEntityId, @FirstDependentEntitySequence, @DependentEntitySequenceChunkIndexes)" +
                "else " +
                $"  update {tableName} set " +
                $"   FirstDependentEntityId = @FirstDependentEntityId, " +
                $"   FirstDependentEntitySequence = @FirstDependentEntitySequence, " +
                $"   DependentEntitiesChunkIndexes = @DependentEntitySequenceChunkIndexes " +
                $"   where ReferencedEntityId = @ReferencedEntityId";
        }
        
        public string DeleteFirstDependentEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
        {
            return $"delete from {tableName} " +
                   $"where ReferencedEntityId in ({string.Join(",", entityIdParameters)})";
        }
        
        /// <summary>
        /// Leaves out the chunk-index column, for reads that only need the first dependent entity.
        /// </summary>
        public string GetFirstDependentEntitiesSql(string tableName, IEnumerable<string> referencedEntityIdParameters)
        {
            return $"select ReferencedEntityId, FirstDependentEntityId, FirstDependentEntitySequence from {tableName} " +
                   $"where ReferencedEntityId in ({string.Join(",", referencedEntityIdParameters)})";
        }
        
        public string GetFirstDependentEntitiesWithChunkIndexesSql(string tableName, IEnumerable<string> referencedEntityIdParameters)
        {
            // Same rows as GetFirstDependentEntitiesSql, plus the chunk-index list, which tells
            // which chunk rows to load next.
            return $"select ReferencedEntityId, FirstDependentEntityId, FirstDependentEntitySequence, DependentEntitiesChunkIndexes from {tableName} " +
                   $"where ReferencedEntityId in ({string.Join(",", referencedEntityIdParameters)})";
        }
    }
}
