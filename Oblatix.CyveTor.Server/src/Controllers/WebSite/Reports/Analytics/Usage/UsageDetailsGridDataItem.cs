/*
 * One day's row in the usage details grid. The usage export turns its date, active, interruptions,
 * away and away-percentage values into one spreadsheet row, leaving null interruptions or
 * percentage blank.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageDetailsGridDataItem
{
    public DateTime Date { get; set; }

    public int? Active { get; set; }

    public int? Away { get; set; }

    public double? PercentAway { get; set; }

    public required DayWorkTypeInfoModel DayType { get; set; }

    public LeaveType LeaveType { get; set; }

    public int? Interruptions { get; set; }
}
