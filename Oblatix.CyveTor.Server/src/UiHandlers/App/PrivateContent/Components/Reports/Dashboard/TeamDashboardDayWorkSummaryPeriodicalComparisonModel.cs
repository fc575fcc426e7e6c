/*
 * Holds the current and previous period's day-work figures so the dashboard can compare the two.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardDayWorkSummaryPeriodicalComparisonModel(
    TeamDashboardDayWorkSummaryPeriodicalComparisonPeriodModel CurrentPeriod,
    TeamDashboardDayWorkSummaryPeriodicalComparisonPeriodModel PreviousPeriod);
