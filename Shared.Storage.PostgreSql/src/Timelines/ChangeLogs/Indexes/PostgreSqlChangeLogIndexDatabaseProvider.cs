/*
 * Provides the Core database connection for change-log index tables and the SQL to manage those
 * tables. Table names come from SqlChangeLogIndexTableNameGenerator, which gives the per-index
 * names and the prefix shared by all of them. Listing finds tables by that prefix, and the drop
 * statement removes them by name.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

// ReSharper disable once CheckNamespace
namespace Shared.Storage.PostgreSql.Timelines.ChangeLogs.Indexes;

public class PostgreSqlChangeLogIndexDatabaseProvider : ISqlChangeLogIndexDatabaseProvider
{
    public SqlConnectionInfo ConnectionInfo { get; }

    public PostgreSqlChangeLogIndexDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // Fails at construction when the Core connection string is missing, so a provider never
        // exists without one.
        var connectionInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Core);
        if (connectionInfo.ConnectionString == null)
            throw new InvalidOperationException(
                $"Sql Server connection string missing at changeLogIndex.database.connectionString");
        ConnectionInfo = connectionInfo;
    }

    public string GetChangeLogIndexTableName(string changeLogKey, string indexName, string? tableNameSuffix = null)
    {
        return SqlChangeLogIndexTableNameGenerator.GetChangeLogIndexTableName(changeLogKey, indexName, tableNameSuffix);
    }

    public string ChangeLogIndexRowsExistSql(string changeLogKey, string indexName)
    {
        return $"select 1 " +
               $"from {GetChangeLogIndexTableName(changeLogKey, indexName)} " +
               $"limit 1";
    }

    public string GetChangeLogIndexTablesSql()
    {
        return $"select table_name from information_schema.tables " +
               $"where lower(table_name) like " +
               $"'{SqlChangeLogIndexTableNameGenerator.TableNamePrefix.Replace("_", "\\_").ToLowerInvariant()}%' and " +
               $"table_type <> 'view'";
    }

    public string DeleteTableSql(string tableName)
    {
        // "if exists" makes dropping an already missing table succeed.
        return $"drop table if exists {tableName}";
    }
}
