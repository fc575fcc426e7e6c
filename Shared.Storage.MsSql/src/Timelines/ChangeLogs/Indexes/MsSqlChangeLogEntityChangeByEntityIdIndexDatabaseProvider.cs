/*
 * Builds SQL Server statements for an index table keyed by entity id that holds each entity's
 * current change sequence and change type. The caller supplies the table name, and the create
 * script comes from ChangeLogDbScripts.
 */
namespace Shared.Storage.MsSql.Timelines.ChangeLogs.Indexes;

using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

public class MsSqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
{
	public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
	{
		return $"select EntityId, CurrentChangeSequence, CurrentChangeType from {tableName} " + $"where EntityId in ({string.Join(",", entityIdParameters)}) ";
	}

	public string CreateOrUpdateEntitySql(string tableName)
	{
		return $"if not exists (select * from {tableName} where EntityId = @EntityId) " + $"  insert into {tableName}(EntityId, CurrentChangeSequence, CurrentChangeType) " + "  values (@EntityId, @CurrentChangeSequence, @CurrentChangeType)" +
			"else " + $"  update {tableName} set CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeType = @CurrentChangeType " + "  where EntityId = @EntityId";
	}

	public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
	{
		return $"delete from {tableName} " + $"where EntityId in ({string.Join(",", entityIdParameters)})";
	}

	public string CreateIndexTableSqlScript()
	{
		return ChangeLogDbScripts.CreateEntityChangeByEntityIdIndexTable;
	}
}
