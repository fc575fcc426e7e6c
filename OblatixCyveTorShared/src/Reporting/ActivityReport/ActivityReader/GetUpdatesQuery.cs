namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// The activities of one timeline changed after a change (exclusive) up to the report's position
/// (inclusive), limited to those overlapping the range. Computer usage activities are included only
/// when asked.
/// </summary>
public record GetUpdatesQuery(
    string TimelineKey,
    RandomSequence? UpdatedAfterChangeId,
    RandomSequence? UpdatedUntilChangeId,
    DateTime? FromTime,
    DateTime? ToTime,
    bool loadComputerUsageActivities = false)
{
    public bool LoadComputerUsageActivities { get; init; } = loadComputerUsageActivities;
}

/// <summary>
/// The activity times of the given timelines in a range, as the productivity reports read them.
/// </summary>
public record GetProductivityActivitiesQuery(IReadOnlySet<string> TimelineKeys, DateTime FromTime, DateTime ToTime);
