/*
 * Today's productivity percentage next to the previous work day's, both integers.
 */
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalReportTodayProductivity(
	int ProductivityPctToday,
	int ProductivityPctPreviousWorkDay
);
