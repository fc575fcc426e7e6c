/*
 * Holds one day's row of a start/end report: the date, its required work-day type, the leave type,
 * and nullable start, end, active, duration and expected times, any of which may be absent.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public class StartEndDetailsItem
{
    public DateTime Date { get; set; }

    /// <summary>
    /// Marked required, so every object initializer must set it.
    /// </summary>
    public required DayWorkTypeInfoModel DayType { get; set; }

    public LeaveType LeaveType { get; set; }

    public int? StartTime { get; set; }

    public int? EndTime { get; set; }

    public int? AverageActiveTime { get; set; }

    public int? Duration { get; set; }

    public int? ExpectedDuration { get; set; }

    public int? DurationDiff { get; set; }

    public int? ExpectedStartTime { get; set; }
    public int? ExpectedEndTime { get; set; }
}
