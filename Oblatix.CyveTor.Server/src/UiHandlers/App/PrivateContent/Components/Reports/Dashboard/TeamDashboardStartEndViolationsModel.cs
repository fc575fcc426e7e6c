/*
 * Maps a team report's start/end violation entry to a dashboard model holding a display name and
 * its late-arrival and early-leave counts.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

using Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardStartEndViolationsModel(
	string DisplayName,
	int LateArrivals,
	int EarlyLeaves)
{
	public static TeamDashboardStartEndViolationsModel Create(TeamReportStartEndViolations violation) =>
		new(violation.DisplayName, violation.LateArrivals, violation.EarlyLeaves);
}
