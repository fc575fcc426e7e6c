using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes
{
    /// <summary>
    /// The database of the change log index tables: one set of tables per change log and index.
    /// </summary>
    public interface IChangeLogIndexDatabase
    {
        ISqlDatabase Database { get; }

        /// <summary>
        /// The name of the index table, created first (by the given script with its {TableName}
        /// filled in) when it does not exist.
        /// </summary>
        Task<string> EnsureIndexTableAsync(string changeLogKey, string indexName, string? tableNameSuffix,
            string createTableScript, CancellationToken cancellationToken);

        Task DeleteIndexesAsync(string changeLogKey, CancellationToken cancellationToken);

        Task UpdateIndexesAsync(string changeLogKey, IReadOnlyList<Change> changes, CancellationToken cancellationToken);
    }

    internal static class IndexParameters
    {
        public static List<DbQueryParameter> Create(string prefix, IEnumerable<int> values) =>
            values.Select((v, i) => DbQueryParameter.Create($"{prefix}{i}", v)).ToList();
    }
}

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    public record EntityChange(int EntityId, int CurrentChangeSequence, ChangeType CurrentChangeType);

    public interface IChangeLogEntityChangeByEntityIdIndexDatabase
    {
        Task<IReadOnlyDictionary<int, EntityChange>> GetAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken);
        Task SetAsync(string changeLogKey, IEnumerable<EntityChange> entities, CancellationToken cancellationToken);
    }
}

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
    public record TypedEntityChange(int EntityId, string EntityType, int CurrentChangeSequence, ChangeType CurrentChangeType);

    public interface IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase
    {
        Task<TypedEntityChange[]> GetAsync(string changeLogKey, string entityType, int fromEntityId, int maxCount, CancellationToken cancellationToken);
        Task SetAsync(string changeLogKey, IEnumerable<TypedEntityChange> entities, CancellationToken cancellationToken);
    }
}

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityKey
{
    public interface IChangeLogEntityKeyIndexDatabase
    {
        Task<(int CurrentChangeSequence, int EntityId)?> GetAsync(string changeLogKey, string entityType, string entityKeyHash, CancellationToken cancellationToken);
        Task SetAsync(string changeLogKey, string entityType, string entityKeyHash, int currentChangeSequence, int entityId, CancellationToken cancellationToken);
    }
}

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityReferenceCount
{
    public interface IChangeLogEntityReferenceCountIndexDatabase
    {
        Task<IReadOnlyDictionary<int, int>> GetAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken);
        Task SetAsync(string changeLogKey, int entityId, int referenceCount, CancellationToken cancellationToken);
    }
}

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotEntitySequenceByEntityId
{
    public interface IChangeLogSnapshotEntitySequenceByEntityIdIndexDatabase
    {
        Task<IReadOnlyDictionary<int, int>> GetAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken);
        Task SetAsync(string changeLogKey, IReadOnlyDictionary<int, int> sequenceByEntityId, CancellationToken cancellationToken);
        Task DeleteAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken);
    }
}

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.SnapshotFirstDependentEntityByEntityId
{
    public record FirstDependentEntity(int ReferencedEntityId, int FirstDependentEntityId, int FirstDependentEntitySequence);

    public interface IChangeLogSnapshotFirstDependentEntityByEntityIdIndexDatabase
    {
        Task<FirstDependentEntity[]> GetAsync(string changeLogKey, int[] referencedEntityIds, CancellationToken cancellationToken);
        Task SetAsync(string changeLogKey, FirstDependentEntity entity, CancellationToken cancellationToken);
    }
}
