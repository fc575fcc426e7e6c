/*
 * Carries the date range, team and user selection, grouping, day and hour filters, attendance
 * filter and export type for an authenticated attendance user-details export, answered with a file
 * stream.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

[UiRequest(UiRequestAccess.Authenticated)]
public record AttendanceExportUserDetailsRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int GroupBy,
    string DaysOfWeek,
    string HoursOfDay,
    string AttendanceFilter,
    string ExportType)
    : IRequest<FileStreamResult>;
