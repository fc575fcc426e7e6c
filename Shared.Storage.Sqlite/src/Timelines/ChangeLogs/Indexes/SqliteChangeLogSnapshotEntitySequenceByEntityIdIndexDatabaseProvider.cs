using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

// ReSharper disable once CheckNamespace
namespace Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes;

/// <summary>
/// Keeps one sequence value per entity id for change-log snapshots.
/// </summary>
public class SqliteChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider :
    ISqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider
{
    /// <summary>
    /// The parameter names are joined as given, with no "@" added, unlike the key index providers,
    /// so callers must pass names that already carry the "@".
    /// </summary>
    public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
        return $"select EntityId, Sequence from {tableName} " +
               $"where EntityId in ({string.Join(",", entityIdParameters)}) ";
    }

    /// <summary>
    /// Upserts in one statement: a row with the same EntityId is updated instead of inserted.
    /// </summary>
    public string CreateOrUpdateEntitySql(string tableName)
    {
        return $"insert into {tableName} (EntityId, Sequence) " +
               $"values (@EntityId, @Sequence) " +
               $"on conflict (EntityId) do update set Sequence = excluded.Sequence";
    }

    public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
    {
        return $"delete from {tableName} " +
               $"where EntityId in ({string.Join(",", entityIdParameters)})";
    }

    public string CreateIndexTableSqlScript()
    {
        return ChangeLogDbScripts.CreateSnapshotEntitySequenceByEntityIdIndexTable;
    }
}
