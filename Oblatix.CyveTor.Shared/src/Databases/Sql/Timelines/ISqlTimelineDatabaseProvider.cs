using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.Databases.Sql.Timelines;

/// <summary>
/// The SQL text of one database kind for the timeline store. Table names come from
/// SqlChangeLogTableNameGenerator; values go in as parameters.
/// </summary>
public interface ISqlTimelineDatabaseProvider
{
    SqlConnectionInfo ConnectionInfo { get; }

    string GetChangeRows(string changeLogKey);
    string GetContentSql(string changeLogKey);
    string CreateChangeLogSql();
    string UpdateChangeLogSql();
    string CreateChangeSql(string changeLogKey);
    DbTable ContentTable(string changeLogKey);
    string CreateChangeLogChangeTableSql(string changeLogKey);
    string CreateChangeLogContentTableSql(string changeLogKey);
    string CreateEntitySourceMapTableSql(string publicChangeLogKey);
    string DeleteTableSql(string tableName);
    string GetChangeLogChangeTableName(string changeLogKey);
    string GetChangeLogContentTableName(string changeLogKey);
    string GetEntitySourceMapTableName(string changeLogKey);
    string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameters);
    string GetEntitySourceMapSourceIdsSql(string publicChangeLogKey, IEnumerable<string> entityIdParameters);
    DbTable EntitySourceMapTable(string publicChangeLogKey);
    string UpdateEntitySourceMapEntrySql(string publicChangeLogKey);
}
