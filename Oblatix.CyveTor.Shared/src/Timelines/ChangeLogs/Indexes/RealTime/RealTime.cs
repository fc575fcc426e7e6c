namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

/// <summary>
/// An index kept up to date while changes are added (rather than built later).
/// </summary>
public record RealTimeIndex(string Name, bool IsSnapshotIndex, ChangeLogType ChangeLogType);

public interface IRealTimeChangeLogIndexProvider
{
    IReadOnlyList<RealTimeIndex> GetRealTimeIndexes();
}

/// <summary>
/// The indexes that describe a change log's snapshot (its entities' current state).
/// </summary>
public class SnapshotIndexes
{
    public IReadOnlySet<string> Names { get; } = new HashSet<string>
    {
        ChangeLogIndexes.EntityChangeByEntityId,
        ChangeLogIndexes.EntityChangeByEntityTypeAndId,
        ChangeLogIndexes.SnapshotEntitySequenceByEntityId,
    };
}
