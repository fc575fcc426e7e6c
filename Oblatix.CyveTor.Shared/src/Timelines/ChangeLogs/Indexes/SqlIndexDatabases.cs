using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityKey;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotEntitySequenceByEntityId;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotFirstDependentEntityByEntityId;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;

public class SqlChangeLogEntityChangeByEntityIdIndexDatabase(
    IChangeLogIndexDatabase indexDatabase,
    ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider provider) : IChangeLogEntityChangeByEntityIdIndexDatabase
{
    private Task<string> TableAsync(string key, CancellationToken ct) =>
        indexDatabase.EnsureIndexTableAsync(key, ChangeLogIndexes.EntityChangeByEntityId, null, provider.CreateIndexTableSqlScript(), ct);

    public async Task<IReadOnlyDictionary<int, EntityChange>> GetAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken)
    {
        if (entityIds.Length == 0)
            return new Dictionary<int, EntityChange>();
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        var parameters = IndexParameters.Create("EntityId", entityIds);
        using var connection = await indexDatabase.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync(provider.GetEntitiesSql(table, parameters.Select(p => "@" + p.Name)), parameters,
            r => new EntityChange(r.GetInt32(0), r.GetInt32(1), (ChangeType)r.GetInt32(2)), cancellationToken).ConfigureAwait(false);
        return rows.ToDictionary(r => r.EntityId);
    }

    public async Task SetAsync(string changeLogKey, IEnumerable<EntityChange> entities, CancellationToken cancellationToken)
    {
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        using var transaction = await indexDatabase.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var entity in entities)
            await transaction.ExecuteNonQueryAsync(provider.CreateOrUpdateEntitySql(table),
            [
                DbQueryParameter.Create("EntityId", entity.EntityId),
                DbQueryParameter.Create("CurrentChangeSequence", entity.CurrentChangeSequence),
                DbQueryParameter.Create("CurrentChangeType", (int)entity.CurrentChangeType),
            ], cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

public class SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase(
    IChangeLogIndexDatabase indexDatabase,
    ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider provider) : IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase
{
    private Task<string> TableAsync(string key, CancellationToken ct) =>
        indexDatabase.EnsureIndexTableAsync(key, ChangeLogIndexes.EntityChangeByEntityTypeAndId, null, provider.CreateIndexTableSqlScript(), ct);

    public async Task<TypedEntityChange[]> GetAsync(string changeLogKey, string entityType, int fromEntityId, int maxCount,
        CancellationToken cancellationToken)
    {
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        using var connection = await indexDatabase.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QueryAsync(provider.GetEntitiesSql(table),
        [
            DbQueryParameter.Create("EntityType", entityType),
            DbQueryParameter.Create("FromEntityId", fromEntityId),
            DbQueryParameter.Create("MaxCount", maxCount),
        ], r => new TypedEntityChange(r.GetInt32(0), entityType, r.GetInt32(1), (ChangeType)r.GetInt32(2)), cancellationToken).ConfigureAwait(false);
    }

    public async Task SetAsync(string changeLogKey, IEnumerable<TypedEntityChange> entities, CancellationToken cancellationToken)
    {
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        var list = entities.ToArray();
        if (list.Length == 0)
            return;
        using var transaction = await indexDatabase.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        var parameters = IndexParameters.Create("EntityId", list.Select(e => e.EntityId));
        var existing = (await transaction.QueryAsync(provider.GetEntityIdsSql(table, parameters.Select(p => "@" + p.Name)), parameters,
            r => r.GetInt32(0), cancellationToken).ConfigureAwait(false)).ToHashSet();
        foreach (var entity in list)
            await transaction.ExecuteNonQueryAsync(existing.Contains(entity.EntityId) ? provider.UpdateEntitySql(table) : provider.CreateEntitySql(table),
            [
                DbQueryParameter.Create("EntityId", entity.EntityId),
                DbQueryParameter.Create("EntityType", entity.EntityType),
                DbQueryParameter.Create("CurrentChangeSequence", entity.CurrentChangeSequence),
                DbQueryParameter.Create("CurrentChangeType", (int)entity.CurrentChangeType),
                DbQueryParameter.Create("BaseState", null),
            ], cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

public class SqlChangeLogEntityKeyIndexDatabase(
    IChangeLogIndexDatabase indexDatabase,
    ISqlChangeLogEntityKeyIndexDatabaseProvider provider) : IChangeLogEntityKeyIndexDatabase
{
    private Task<string> TableAsync(string key, CancellationToken ct) =>
        indexDatabase.EnsureIndexTableAsync(key, ChangeLogIndexes.EntityKey, null, provider.CreateIndexTableSqlScript(), ct);

    public async Task<(int CurrentChangeSequence, int EntityId)?> GetAsync(string changeLogKey, string entityType, string entityKeyHash,
        CancellationToken cancellationToken)
    {
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        using var connection = await indexDatabase.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync(provider.GetSql(table),
            [DbQueryParameter.Create("EntityType", entityType), DbQueryParameter.Create("EntityKeyHash", entityKeyHash)],
            r => (r.GetInt32(0), r.GetInt32(1)), cancellationToken).ConfigureAwait(false);
        return rows.Length == 0 ? null : rows[0];
    }

    public async Task SetAsync(string changeLogKey, string entityType, string entityKeyHash, int currentChangeSequence, int entityId,
        CancellationToken cancellationToken)
    {
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        var parameters = new[]
        {
            DbQueryParameter.Create("EntityType", entityType),
            DbQueryParameter.Create("EntityKeyHash", entityKeyHash),
            DbQueryParameter.Create("CurrentChangeSequence", currentChangeSequence),
            DbQueryParameter.Create("EntityId", entityId),
        };
        using var transaction = await indexDatabase.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        await transaction.ExecuteNonQueryAsync(provider.DeleteEntitySql(table), parameters, cancellationToken).ConfigureAwait(false);
        await transaction.ExecuteNonQueryAsync(provider.CreateEntitySql(table), parameters, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

public class SqlChangeLogEntityReferenceCountIndexDatabase(
    IChangeLogIndexDatabase indexDatabase,
    ISqlChangeLogEntityReferenceCountIndexDatabaseProvider provider) : IChangeLogEntityReferenceCountIndexDatabase
{
    private Task<string> TableAsync(string key, CancellationToken ct) =>
        indexDatabase.EnsureIndexTableAsync(key, ChangeLogIndexes.EntityReferenceCount, null, provider.CreateIndexTableSqlScript(), ct);

    public async Task<IReadOnlyDictionary<int, int>> GetAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken)
    {
        if (entityIds.Length == 0)
            return new Dictionary<int, int>();
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        var parameters = IndexParameters.Create("EntityId", entityIds);
        using var connection = await indexDatabase.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync(provider.GetEntitiesSql(table, parameters.Select(p => p.Name)), parameters,
            r => (Id: r.GetInt32(0), Count: r.GetInt32(1)), cancellationToken).ConfigureAwait(false);
        return rows.ToDictionary(r => r.Id, r => r.Count);
    }

    public async Task SetAsync(string changeLogKey, int entityId, int referenceCount, CancellationToken cancellationToken)
    {
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        var parameters = new[] { DbQueryParameter.Create("EntityId", entityId), DbQueryParameter.Create("ReferenceCount", referenceCount) };
        using var transaction = await indexDatabase.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        if (await transaction.ExecuteNonQueryAsync(provider.UpdateEntitySql(table), parameters, cancellationToken).ConfigureAwait(false) == 0)
            await transaction.ExecuteNonQueryAsync(provider.CreateEntitySql(table), parameters, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

public class SqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase(
    IChangeLogIndexDatabase indexDatabase,
    ISqlChangeLogSnapshotEntitySequenceByEntityIdIndexDatabaseProvider provider) : IChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase
{
    private Task<string> TableAsync(string key, CancellationToken ct) =>
        indexDatabase.EnsureIndexTableAsync(key, ChangeLogIndexes.SnapshotEntitySequenceByEntityId, null, provider.CreateIndexTableSqlScript(), ct);

    public async Task<IReadOnlyDictionary<int, int>> GetAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken)
    {
        if (entityIds.Length == 0)
            return new Dictionary<int, int>();
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        var parameters = IndexParameters.Create("EntityId", entityIds);
        using var connection = await indexDatabase.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync(provider.GetEntitiesSql(table, parameters.Select(p => "@" + p.Name)), parameters,
            r => (Id: r.GetInt32(0), Sequence: r.GetInt32(1)), cancellationToken).ConfigureAwait(false);
        return rows.ToDictionary(r => r.Id, r => r.Sequence);
    }

    public async Task SetAsync(string changeLogKey, IReadOnlyDictionary<int, int> sequenceByEntityId, CancellationToken cancellationToken)
    {
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        using var transaction = await indexDatabase.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var (entityId, sequence) in sequenceByEntityId)
            await transaction.ExecuteNonQueryAsync(provider.CreateOrUpdateEntitySql(table),
                [DbQueryParameter.Create("EntityId", entityId), DbQueryParameter.Create("Sequence", sequence)], cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken)
    {
        if (entityIds.Length == 0)
            return;
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        var parameters = IndexParameters.Create("EntityId", entityIds);
        using var connection = await indexDatabase.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteNonQueryAsync(provider.DeleteEntitiesSql(table, parameters.Select(p => "@" + p.Name)), parameters, cancellationToken)
            .ConfigureAwait(false);
    }
}

public class SqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabase(
    IChangeLogIndexDatabase indexDatabase,
    ISqlChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabaseProvider provider) : IChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabase
{
    private Task<string> TableAsync(string key, CancellationToken ct) =>
        indexDatabase.EnsureIndexTableAsync(key, ChangeLogIndexes.SnapshotFirstDependentEntityByEntityId, "FirstDependent",
            provider.CreateFirstDependentEntitiesTableSqlScript(), ct);

    public async Task<FirstDependentEntity[]> GetAsync(string changeLogKey, int[] referencedEntityIds, CancellationToken cancellationToken)
    {
        if (referencedEntityIds.Length == 0)
            return [];
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        var parameters = IndexParameters.Create("EntityId", referencedEntityIds);
        using var connection = await indexDatabase.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QueryAsync(provider.GetFirstDependentEntitiesSql(table, parameters.Select(p => "@" + p.Name)), parameters,
            r => new FirstDependentEntity(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2)), cancellationToken).ConfigureAwait(false);
    }

    public async Task SetAsync(string changeLogKey, FirstDependentEntity entity, CancellationToken cancellationToken)
    {
        var table = await TableAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
        using var connection = await indexDatabase.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteNonQueryAsync(provider.CreateOrUpdateFirstDependentEntitySql(table),
        [
            DbQueryParameter.Create("ReferencedEntityId", entity.ReferencedEntityId),
            DbQueryParameter.Create("FirstDependentEntityId", entity.FirstDependentEntityId),
            DbQueryParameter.Create("FirstDependentEntitySequence", entity.FirstDependentEntitySequence),
            DbQueryParameter.Create("DependentEntitySequenceChunkIndexes", Array.Empty<byte>()),
        ], cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Brings the real-time indexes of a change log up to date with a batch of changes.
/// </summary>
public class ChangeLogIndexUpdaters(
    IChangeLogEntityChangeByEntityIdIndexDatabase entityChangeByEntityId,
    IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase entityChangeByEntityTypeAndId,
    IChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase snapshotEntitySequenceByEntityId)
{
    public async Task UpdateAsync(string changeLogKey, IReadOnlyList<Change> changes, CancellationToken cancellationToken)
    {
        var lastChanges = changes.GroupBy(c => c.EntityId).Select(g => g.Last()).ToArray();
        if (lastChanges.Length == 0)
            return;

        await entityChangeByEntityId.SetAsync(changeLogKey,
            lastChanges.Select(c => new EntityChange(c.EntityId, c.ChangeId.Sequence, c.ChangeType)), cancellationToken).ConfigureAwait(false);
        await entityChangeByEntityTypeAndId.SetAsync(changeLogKey,
            lastChanges.Select(c => new TypedEntityChange(c.EntityId, c.EntityType, c.ChangeId.Sequence, c.ChangeType)), cancellationToken).ConfigureAwait(false);
        await snapshotEntitySequenceByEntityId.DeleteAsync(changeLogKey,
            lastChanges.Where(c => c.ChangeType == ChangeType.Delete).Select(c => c.EntityId).ToArray(), cancellationToken).ConfigureAwait(false);
        await snapshotEntitySequenceByEntityId.SetAsync(changeLogKey,
            lastChanges.Where(c => c.ChangeType != ChangeType.Delete).ToDictionary(c => c.EntityId, c => c.ChangeId.Sequence), cancellationToken).ConfigureAwait(false);
    }
}
