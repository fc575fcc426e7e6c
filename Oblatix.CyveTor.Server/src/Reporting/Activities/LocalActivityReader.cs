/*
 * Reads locally stored activities for one timeline over a time range, inside a profiler task.
 * Auto-tag and external source timelines are rejected first. It then builds a general query for
 * that single timeline key and collects the async results into an array.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using System.Linq;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class LocalActivityReader
{
    private readonly IActivityReader _activityReader;

    public LocalActivityReader(IActivityReader activityReader)
    {
        _activityReader = activityReader;
    }

    public async Task<ActivityReportActivity[]> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(LocalActivityReader) + '.' + nameof(GetActivitiesAsync));

        // Auto-tag timelines are detected by comparing schema type names rather than schema
        // objects.
        if (timeline.Schema.Type.Name == ChangeLogSchemas.AutoTag.Type.Name)
        {
            throw new ArgumentException("Timeleline is AutoTag timeline");
        }

        // Timelines with a source are served by ExternalSourceActivityReader, which requires one.
        if (timeline.Source != null)
        {
            throw new ArgumentException("Timeline is external source timeline");
        }

        var activitiesQuery = new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, ((DateTime)fromTime), ((DateTime)toTime));
        // The query stream is fully read before returning, so callers receive a complete array.
        var activities = await _activityReader.GetAsync(activitiesQuery, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return activities;
    }
}
