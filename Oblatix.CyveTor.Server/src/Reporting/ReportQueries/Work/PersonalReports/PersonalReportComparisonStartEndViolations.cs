/*
 * Holds the counts of days with start-time violations and with end-time violations for a personal
 * report.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Views;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalReportComparisonStartEndViolations(int StartTimeViolationDays, int EndTimeViolationDays);
