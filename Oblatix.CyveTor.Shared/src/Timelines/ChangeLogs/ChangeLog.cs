namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// The state of one change log: its key, its last change, and the highest entity id used in it.
/// </summary>
public class ChangeLog
{
    public string ChangeLogKey { get; }
    public RandomSequence? LastChangeId { get; }
    public int EntityId { get; }
    public RandomSequence? LastGarbageCollectedChangeId { get; }
    public DateTime? LastChangeAddedUtcTime { get; }

    public ChangeLog(string changeLogKey, RandomSequence? lastChangeId, int entityId,
        RandomSequence? lastGarbageCollectedChangeId, DateTime? lastChangeAddedUtcTime)
    {
        ChangeLogKey = changeLogKey;
        LastChangeId = lastChangeId;
        EntityId = entityId;
        LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
        LastChangeAddedUtcTime = lastChangeAddedUtcTime;
    }

    public static ChangeLog CreateEmpty(string changeLogKey) => new(changeLogKey, null, 0, null, null);

    public ChangeLog WithChanges(RandomSequence lastChangeId, int entityId, DateTime addedUtcTime) =>
        new(ChangeLogKey, lastChangeId, entityId, LastGarbageCollectedChangeId, addedUtcTime);
}
