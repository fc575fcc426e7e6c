/*
 * Pairs the aggregated figures of the current range with those of the previous range.
 */
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalDayWorkSummaryReportComparison(
    PersonalDayWorkSummaryReportComparisonRange CurrentComparisonRange, 
    PersonalDayWorkSummaryReportComparisonRange PreviousComparisonRange);
