using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.Usage;

/// <summary>
/// Whether an activity falls in the weekdays and clock hours of a group's detail list, by its own
/// local start time.
/// </summary>
public static class UsageSingleGetDetailsFilter
{
    /// <summary>The weekday is that of the day the activity starts in, days starting at the day start shift.</summary>
    public static bool IsWithinDayOfWeek(ActivityReportActivity activity, UsageSingleGetDetailsQuery query, DayStartShift dayStartShift) =>
        query.DaysOfWeek is null || query.DaysOfWeek.Contains(activity.StartTime.ShiftedStartDate(dayStartShift).DayOfWeek);

    public static bool IsWithinHourOfDay(ActivityReportActivity activity, UsageSingleGetDetailsQuery query) =>
        query.HoursOfDay is null || query.HoursOfDay.Contains(activity.StartTime.Hour);
}
