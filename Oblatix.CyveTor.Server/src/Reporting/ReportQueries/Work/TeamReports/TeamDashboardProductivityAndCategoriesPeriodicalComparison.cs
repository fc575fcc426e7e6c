/*
 * Immutable record pairing a current and a previous period of the same period type, so the two can
 * be compared side by side.
 */
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardProductivityAndCategoriesPeriodicalComparison(
    TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod CurrentPeriod,
    TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod PreviousPeriod);
