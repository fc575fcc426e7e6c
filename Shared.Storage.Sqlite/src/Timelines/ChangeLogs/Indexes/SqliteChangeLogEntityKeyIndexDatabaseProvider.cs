using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes;

/// <summary>
/// Builds SQLite text for the change-log index that maps an entity type and key hash to an
/// entity id and its latest change sequence. Table names are spliced in as given; values go in as
/// parameters.
/// </summary>
public class SqliteChangeLogEntityKeyIndexDatabaseProvider : ISqlChangeLogEntityKeyIndexDatabaseProvider
{
    public string GetSql(string tableName)
    {
        return
            $"select CurrentChangeSequence, EntityId " +
            $"from {tableName} " +
            $"where EntityType = @EntityType and EntityKeyHash = @EntityKeyHash";
    }

    public string CreateEntitySql(string tableName)
    {
        return $"insert into {tableName}({nameof(ChangeLogEntityKeyIndexEntry.EntityType)}, " +
               $"{nameof(ChangeLogEntityKeyIndexEntry.EntityKeyHash)}, " +
               $"{nameof(ChangeLogEntityKeyIndexEntry.CurrentChangeSequence)}, " +
               $"{nameof(ChangeLogEntityKeyIndexEntry.EntityId)}) values(@EntityType, @EntityKeyHash, @CurrentChangeSequence, @EntityId)";
    }

    public string DeleteEntitySql(string tableName)
    {
        return $"delete from {tableName} where EntityType = @EntityType and EntityKeyHash = @EntityKeyHash";
    }

    public string CreateIndexTableSqlScript()
    {
        return ChangeLogDbScripts.CreateEntityKeyIndexTable;
    }
}
