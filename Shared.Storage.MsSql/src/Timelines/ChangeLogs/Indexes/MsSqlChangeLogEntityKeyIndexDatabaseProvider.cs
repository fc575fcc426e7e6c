/*
 * Builds SQL Server statements for an index that maps an entity type plus key hash to the entity
 * id and change sequence holding that key. It covers lookup, insert, removal of one key, and bulk
 * trimming by sequence.
 */
namespace Shared.Storage.MsSql.Timelines.ChangeLogs.Indexes;

using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

public class MsSqlChangeLogEntityKeyIndexDatabaseProvider : ISqlChangeLogEntityKeyIndexDatabaseProvider
{
	public string GetSql(string tableName)
	{
		return $"select CurrentChangeSequence, EntityId from {tableName} " + "where EntityType = @EntityType and EntityKeyHash = @EntityKeyHash";
	}

	public string GetByEntityIdsSql(string tableName, IEnumerable<string> entityIdParameters)
	{
		// Adds the @ prefix to each name, so callers pass bare names: p0 and p1 become 'in
		// (@p0,@p1)'.
		return $"select EntityType, EntityKeyHash, CurrentChangeSequence, EntityId from {tableName} " + $"where EntityId in ({string.Join(",", entityIdParameters.Select(p => "@" + p))})";
	}

	public string CreateEntitySql(string tableName)
	{
		return $"insert into {tableName}(EntityType, EntityKeyHash, CurrentChangeSequence, EntityId) " + "values(@EntityType, @EntityKeyHash, @CurrentChangeSequence, @EntityId)";
	}

	public string DeleteEntitySql(string tableName)
	{
		return $"delete from {tableName} " + "where EntityType = @EntityType and EntityKeyHash = @EntityKeyHash";
	}

	public string DeleteEntitiesSql(string tableName)
	{
		// Deletes by sequence range, inclusive: with @ToChangeSequence 100, rows at 100 and below
		// are removed and 101 stays.
		return $"delete from {tableName} where CurrentChangeSequence <= @ToChangeSequence";
	}

	public string CreateIndexTableSqlScript()
	{
		return ChangeLogDbScripts.CreateEntityKeyIndexTable;
	}
}
