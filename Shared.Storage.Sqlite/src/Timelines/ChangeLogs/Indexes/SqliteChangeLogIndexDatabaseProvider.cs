using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

// ReSharper disable once CheckNamespace
namespace Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes;

/// <summary>
/// Supplies SQL for finding and dropping change-log index tables, using the Core database
/// connection.
/// </summary>
public class SqliteChangeLogIndexDatabaseProvider : ISqlChangeLogIndexDatabaseProvider
{
    public SqlConnectionInfo ConnectionInfo { get; }

    public SqliteChangeLogIndexDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        ConnectionInfo = SqliteDatabaseProvider.GetConnectionInfo(appSettingsSnapshot, DatabaseTypes.Core);
    }

    public string GetChangeLogIndexTableName(string changeLogKey, string indexName, string? tableNameSuffix = null)
    {
        return SqlChangeLogIndexTableNameGenerator.GetChangeLogIndexTableName(changeLogKey, indexName, tableNameSuffix);
    }

    /// <summary>
    /// The underscore in the prefix is escaped because it is a single-character wildcard in LIKE.
    /// Both sides are lowercased, so the match ignores case.
    /// </summary>
    public string GetChangeLogIndexTablesSql()
    {
        return $"select name from sqlite_master " +
               $"where lower(name) like " +
               $"'{SqlChangeLogIndexTableNameGenerator.TableNamePrefix.Replace("_", "\\_").ToLowerInvariant()}%' escape '\\' and " +
               $"type = 'table'";
    }

    public string DeleteTableSql(string tableName)
    {
        return $"drop table if exists {tableName}";
    }
}
