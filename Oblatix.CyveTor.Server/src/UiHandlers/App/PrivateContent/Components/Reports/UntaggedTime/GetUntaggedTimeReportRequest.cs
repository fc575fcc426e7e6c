/*
 * Declares the request and response shapes for the untagged-time report: a request with user ids,
 * an optional team, a date range and a days-of-week string yields per-user rows plus overall
 * totals.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime;

public record UntaggedTimeReportRow(
	int UserId,
	string? UserDisplayName,
	double UntaggedTime,
	double DayDuration,
	int DaysWithUntaggedTime);

public record GetUntaggedTimeReportResponse(
	UntaggedTimeReportRow[]? Rows,
	double TotalUntaggedTime,
	int TotalDaysWithUntaggedTime);

[UiRequest(UiRequestAccess.Public)]
public record GetUntaggedTimeReportRequest(
	string[] UserIds,
	int? TeamId,
	DateOnly From,
	DateOnly To,
	string DaysOfWeek) : IRequest<GetUntaggedTimeReportResponse>;
