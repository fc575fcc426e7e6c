/*
 * Request record for an overview report, filtered by optional team, user ids and optional day.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overview;

[UiRequest(UiRequestAccess.User)]
public record GetOverviewReportRequest(int? TeamId, string[] UserIds, DateOnly? DayDate) : IRequest<GetOverviewReportResponse>
{
}
