/*
 * Pairs the current and previous period workplace models so the dashboard can compare them.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardWorkplacePeriodicalComparisonModel(
	TeamDashboardWorkplacePeriodicalComparisonPeriodModel CurrentPeriod,
	TeamDashboardWorkplacePeriodicalComparisonPeriodModel PreviousPeriod);
