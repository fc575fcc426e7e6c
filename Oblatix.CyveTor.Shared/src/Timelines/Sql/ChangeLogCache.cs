using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Timelines.Sql;

/// <summary>
/// Keeps, per timeline key, the current state of every entity of its change log (the snapshot)
/// and the sequence it was built up to, so that checking a new batch of changes does not read
/// the whole change log again. An entry is only a cache: it is dropped whenever it may be stale.
/// </summary>
public class ChangeLogCache
{
    private readonly ConcurrentDictionary<string, ChangeLogSnapshot> _snapshots = new();

    public ChangeLogSnapshot? Get(string timelineKey) => _snapshots.GetValueOrDefault(timelineKey);

    public void Set(string timelineKey, ChangeLogSnapshot snapshot) => _snapshots[timelineKey] = snapshot;

    public void Remove(string timelineKey) => _snapshots.TryRemove(timelineKey, out _);

    public void Clear() => _snapshots.Clear();
}

/// <summary>
/// The entities of a change log after applying its changes up to LastSequence, by entity id.
/// Deleted entities stay with their delete change, so their ids are not used again.
/// </summary>
public class ChangeLogSnapshot
{
    public long LastSequence { get; }
    public IReadOnlyDictionary<int, Change> Entities { get; }

    public ChangeLogSnapshot(long lastSequence, IReadOnlyDictionary<int, Change> entities)
    {
        LastSequence = lastSequence;
        Entities = entities;
    }

    public static readonly ChangeLogSnapshot Empty = new(0, new Dictionary<int, Change>());

    /// <summary>
    /// The snapshot after the given changes, which must follow LastSequence in order.
    /// Throws ArgumentException for a change that does not fit: a wrong sequence, a new entity
    /// whose id is taken, or an update or delete of an entity that does not exist or is deleted.
    /// </summary>
    public ChangeLogSnapshot Apply(IEnumerable<Change> changes)
    {
        var entities = new Dictionary<int, Change>(Entities);
        var lastSequence = LastSequence;
        foreach (var change in changes)
        {
            if (change.ChangeId == null || change.ChangeId.Sequence != lastSequence + 1)
                throw new ArgumentException(
                    $"Invalid change ID sequence. Expected {lastSequence + 1}, but was {change.ChangeId?.Sequence}.");

            var existing = entities.GetValueOrDefault(change.EntityId);
            switch (change.ChangeType)
            {
                case ChangeType.New when existing != null:
                    throw new ArgumentException($"Entity {change.EntityId} already exists.");
                case ChangeType.Update or ChangeType.Delete when existing == null || existing.ChangeType == ChangeType.Delete:
                    throw new ArgumentException($"Entity {change.EntityId} does not exist.");
                case ChangeType.Update or ChangeType.Delete when existing.EntityType != change.EntityType:
                    throw new ArgumentException(
                        $"Entity {change.EntityId} is of type {existing.EntityType}, not {change.EntityType}.");
            }

            entities[change.EntityId] = change.ApplyTo(existing);
            lastSequence = change.ChangeId.Sequence;
        }

        return new ChangeLogSnapshot(lastSequence, entities);
    }
}
