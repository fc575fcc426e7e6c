namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;

public enum ChangeLogType
{
    Server,
    Client
}

/// <summary>
/// The names of the change log indexes, and which kind of change log keeps each.
/// </summary>
public static class ChangeLogIndexes
{
    public const string EntityChangeByEntityId = "EntityChangeByEntityId";
    public const string EntityChangeByEntityTypeAndId = "EntityChangeByEntityTypeAndId";
    public const string EntityKey = "EntityKey";
    public const string EntityReferenceCount = "EntityReferenceCount";
    public const string SnapshotEntitySequenceByEntityId = "SnapshotEntitySequenceByEntityId";
    public const string SnapshotFirstDependentEntityByEntityId = "SnapshotFirstDependentEntityByEntityId";

    public static string[] GetAllValid(ChangeLogType changeLogType) => changeLogType switch
    {
        ChangeLogType.Server =>
        [
            EntityChangeByEntityId, EntityChangeByEntityTypeAndId, SnapshotEntitySequenceByEntityId,
            SnapshotFirstDependentEntityByEntityId
        ],
        _ =>
        [
            EntityChangeByEntityId, EntityChangeByEntityTypeAndId, EntityKey, EntityReferenceCount,
            SnapshotEntitySequenceByEntityId, SnapshotFirstDependentEntityByEntityId
        ],
    };
}
