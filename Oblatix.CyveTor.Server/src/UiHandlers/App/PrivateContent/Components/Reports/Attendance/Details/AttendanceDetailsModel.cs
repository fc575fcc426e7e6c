/*
 * Records that carry data for an attendance details report: per-type leave info, work-day totals
 * per leave type, and a legend of day counts with remaining annual leave. The request record goes
 * through the mediator and is answered with a GetAttendanceDetailsReportResponse.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;

public record AttendanceLeaveTypeModel(
    int Id,
    string Name,
    string Color,
    string? SpecialType,
    bool IsEditable)
{
    /// <summary>
    /// Copies the five fields one to one from the source model, so Name and Color pass through
    /// unchanged.
    /// </summary>
    public static AttendanceLeaveTypeModel CreteFromModel(LeaveTypeModel withTranslatedName)
    {
        return new AttendanceLeaveTypeModel(
            withTranslatedName.Id,
            withTranslatedName.Name,
            withTranslatedName.Color,
            withTranslatedName.SpecialType,
            withTranslatedName.IsEditable);
    }
}

public record AttendanceLeaveTypeWithUsersModel(
    LeaveTypeWithTranslatedName Type,
    string[] Usernames,
    int? LeaveId);

public record AttendanceLeaveTypeTotalWorkDaysModel(
    AttendanceLeaveTypeModel Type, 
    decimal TotalWorkDays);

/// <summary>
/// Each entry in Types pairs a leave type with its decimal work-day total, so fractional days can
/// be kept.
/// </summary>
public record AttendanceLegendModel(
    AttendanceLeaveTypeTotalWorkDaysModel[] Types,
    int ActiveDaysCount,
    int AbsentDaysCount,
    int WeekendsCount,
    int WorkFreeDaysCount,
    AttendanceYearAnnualLeaveRemainingModel AnnualLeaveRemaining);

/// <summary>
/// The attribute marks this request with the PermissionCheck access mode.
/// </summary>
[UiRequest(UiRequestAccess.PermissionCheck)]
public record GetAttendanceDetailsReportRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int? GroupBy,
    string DaysOfWeek,
    string HoursOfDay,
    string AttendanceFilter,
    bool SingleUserDetails
    ) : IRequest<GetAttendanceDetailsReportResponse>;
