/*
 * Dates flagged for start-time and end-time violations, kept as separate lists.
 */
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalReportStartEndViolations(
	IReadOnlyList<DateOnly> StartTimeViolationDays,
	IReadOnlyList<DateOnly> EndTimeViolationDays
);
