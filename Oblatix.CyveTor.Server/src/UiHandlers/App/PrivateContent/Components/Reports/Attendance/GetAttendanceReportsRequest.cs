/*
 * Carries an attendance report query: a date range plus optional team, users, grouping, weekday
 * and hour filters, answered with GetAttendanceReportResponse.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

[UiRequest(access: UiRequestAccess.Public)]
public record GetAttendanceReportsRequest(DateOnly From, DateOnly To, int? TeamId, string[]? UserIds, int? GroupBy, string? DaysOfWeek, string? HoursOfDay) 
    : IRequest<GetAttendanceReportResponse>;
