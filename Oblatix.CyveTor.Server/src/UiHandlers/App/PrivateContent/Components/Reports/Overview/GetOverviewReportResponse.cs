/*
 * Response record carrying one status model per user for the overview report.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overview;

public record GetOverviewReportResponse(OverviewUserModel[] UserDayStatuses);
