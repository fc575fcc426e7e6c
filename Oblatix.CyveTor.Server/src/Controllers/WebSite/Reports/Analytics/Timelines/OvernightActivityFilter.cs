/*
 * Sorts report activities by start time and then end time, and wraps each one in an adapter that
 * exposes its times and active state. It then runs the shared overnight filter in ascending order
 * with the given day start shift and unwraps the surviving originals, so callers only see
 * ActivityReportActivity.
 */
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers.ActivityWithTime;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public static class OvernightActivityFilter
{
    public static IEnumerable<ActivityReportActivity> Get(IEnumerable<ActivityReportActivity> activitiesToFilter,
        DayStartShift dayStartShift)
    {
        // Sorting first matches the Ascending order passed to FilterOvernight.
        return activitiesToFilter
            .OrderBy(a => a.StartTime)
            .ThenBy(a => a.EndTime)
            .Select(a => new OvernightActivityFilterActivity(a))
            .FilterOvernight(ActivityWithTimeOrder.Ascending, dayStartShift)
            .Select(a => a.Activity);
    }

    private record OvernightActivityFilterActivity : IActivityWithTime<OvernightActivityFilterActivity>
    {
        public OvernightActivityFilterActivity(ActivityReportActivity activity)
        {
            Activity = activity;
            StartTime = activity.StartTime;
            EndTime = activity.EndTime;
            // A missing IsActive counts as active.
            IsActive = activity.IsActive ?? true;
        }

        public ActivityReportActivity Activity { get; }

        public bool IsActive { get; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }

        /// <summary>
        /// Clone rebuilds from the wrapped activity, so changed StartTime or EndTime values are not
        /// copied.
        /// </summary>
        OvernightActivityFilterActivity IActivityWithTime<OvernightActivityFilterActivity>.Clone() =>
            new(Activity);
    }
}
