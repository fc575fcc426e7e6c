namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>
/// A user's attendance on one day; the web app gets the number and the translation key
/// "attendance.attendanceStatus." + the camel-cased name.
/// </summary>
public enum AttendanceStatus
{
    NoData,
    Active,
    Absent,
}
