/*
 * Reads one timeline's activities between two times and turns them into time sheet rows passed to
 * a callback. The whole query result is loaded into memory first. Then each tagged activity,
 * optionally only billable ones, becomes a row with its tag name, labels, user and device. That
 * row is split by day before each piece is handed to the callback.
 */
using System;
using System.Linq;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    public class TimeSheetActivityReader
    {
        private readonly IActivityReader _activityReader;

        public TimeSheetActivityReader(IActivityReader activityReader)
        {
            _activityReader = activityReader;
        }

        public async Task EnumerateActivitiesAsync(ServerUser user, Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime, bool onlyBillable, DayStartShift dayStartShift, Action<TimeSheetActivity> onActivityReady, System.Threading.CancellationToken cancellationToken)
        {
            var query = new GetActivitiesQuery.General([timeline.TimelineKey], fromTime, toTime, null);

            // The result is fully read before any callback runs, so a slow callback does not hold
            // the reader open.
            var activities = await _activityReader.GetAsync(query, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);


            foreach (var activity in activities)
            {
                // Cancellation is checked once per activity, not once per day piece.
                cancellationToken.ThrowIfCancellationRequested();

                // Activities without a group list have no tags, so they produce no rows.
                if (activity.GroupListId == null) continue;

                var group = activity.GroupList.Groups.Select(g => g.Key).ToArray();
                var labels = TagUtil.GetLabels(group);

                // This uses the same case-insensitive label match as the Billable column.
                if (onlyBillable && !labels.Contains(TagLabels.Billable, StringComparer.OrdinalIgnoreCase)) continue;


                // Notes is asserted non-null here, but the Notes column still maps null to an
                // empty string.
                var item = new TimeSheetActivity
                {
                    DisplayName = TagUtil.GetTagCombinationDisplayName(TagUtil.GetDisplayKey(group)),
                    StartTime = activity.StartTime,
                    EndTime = activity.EndTime,
                    DayStartShift = dayStartShift,
                    Notes = activity.Notes!,
                    User = user.DisplayName,
                    Source = TimelineDevice.CreateName(timeline.GetDeviceDisplayName(timelineEnvironment), user.DisplayName),
                    Labels = labels
                };

                // An activity that crosses the shifted day boundary becomes one piece per day.
                // Each piece goes to onActivityReady in order, on this thread.
                item.GetActivitySplitByDays(dayStartShift).Each(onActivityReady);


            }
        }
    }
}
