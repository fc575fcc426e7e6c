/*
 * Holds the current and previous period summaries so a team dashboard day report can compare them.
 */
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

[PublicAPI]
public record TeamDashboardDayWorkSummaryReportPeriodicalComparison(
	TeamDashboardDayWorkSummaryReportPeriodicalComparisonPeriod CurrentPeriod,
	TeamDashboardDayWorkSummaryReportPeriodicalComparisonPeriod PreviousPeriod);
