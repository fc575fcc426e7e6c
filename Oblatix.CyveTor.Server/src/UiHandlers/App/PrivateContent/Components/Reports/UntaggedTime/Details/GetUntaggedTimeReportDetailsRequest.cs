/*
 * Declares the mediator request for untagged-time report details, whose handler replies with a
 * GetUntaggedTimeReportDetailsResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

/// <summary>
/// Marked with the ViewTimeReport access level for UI requests.
/// </summary>
[UiRequest(UiRequestAccess.ViewTimeReport)]
public record GetUntaggedTimeReportDetailsRequest(
  DateOnly From, DateOnly To,
  string[] UserIds,
  int? TeamId,
  string DaysOfWeek,
  int UntaggedDays
): IRequest<GetUntaggedTimeReportDetailsResponse>;
