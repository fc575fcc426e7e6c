/*
 * Builds SQL Server statements for an index that lists entities per entity type in id order, with
 * their current change sequence, change type and a BaseState stored at creation.
 */
namespace Shared.Storage.MsSql.Timelines.ChangeLogs.Indexes;

using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

public class MsSqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider
{
	public string GetEntitiesSql(string tableName)
	{
		return "select top (@MaxCount) EntityId, CurrentChangeSequence, CurrentChangeType, BaseState " + $"from {tableName} " + "where EntityType = @EntityType and EntityId >= @FromEntityId " + "order by EntityId";
	}

	public string GetEntityIdsSql(string tableName, IEnumerable<string> entityIdParameters)
	{
		return $"select EntityId from {tableName} where EntityId in ({string.Join(",", entityIdParameters)})";
	}

	public string CreateEntitySql(string tableName)
	{
		return $"insert into {tableName}(EntityId, EntityType, CurrentChangeSequence, CurrentChangeType, BaseState) " + "values(@EntityId, @EntityType, @CurrentChangeSequence, @CurrentChangeType, @BaseState)";
	}

	/// <summary>
	/// Changes only the sequence and type, so EntityType and BaseState keep the values written by
	/// CreateEntitySql. This index has no upsert, so the caller must choose between create and
	/// update.
	/// </summary>
	public string UpdateEntitySql(string tableName)
	{
		return $"update {tableName} set CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeType = @CurrentChangeType " + "where EntityId = @EntityId ";
	}

	public string CreateIndexTableSqlScript()
	{
		return ChangeLogDbScripts.CreateEntityChangeByEntityTypeAndIdIndexTable;
	}
}
