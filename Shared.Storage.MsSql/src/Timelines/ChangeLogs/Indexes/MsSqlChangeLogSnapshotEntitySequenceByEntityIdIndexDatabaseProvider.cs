/*
 * Builds SQL Server statements for a snapshot index table that stores one Sequence per entity id,
 * with the same read, upsert and delete shape as the entity-change-by-id provider.
 */
namespace Shared.Storage.MsSql.Timelines.ChangeLogs.Indexes;

using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

public class MsSqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider : ISqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider
{
	/// <summary>
	/// Joins names untouched, so each one must already carry its @ prefix.
	/// </summary>
	public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
	{
		return $"select EntityId, Sequence from {tableName} " + $"where EntityId in ({string.Join(",", entityIdParameters)}) ";
	}

	public string CreateOrUpdateEntitySql(string tableName)
	{
		return $"if not exists (select * from {tableName} where EntityId = @EntityId) " + $"  insert into {tableName}(EntityId, Sequence) " + "  values (@EntityId, @Sequence)" +
			"else " + $"  update {tableName} set Sequence = @Sequence " + "  where EntityId = @EntityId";
	}

	public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
	{
		return $"delete from {tableName} " + $"where EntityId in ({string.Join(",", entityIdParameters)})";
	}

	public string CreateIndexTableSqlScript()
	{
		return ChangeLogDbScripts.CreateSnapshotEntitySequenceByEntityIdIndexTable;
	}
}
