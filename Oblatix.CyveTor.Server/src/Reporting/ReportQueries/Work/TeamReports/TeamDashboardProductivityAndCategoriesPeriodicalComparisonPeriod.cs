/*
 * Immutable record holding one period's productivity as an integer percentage.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod(int ProductivityPct);
