/*
 * Builds one period's workplace model from a team report period, copying its office and remote
 * percentages.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

using Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardWorkplacePeriodicalComparisonPeriodModel(
	TeamDashboardPeriodWorkplaceModel Workplace)
{
	/// <summary>
	/// Never returns null; a null period or missing Workplace yields a model whose Workplace is
	/// null.
	/// </summary>
	public static TeamDashboardWorkplacePeriodicalComparisonPeriodModel? Create(
		TeamDashboardWorkplacePeriodicalComparisonPeriod? period) =>
		new(period?.Workplace is not null
			? new TeamDashboardPeriodWorkplaceModel(period.Workplace.OfficePct, period.Workplace.RemotePct)
			: null);
}
