/*
 * Reads one dependency timeline's activities as auto-tag source activities, choosing the path by
 * whether the timeline has an external Source. Local timelines go through the cached local reader,
 * then through overnight filtering with the configured day-start shift, then through a check that
 * each activity overlaps the requested range. External timelines go through the cached
 * external-source reader. A failed external read is logged and yields an empty sequence instead of
 * an exception. Each activity is wrapped and streamed as it is produced.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class AutoTagDependedTimelineActivityReader
{
    private readonly LocalActivityReaderWithCaching _localActivityReader;
    private readonly ExternalSourceActivityReaderWithCaching _externalSourceActivityReader;
    private readonly ILogger<AutoTagDependedTimelineActivityReader> _logger;
    private readonly GlobalAppSettings _globalAppSettings;

    public AutoTagDependedTimelineActivityReader(LocalActivityReaderWithCaching localActivityReader, ExternalSourceActivityReaderWithCaching externalSourceActivityReader, ILogger<AutoTagDependedTimelineActivityReader> logger, GlobalAppSettings globalAppSettings)
    {
        _localActivityReader = localActivityReader;
        _externalSourceActivityReader = externalSourceActivityReader;
        _logger = logger;
        _globalAppSettings = globalAppSettings;
    }

    public async IAsyncEnumerable<IAutoTagSourceActivity> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string cacheId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (timeline.Source == null)
        {
            var activities = await _localActivityReader.GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken).ConfigureAwait(false);

            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // The comparisons are strict. For a range of 9:00 to 10:00, an activity ending exactly
            // at 9:00 or starting exactly at 10:00 is dropped.
            foreach (var activity in OvernightActivityFilter.Get(activities, dayStartShift).Where(a => a.EndTime.DateTime > (DateTime)fromTime && a.StartTime.DateTime < (DateTime)toTime))
            {
                yield return AutoTagSourceActivity.Create(activity, AutoTagActivityReportActivityReader.Instance);
            }
        }
        else
        {
            ExternalSourceActivity[] externalSourceActivities;
            // Only the read sits inside the try, since C# does not allow yield return in a try
            // block that has a catch.
            try
            {
                externalSourceActivities = await _externalSourceActivityReader.GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error reading activities from external timeline source {timeline.Source!.Name}");
                // Ends the sequence empty, so the caller gets no activities for this timeline
                // rather than an error.
                yield break;
            }

            // All of this timeline's activities share one wrapper reader that carries the
            // timeline's key.
            var externalSourceActivityReader = new AutoTagExternalSourceActivityReader(timeline.TimelineKey);
            foreach (var externalSourceActivity in externalSourceActivities)
            {
                yield return AutoTagSourceActivity.Create(externalSourceActivity, externalSourceActivityReader);
            }
        }
    }
}
