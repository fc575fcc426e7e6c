/*
 * Immutable record pairing a user's display name with an attendance status code and two limit
 * flags.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;

public record AttendanceUserModel(string DisplayName, int AttendanceStatus, bool IsOverLimit, bool IsUnderLimit)
{
}
