/*
 * Builds SQL Server statements for a table that holds one reference count per entity id. Reads and
 * deletes take lists of parameter names, and writes handle one entity at a time.
 */
namespace Shared.Storage.MsSql.Timelines.ChangeLogs.Indexes;

using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

public class MsSqlChangeLogEntityReferenceCountIndexDatabaseProvider : ISqlChangeLogEntityReferenceCountIndexDatabaseProvider
{
	/// <summary>
	/// Prefixes each name with @, unlike the two by-id providers, which take names that already
	/// include it.
	/// </summary>
	public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
	{
		return $"select EntityId, ReferenceCount from {tableName} " + $"where EntityId in ({string.Join(",", entityIdParameters.Select(p => "@" + p))})";
	}

	public string CreateEntitySql(string tableName)
	{
		return $"insert into {tableName}(EntityId, ReferenceCount) " + "values(@EntityId, @ReferenceCount)";
	}

	/// <summary>
	/// Sets the count outright rather than adding to it, so the caller computes the new value. An
	/// id without a row matches nothing, which is why CreateEntitySql is kept separate.
	/// </summary>
	public string UpdateEntitySql(string tableName)
	{
		return $"update {tableName} set ReferenceCount = @ReferenceCount where EntityId = @EntityId";
	}

	public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
	{
		return $"delete from {tableName} " + $"where EntityId in ({string.Join(",", entityIdParameters.Select(p => "@" + p))})";
	}

	public string CreateIndexTableSqlScript()
	{
		return ChangeLogDbScripts.CreateEntityReferenceCountIndexTable;
	}
}
