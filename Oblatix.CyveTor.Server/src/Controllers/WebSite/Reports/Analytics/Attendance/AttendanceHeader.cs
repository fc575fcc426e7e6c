/*
 * Sums attendance totals for the report header. One constructor adds up per-user AttendanceItem
 * counts, and the other counts the slots of per-day AttendanceDetailsItem rows. The percentage is
 * derived on read from the active and total workday counts.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public class AttendanceHeader
{
    public int TotalWorkdays { get; set; }
    public int TotalActiveWorkdays { get; set; }
    public int TotalAbsentWorkdays { get; set; }
    public decimal? PercentWorkdaysWorked
    {
        get
        {
            if (TotalWorkdays > 0)
            {
                // The cast to decimal keeps fractions, so 15 active days out of 20 gives 75. With
                // zero workdays the result is null rather than a division by zero.
                return (decimal)TotalActiveWorkdays / TotalWorkdays * 100;
            }

            return null;
        }
    }

    public int TotalActiveWorkFreeDays { get; set; }
    public int TotalLeaveDays { get; set; }

    public AttendanceHeader(AttendanceItem[] items)
    {
        TotalWorkdays = items.Sum(x => x.TotalWorkdayCount);
        TotalActiveWorkdays = items.Sum(x => x.ActiveWorkdayCount);
        TotalAbsentWorkdays = items.Sum(x => x.AbsentWorkdayCount);
        TotalActiveWorkFreeDays = items.Sum(x => x.ActiveWorkFreeDayCount);
        TotalLeaveDays = items.Sum(x => x.LeaveWorkdaysCount);
    }

    public AttendanceHeader(AttendanceDetailsItem[] items)
    {
        // Every Users slot on a workday is counted here, null slots included, because the
        // predicate ignores the user.
        TotalWorkdays = items.Sum(x => x.Users?.Count(_ => x.DayType.Type == DayWorkType.WorkDay) ?? 0);

        TotalActiveWorkdays =
            items.Sum(x => x.Users?.Count(u => u?.AttendanceStatus == AttendanceStatus.Active && x.DayType.Type == DayWorkType.WorkDay) ?? 0);
        
        TotalAbsentWorkdays =
            items.Sum(x => x.Users?.Count(u => u?.AttendanceStatus == AttendanceStatus.Absent && x.DayType.Type == DayWorkType.WorkDay) ??
                           0);

        TotalActiveWorkFreeDays =
            items.Sum(x => (x.DayType.Type == DayWorkType.WorkFreeDay && x.Users != null)
                               ? x.Users.Count(u => u?.AttendanceStatus == AttendanceStatus.Active)
                               : 0);

        // Leave days are counted only on workdays, as one per listed username. LeaveTypesWithUsers
        // is set only for filter 2 or single-user rows.
        TotalLeaveDays =
            items.Where(x => x.DayType.Type == DayWorkType.WorkDay)
                 .Sum(x => x.LeaveTypesWithUsers?.Sum(l => l.Usernames.Length) ?? 0);
    }
}
