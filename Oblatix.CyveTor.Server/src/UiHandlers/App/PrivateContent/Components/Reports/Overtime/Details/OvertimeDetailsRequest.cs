/*
 * Carries the filters for an overtime details query (date range, optional team, user ids, optional
 * grouping code and days-of-week text) and expects an OvertimeDetailsResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Ui;
using System;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime.Details;

[UiRequest(UiRequestAccess.CurrentUser)]
public record OvertimeDetailsRequest(
    DateOnly From, 
    DateOnly To, 
    int? TeamId, 
    string[] UserIds, 
    int? GroupBy, 
    string? DaysOfWeek) : 
    IRequest<OvertimeDetailsResponse>;
