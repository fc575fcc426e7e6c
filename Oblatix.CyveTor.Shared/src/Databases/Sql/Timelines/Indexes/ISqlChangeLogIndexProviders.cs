using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

/// <summary>
/// SQL of one database kind for the change log index tables. Parameter name lists are spliced in
/// as the provider's own methods say (some add the "@", some expect it).
/// </summary>
public interface ISqlChangeLogIndexDatabaseProvider
{
    SqlConnectionInfo ConnectionInfo { get; }
    string GetChangeLogIndexTableName(string changeLogKey, string indexName, string? tableNameSuffix = null);
    string GetChangeLogIndexTablesSql();
    string DeleteTableSql(string tableName);
}

/// <summary>Entity id → its current change (sequence and type). Parameter names with "@".</summary>
public interface ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
{
    string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters);
    string CreateOrUpdateEntitySql(string tableName);
    string CreateIndexTableSqlScript();
}

/// <summary>Entities of one type ordered by id, with their current change. Parameter names with "@".</summary>
public interface ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider
{
    string GetEntitiesSql(string tableName);
    string GetEntityIdsSql(string tableName, IEnumerable<string> entityIdParameters);
    string CreateEntitySql(string tableName);
    string UpdateEntitySql(string tableName);
    string CreateIndexTableSqlScript();
}

/// <summary>Entity type and key hash → entity id. Parameter names without "@".</summary>
public interface ISqlChangeLogEntityKeyIndexDatabaseProvider
{
    string GetSql(string tableName);
    string CreateEntitySql(string tableName);
    string DeleteEntitySql(string tableName);
    string CreateIndexTableSqlScript();
}

/// <summary>Entity id → how many entities refer to it. Parameter names without "@".</summary>
public interface ISqlChangeLogEntityReferenceCountIndexDatabaseProvider
{
    string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters);
    string CreateEntitySql(string tableName);
    string UpdateEntitySql(string tableName);
    string CreateIndexTableSqlScript();
}

/// <summary>Entity id → sequence of its snapshot entry. Parameter names with "@".</summary>
public interface ISqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider
{
    string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters);
    string CreateOrUpdateEntitySql(string tableName);
    string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters);
    string CreateIndexTableSqlScript();
}

/// <summary>Referenced entity id → its first dependent entity. Parameter names with "@".</summary>
public interface ISqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider
{
    string CreateFirstDependentEntitiesTableSqlScript();
    string CreateOrUpdateFirstDependentEntitySql(string tableName);
    string GetFirstDependentEntitiesSql(string tableName, IEnumerable<string> referencedEntityIdParameters);
}

/// <summary>Column names of the entity key index table.</summary>
public sealed record ChangeLogEntityKeyIndexEntry(string EntityType, string EntityKeyHash, int CurrentChangeSequence, int EntityId);

/// <summary>Column names of the entity reference count index table.</summary>
public sealed record ChangeLogEntityReferenceCountIndexEntry(int EntityId, int ReferenceCount);
