using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.UntaggedTime;

/// <summary>
/// Where active time comes from: the active computer usage recorded in the history timelines, or
/// any computer usage.
/// </summary>
public enum UntaggedTimeActiveTimeSource
{
    History,
    ComputerUsage,
}

/// <summary>
/// The active time of one user in a date range that no tag covers.
/// </summary>
public record GetUntaggedTimeQuery(Date From, Date To, DayStartShift DayStartShift, int UserId);

/// <summary>
/// The user's active and tagged times in the range (local times).
/// </summary>
public class UntaggedTimeReportResult
{
    public UntaggedTimeReportResult(Date fromDate, Date toDate, Interval<DateTime>[] activeIntervals, Interval<DateTime>[] allComputerUsageIntervals,
        Interval<DateTime>[] taggedIntervals)
    {
        FromDate = fromDate.StartDateTime();
        ToDate = toDate.StartDateTime();
        ActiveIntervals = activeIntervals;
        AllComputerUsageIntervals = allComputerUsageIntervals;
        TaggedIntervals = taggedIntervals;
    }

    /// <summary>The first and last dates of the range, at midnight.</summary>
    public DateTime FromDate { get; }
    public DateTime ToDate { get; }
    public Interval<DateTime>[] ActiveIntervals { get; }
    public Interval<DateTime>[] AllComputerUsageIntervals { get; }
    public Interval<DateTime>[] TaggedIntervals { get; }

    /// <summary>
    /// Per day of the range (days starting at the day start shift), the untagged active intervals
    /// as seconds from that date's midnight. Days without untagged time are left out.
    /// </summary>
    public IEnumerable<(Date Date, Interval<int>[] Intervals)> GetUntaggedActiveIntervalsByDate(DayStartShift dayStartShift,
        UntaggedTimeActiveTimeSource activeTimeSource)
    {
        var active = activeTimeSource == UntaggedTimeActiveTimeSource.History ? ActiveIntervals : AllComputerUsageIntervals;
        var untagged = active.SubtractIntervals(TaggedIntervals).ToArray();
        var shift = TimeSpan.FromHours(dayStartShift.Hours);

        for (var date = FromDate.ToDate(); date <= ToDate.ToDate(); date = date.AddDays(1))
        {
            var dayStart = date.StartDateTime();
            var day = new Interval<DateTime>(dayStart + shift, dayStart.AddDays(1) + shift);
            var intervals = untagged
                .Select(i => i.Intersect(day))
                .Where(i => i != null && i.End > i.Start)
                .Select(i => new Interval<int>((int)(i!.Start - dayStart).TotalSeconds, (int)(i.End - dayStart).TotalSeconds))
                .ToArray();
            if (intervals.Length > 0)
                yield return (date, intervals);
        }
    }
}

public class UntaggedTimeReports
{
    private readonly IActivityReportDatabase _database;
    private readonly ITimelineService _timelineService;

    public UntaggedTimeReports(IActivityReportDatabase database, ITimelineService timelineService)
    {
        _database = database;
        _timelineService = timelineService;
    }

    public async Task<UntaggedTimeReportResult> GetAsync(GetUntaggedTimeQuery query, CancellationToken cancellationToken)
    {
        var shift = TimeSpan.FromHours(query.DayStartShift.Hours);
        var fromTime = query.From.StartDateTime() + shift;
        var toTime = query.To.EndDateTime() + shift;

        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.OwnerId == query.UserId)
            .ToArray();
        var computerUsageKeys = timelines.Where(t => t.Schema.Type.Name == Timeline.TimelineTypes.ComputerUsage).Select(t => t.PublishKey).ToArray();
        var tagKeys = timelines.Where(t => t.Schema.Type.Name == Timeline.TimelineTypes.Tags).Select(t => t.PublishKey).ToArray();

        var usage = await ReadAsync(computerUsageKeys).ConfigureAwait(false);
        var tags = await ReadAsync(tagKeys).ConfigureAwait(false);

        return new UntaggedTimeReportResult(query.From, query.To,
            usage.Where(a => a.IsActive).Select(ToInterval).JoinIntervals().ToArray(),
            usage.Select(ToInterval).JoinIntervals().ToArray(),
            tags.Select(ToInterval).JoinIntervals().ToArray());

        async Task<ActivityTime[]> ReadAsync(string[] publishKeys) => publishKeys.Length == 0
            ? []
            : await _database.GetActivityTimesAsync(publishKeys, fromTime, toTime, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        static Interval<DateTime> ToInterval(ActivityTime a) => new(a.StartTime.DateTime, a.EndTime.DateTime);
    }
}
