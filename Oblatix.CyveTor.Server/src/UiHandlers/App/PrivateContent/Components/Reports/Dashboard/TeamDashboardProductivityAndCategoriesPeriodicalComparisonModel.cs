/*
 * Pairs the current and previous period's productivity so the dashboard can show how the
 * percentage changed.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardProductivityAndCategoriesPeriodicalComparisonModel(
    TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriodModel CurrentPeriod,
    TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriodModel PreviousPeriod);
