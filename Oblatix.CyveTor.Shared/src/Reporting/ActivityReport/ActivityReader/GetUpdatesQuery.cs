namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// The activities of one timeline changed after a change (exclusive) up to the report's position
/// (inclusive), limited to those overlapping the range. Computer usage activities are included only
/// when asked. IncludeUpdatesIfNoActivities carries the caller's wish for group, group list and folder
/// updates without a changed activity; the readers read updates through the changed activities.
/// </summary>
public record GetUpdatesQuery
{
    public GetUpdatesQuery(string timelineKey, RandomSequence? updatedAfterChangeId, RandomSequence? updatedUntilChangeId,
        DateTime? fromTime, DateTime? toTime, bool loadComputerUsageActivities = false, bool includeUpdatesIfNoActivities = false)
    {
        TimelineKey = timelineKey;
        UpdatedAfterChangeId = updatedAfterChangeId;
        UpdatedUntilChangeId = updatedUntilChangeId;
        FromTime = fromTime;
        ToTime = toTime;
        LoadComputerUsageActivities = loadComputerUsageActivities;
        IncludeUpdatesIfNoActivities = includeUpdatesIfNoActivities;
    }

    public string TimelineKey { get; init; }
    public RandomSequence? UpdatedAfterChangeId { get; init; }
    public RandomSequence? UpdatedUntilChangeId { get; init; }
    public DateTime? FromTime { get; init; }
    public DateTime? ToTime { get; init; }
    public bool LoadComputerUsageActivities { get; init; }
    public bool IncludeUpdatesIfNoActivities { get; init; }
}

/// <summary>
/// The activity times of the given timelines in a range, as the productivity reports read them.
/// </summary>
public record GetProductivityActivitiesQuery(IReadOnlySet<string> TimelineKeys, DateTime FromTime, DateTime ToTime);
