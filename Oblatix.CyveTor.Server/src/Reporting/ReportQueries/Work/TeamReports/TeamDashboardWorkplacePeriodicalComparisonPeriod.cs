/*
 * Immutable record wrapping one period's TeamReportPeriodWorkplace value for the workplace
 * comparison.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardWorkplacePeriodicalComparisonPeriod(TeamReportPeriodWorkplace Workplace);
