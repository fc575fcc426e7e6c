/*
 * Converts a team report upcoming-leave entry into a dashboard model with a display name and
 * from-to text.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

using Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardUpcomingLeavesModel(string DisplayName, string FromTo)
{
	public static TeamDashboardUpcomingLeavesModel Create(TeamReportUpcomingLeave upcomingLeave) =>
		new(upcomingLeave.DisplayName, upcomingLeave.FromTo);
}
