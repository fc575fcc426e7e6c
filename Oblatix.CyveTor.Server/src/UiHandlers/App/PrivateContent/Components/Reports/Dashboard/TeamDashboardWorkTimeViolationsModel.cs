/*
 * Turns a team report work-time violation entry into a dashboard model pairing a display name with
 * a day count.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;
using Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardWorkTimeViolationsModel(
	string DisplayName,
	int Days)
{
	public static TeamDashboardWorkTimeViolationsModel Create(TeamReportWorkTimeViolations violations) => new(
		violations.DisplayName,
		violations.Days);
}
