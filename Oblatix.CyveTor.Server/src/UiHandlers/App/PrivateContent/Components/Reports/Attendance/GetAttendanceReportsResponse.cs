/*
 * Shapes the attendance report answer: optional per-group rows of workday counts, plus one header
 * of totals across them.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

public record GetAttendanceReportResponse(AttendanceReportItemModel[]? Items, AttendanceReportHeaderModel Header);

public record AttendanceReportItemModel(String? GroupId, String? GroupName, Int32 ActiveWorkdayCount, Int32 AbsentWorkdayCount, Int32 ActiveWorkFreeDayCount, Int32 LeaveWorkdaysCount, Int32 TotalWorkdayCount);

/// <summary>
/// PercentWorkdaysWorked is nullable, so a header can carry totals without any percentage.
/// </summary>
public record AttendanceReportHeaderModel(Int32 TotalWorkdays, Int32 TotalActiveWorkdays, Int32 TotalAbsentWorkdays, Int32 TotalActiveWorkFreeDays, Int32 TotalLeaveDays, Decimal? PercentWorkdaysWorked);
