/*
 * Immutable record pairing the current and previous period's workplace values, each wrapped in the
 * same period record.
 */
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardWorkplacePeriodicalComparison(
    TeamDashboardWorkplacePeriodicalComparisonPeriod CurrentPeriod,
    TeamDashboardWorkplacePeriodicalComparisonPeriod PreviousPeriod);
