namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Which activities to read from the activity reports.
/// </summary>
public abstract record GetActivitiesQuery
{
    private GetActivitiesQuery()
    {
    }

    /// <summary>
    /// The activities of the given timelines that overlap the range (local times); an open bound
    /// does not limit.
    /// </summary>
    public sealed record General : GetActivitiesQuery
    {
        public General(IReadOnlyCollection<string> timeLines, DateTime? dateTimeFrom = null, DateTime? dateTimeTo = null,
            EnumerateActivitiesOrder? OrderBy = null)
        {
            TimelineKeys = timeLines;
            FromTime = dateTimeFrom;
            ToTime = dateTimeTo;
            Order = OrderBy;
        }

        public IReadOnlyCollection<string> TimelineKeys { get; init; }
        public DateTime? FromTime { get; init; }
        public DateTime? ToTime { get; init; }
        public EnumerateActivitiesOrder? Order { get; init; }
    }

    /// <summary>
    /// The given activities of one timeline.
    /// </summary>
    public sealed record ByActivityId(string TimelineKey, IReadOnlyCollection<int> ActivityIds) : GetActivitiesQuery;

    /// <summary>
    /// The last created activities of one timeline (highest ids first).
    /// </summary>
    public sealed record LastCreated(string TimelineKey, int Count) : GetActivitiesQuery;
}
