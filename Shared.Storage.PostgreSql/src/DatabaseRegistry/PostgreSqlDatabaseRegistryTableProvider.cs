/*
 * Supplies the PostgreSQL text of the registry table's statements, with named parameters that the
 * caller binds.
 */
using Oblatix.CyveTor.Shared.DatabaseRegistry;

namespace Shared.Storage.PostgreSql.DatabaseRegistry;

public class PostgreSqlDatabaseRegistryTableProvider : IDatabaseRegistryTableProvider
{
	public string CreateScript()
	{
		return DatabaseRegistryScripts.CreateDatabaseRegistry;
	}

	/// <summary>
	/// Matches the name case-insensitively in any schema and skips views, so a view named Registry
	/// does not count as the table.
	/// </summary>
	public string TableExistsSql()
	{
		return "select 1 from information_schema.tables where lower(table_name) = 'registry' and table_type <> 'view'";
	}

	public string CreateSql()
	{
		return "insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) values(@RegistryKey, @Value, @Timestamp, @UpdatedUtcTime)";
	}

	public string UpdateSql()
	{
		// Writes only when the stored Timestamp still equals @CurrentTimestamp, so a stale caller
		// changes zero rows; DeleteSql uses the same check.
		return "update Registry set Value = @Value, Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
	}

	public string GetByKeySql()
	{
		return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey = @RegistryKey";
	}

	public string DeleteSql()
	{
		return "delete from Registry where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
	}

	public string GetByKeyStartSql()
	{
		// No wildcard is added, so @RegistryKeyStart must carry its own, such as "app.%".
		return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey like @RegistryKeyStart";
	}
}
