/*
 * Supplies the Core connection info for change-log index tables, plus the SQL that lists, probes
 * and drops them. Table names are built by SqlChangeLogIndexTableNameGenerator from a change-log
 * key, an index name and an optional suffix.
 */
namespace Shared.Storage.MsSql.Timelines.ChangeLogs.Indexes;

using System;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

public class MsSqlChangeLogIndexDatabaseProvider : ISqlChangeLogIndexDatabaseProvider
{
	/// <summary>
	/// Throws InvalidOperationException when the Core connection string is null, so a missing
	/// setting fails when this provider is constructed.
	/// </summary>
	public MsSqlChangeLogIndexDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
	{
		var connectionInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Core);
		if (connectionInfo.ConnectionString == null)
		{
			throw new InvalidOperationException("Sql Server connection string missing at changeLogIndex.database.connectionString");
		}

		this.ConnectionInfo = connectionInfo;
	}

	public Oblatix.CyveTor.Shared.DocumentDb.Sql.SqlConnectionInfo ConnectionInfo { get; }

	public string GetChangeLogIndexTableName(string changeLogKey, string indexName, string? tableNameSuffix = null)
	{
		return SqlChangeLogIndexTableNameGenerator.GetChangeLogIndexTableName(changeLogKey, indexName, tableNameSuffix);
	}

	public string ChangeLogIndexRowsExistSql(string changeLogKey, string indexName)
	{
		// Returns one row holding 1 when the table has any rows, and no rows when it is empty.
		return "select top 1 1 from " + this.GetChangeLogIndexTableName(changeLogKey, indexName);
	}

	public string GetChangeLogIndexTablesSql()
	{
		// Lists base tables whose names start with the generator prefix. Each underscore becomes
		// [_] because _ is a one-character wildcard in LIKE; for example, a prefix a_b becomes
		// 'a[_]b%'.
		return $"select table_name from INFORMATION_SCHEMA.TABLES " + $"where table_name like '{SqlChangeLogIndexTableNameGenerator.TableNamePrefix.Replace("_", "[_]")}%' " + $"and table_type <> 'view'";
	}

	public string DeleteTableSql(string tableName)
	{
		// Uses object_id with type 'U' to check for a user table, so running this against a name
		// that does not exist does nothing.
		return "if object_id('" + tableName + "', 'U') is not null drop table " + tableName;
	}
}
