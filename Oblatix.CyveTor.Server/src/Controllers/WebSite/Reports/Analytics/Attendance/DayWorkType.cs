namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>
/// Whether a day is a work day, a weekend day or a work-free day (holiday).
/// </summary>
public enum DayWorkType
{
    WorkDay,
    Weekend,
    WorkFreeDay,
}
