/*
 * Holds the filters for a start/end details report: a date range, an optional team, selected
 * users, optional grouping and a days-of-week string, answered with StartEndReportDetailsResponse.
 */
#nullable enable

using System;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

[UiRequest(UiRequestAccess.User)]
public record StartEndReportDetailsRequest(DateOnly From, DateOnly To, int? TeamId, string[] UserIds, int? GroupBy, string DaysOfWeek) : 
    IRequest<StartEndReportDetailsResponse>;
