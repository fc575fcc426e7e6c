namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// One entry of a timeline's change log: a change of one entity (new, update or delete).
/// ChangeIds follow each other by sequence within a change log. For New, NewValues holds every
/// value; for Update, OldValues and NewValues hold only the changed keys.
/// </summary>
public class Change
{
    public RandomSequence ChangeId { get; }
    public ChangeType ChangeType { get; }
    public string EntityType { get; }
    public int EntityId { get; }
    public EntityValues? OldValues { get; }
    public EntityValues? NewValues { get; }

    /// <summary>
    /// True for a snapshot entry: NewValues then holds the entity's full current values.
    /// </summary>
    public bool IsSnapshot { get; }

    public DateTime AddedUtcTime { get; }

    /// <summary>
    /// The user name of who made the change on the server for the timeline's owner, or null when the owner (or the device) made it.
    /// </summary>
    public string? ChangeBy { get; }

    public Change(
        RandomSequence changeId,
        ChangeType changeType,
        string entityType,
        int entityId,
        EntityValues? oldValues,
        EntityValues? newValues,
        bool isSnapshot,
        DateTime addedUtcTime,
        string? changeBy)
    {
        ChangeId = changeId;
        ChangeType = changeType;
        EntityType = entityType;
        EntityId = entityId;
        OldValues = oldValues;
        NewValues = newValues;
        IsSnapshot = isSnapshot;
        AddedUtcTime = addedUtcTime;
        ChangeBy = changeBy;
    }

    public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues values, string? changeBy = null)
    {
        return new Change(changeId, ChangeType.New, entityType, entityId, null, values, false,
            TimeProviders.Clock.DateTimeUtcNow(), changeBy);
    }

    /// <summary>
    /// An update from this entity state (a snapshot) to the given values, holding only the
    /// values that differ; null when none differ.
    /// </summary>
    public Change? CreateUpdate(RandomSequence changeId, EntityValues values, string? changeBy = null)
    {
        if (ChangeType == ChangeType.Delete)
            throw new InvalidOperationException($"Entity {EntityType} {EntityId} is deleted.");

        var diff = (NewValues ?? EntityValues.Empty).Diff(values);
        if (diff == null)
            return null;

        return new Change(changeId, ChangeType.Update, EntityType, EntityId, diff.Value.OldValues, diff.Value.NewValues,
            false, TimeProviders.Clock.DateTimeUtcNow(), changeBy);
    }

    public Change CreateDelete(RandomSequence changeId, string? changeBy = null)
    {
        if (ChangeType == ChangeType.Delete)
            throw new InvalidOperationException($"Entity {EntityType} {EntityId} is already deleted.");

        return new Change(changeId, ChangeType.Delete, EntityType, EntityId, NewValues, null, false,
            TimeProviders.Clock.DateTimeUtcNow(), changeBy);
    }

    /// <summary>
    /// The entity state after this change, given the state before it (null for none).
    /// </summary>
    public Change ApplyTo(Change? snapshot)
    {
        var values = ChangeType switch
        {
            ChangeType.New => NewValues ?? EntityValues.Empty,
            ChangeType.Update => (snapshot?.NewValues ?? EntityValues.Empty).Merge(NewValues),
            _ => null
        };
        return new Change(ChangeId, ChangeType == ChangeType.Update ? ChangeType.New : ChangeType, EntityType, EntityId,
            null, values, true, AddedUtcTime, ChangeBy);
    }
}
