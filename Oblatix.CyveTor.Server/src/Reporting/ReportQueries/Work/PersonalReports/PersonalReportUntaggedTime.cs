/*
 * Untagged time split into days across the From to To date range.
 */
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalReportUntaggedTime(PersonalReportUntaggedTimeDay[] Days, DateOnly From, DateOnly To);
