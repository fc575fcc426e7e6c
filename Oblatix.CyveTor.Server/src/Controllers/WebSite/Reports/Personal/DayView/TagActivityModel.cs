/*
 * Request body for tagging an activity on a day, with its intervals sent as millisecond pairs.
 * ActivityTimeIntervals turns each pair into an activity time interval in the time zone it is
 * given.
 */
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

public class TagActivityModel
{
    public int? ActivityId { get; set; }

    public string? TagCombination { get; set; }

    public string? Notes { get; set; }

    public TimeInterval[]? TimeIntervals { get; set; }

    public DateOnly Date { get; set; }

    public bool IsBillable { get; set; }

    public int? UserId { get; set; }

    public ActivityTimeInterval[] ActivityTimeIntervals(TimeZoneInfo timezone)
    {
        // Elements may be null wherever CreateValidOrNull rejects an interval.
        return TimeIntervals.Select(x => x.Create(timezone)).ToArray();
    }
}

public class TimeInterval
{
    public long FromMilliSeconds { get; set; }

    public long ToMilliSeconds { get; set; }

    public ActivityTimeInterval? Create(TimeZoneInfo timeZone)
    {
        // The offset found for the start time is applied to both ends of the interval.
        var offset = timeZone.GetUtcOffset(JsonHelper.FromJsonDateTime(FromMilliSeconds));
        return ActivityTimeInterval.CreateValidOrNull(
            new DateTimeOffset(JsonHelper.FromJsonDateTime(FromMilliSeconds), offset),
            new DateTimeOffset(JsonHelper.FromJsonDateTime(ToMilliSeconds), offset)
        );
    }
}
