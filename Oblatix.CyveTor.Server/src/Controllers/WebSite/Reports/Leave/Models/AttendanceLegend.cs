/*
 * Holds one person's attendance summary: leave work-day totals per type, counts of each kind of
 * day, and remaining annual leave.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

public class AttendanceLegend
{
    public LeaveByTypeTotalWorkDays[] Types { get; set; }

    public int ActiveDaysCount { get; set; }

    public int AbsentDaysCount { get; set; }

    public int WeekendsCount { get; set; }

    public int WorkFreeDaysCount { get; set; }

    public YearAnnualLeaveRemainingModel AnnualLeaveRemaining { get; set; }
}
