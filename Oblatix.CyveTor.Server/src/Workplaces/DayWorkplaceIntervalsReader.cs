/*
 * Streams per-day workplace activity intervals built from computer-usage timelines. The user
 * overload builds a permission filter for viewing timelines, narrows it to one owner and passes it
 * to the filter overload. That overload loads all timelines, keeps matching computer-usage ones,
 * groups their keys by owner, reads each owner's activities over the date range with the
 * configured day-start shift, and yields one result per date.
 */
#nullable enable
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;

namespace Oblatix.CyveTor.Server.Workplaces;

public class DayWorkplaceIntervalsReader
{
    private readonly Timelines.Filtering.TimelineFilterFactory _timelineFilterFactory;
    private readonly Shared.Timelines.ITimelineService _timelineService;
    private readonly Shared.Reporting.ActivityReport.ActivityReader.IActivityReader _activityReader;
    private readonly Shared.AppSettings.GlobalAppSettings _appSettings;

    public DayWorkplaceIntervalsReader(
        Timelines.Filtering.TimelineFilterFactory timelineFilterFactory,
        Shared.Timelines.ITimelineService timelineService,
        Shared.Reporting.ActivityReport.ActivityReader.IActivityReader activityReader,
        Shared.AppSettings.GlobalAppSettings appSettings)
    {
        _timelineFilterFactory = timelineFilterFactory;
        _timelineService = timelineService;
        _activityReader = activityReader;
        _appSettings = appSettings;
    }

    public async IAsyncEnumerable<DayWorkplaceIntervals> GetAsync(
        int userId,
        DateOnly from,
        DateOnly to,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        using var profileTask = Shared.Profiling.Profiler.Task("DayWorkplaceIntervalsReader.GetAsync(userId, from, to)");

        var timelineOperationFilter = await _timelineFilterFactory.CreateForOperationAsync(
            Security.Operation.ViewTimelines,
            cancellationToken);

        // Both the permission filter and the owner check must pass, so a viewable timeline owned
        // by someone else is dropped.
        await using var enumerator = GetAsync(
                t => timelineOperationFilter(t) && t.OwnerId == userId,
                from,
                to,
                cancellationToken)
            .ConfigureAwait(false)
            .GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
            yield return enumerator.Current;
    }

    public async IAsyncEnumerable<DayWorkplaceIntervals> GetAsync(
        Func<Shared.Timelines.Timeline, bool> timelineFilter,
        DateOnly from,
        DateOnly to,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        using var profileTask = Shared.Profiling.Profiler.Task("DayWorkplaceIntervalsReader.GetAsync(timelineFilter, from, to)");

        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken)
                .ConfigureAwait(false))
            .Where(t => timelineFilter(t) && t.Schema.Type.Name == "CyveTor/ComputerUsage");

        // Grouping by owner lets one activity read cover all of an owner's timelines; an owner
        // with two computer-usage timelines gets one call with both keys.
        var timelinesDictionary = timelines
            .GroupBy(t => t.OwnerId)
            .ToDictionary(g => g.Key, g => g.Select(t => t.TimelineKey).ToArray());

        // Read once, so every owner's activities and intervals use the same shift even if settings
        // change mid-enumeration.
        var dayStartShift = _appSettings.GetSnapshot().GetDayStartShift();

        foreach (var (_, timelineKeys) in timelinesDictionary)
        {
            // Each owner's activities for the whole range are fully loaded before any result is
            // yielded.
            var activities = (await _activityReader
                .GetWorkplaceActivitiesAsync(timelineKeys, from, to, dayStartShift, cancellationToken)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false));

            // LINQ GroupBy keeps first-seen key order, so sorting first makes each owner's days
            // come out in ascending date order.
            var activitiesByDate = activities.OrderBy(a => a.Date).GroupBy(a => a.Date);
            foreach (var intervals in activitiesByDate.Select(g => DayWorkplaceIntervals.Create(g.Key, g, dayStartShift)))
                yield return intervals;
        }
    }
}
