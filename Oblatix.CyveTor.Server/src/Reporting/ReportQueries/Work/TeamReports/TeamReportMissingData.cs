/*
 * Record pairing a display name with a number of days.
 */
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamReportMissingData(string DisplayName, int Days);
