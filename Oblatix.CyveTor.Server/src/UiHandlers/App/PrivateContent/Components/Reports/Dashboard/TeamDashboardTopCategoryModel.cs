/*
 * Copies a team report top-category entry into a dashboard model with its name, color, usage
 * percentage and total time as text.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

using Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardTopCategoryModel(string Name, string Color, int UsagePct, string TotalTime)
{
	public static TeamDashboardTopCategoryModel Create(TeamReportTopCategory category) =>
		new(category.Name, category.Color, category.UsagePct, category.TotalTime);
}
