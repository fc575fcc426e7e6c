/*
 * Declares the overtime report query for employer or HR users, answered with three nullable totals
 * and detail rows. Unlike the export request, grouping is optional here.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime;

[UiRequest(UiRequestAccess.EmployerOrHr)]
public record OvertimeReportsRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int? GroupBy,
    string DaysOfWeek) : IRequest<OvertimeReportsResponse>;

public record OvertimeReportsResponse(
    int? TotalDaysUnder,
    int? TotalOvertime,
    int? TotalWorkDays,
    OvertimeRowModel[] Rows);
