/*
 * Immutable record holding one comparison period's overtime, active percentage, start/end
 * violations, violation-day count and work status.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalDayWorkSummaryReportComparisonRange(
	TimeSpanSeconds Overtime,
	int ActivePct,
	PersonalReportComparisonStartEndViolations StartEndViolations,
	int WorkTimeViolationDays,
	PersonalReportWorkStatusSingle WorkStatus
);
