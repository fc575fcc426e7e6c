/*
 * Holds one period's split between office and remote work as whole percentages.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardPeriodWorkplaceModel(int OfficePct, int RemotePct);
