/*
 * Builds the day view's untagged-time intervals from an untagged-time report result. It groups the
 * result's untagged active intervals by date, using the given day-start shift and active-time
 * source. It keeps only the report's start date and converts each interval's second offsets into
 * JSON date-time values.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.UntaggedTime;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

public class DayViewUntaggedTimeViewModel
{
    public Interval<long>[] DateIntervals { get; private set; }

    public static DayViewUntaggedTimeViewModel CreateFromResult(UntaggedTimeReportResult result,
        UntaggedTimeActiveTimeSource activeTimeSource, DayStartShift shiftDayStart)
    {
        return new DayViewUntaggedTimeViewModel
        {
            DateIntervals = result.GetUntaggedActiveIntervalsByDate(shiftDayStart, activeTimeSource)
                .Where(x => x.Date == result.FromDate.ToDate())
                .SelectMany(x =>
                    x.Intervals.Select(y => new Interval<long>(
                        JsonHelper.ToJsonDateTime(x.Date.StartDateTime().AddSeconds(y.Start)),
                        JsonHelper.ToJsonDateTime(x.Date.StartDateTime().AddSeconds(y.End))))
                )
                .ToArray()
        };
    }
}
