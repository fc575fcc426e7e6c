/*
 * Report data source: optional team or user, plus environment identifier.
 */
namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetDataSource(int? TeamId, int? UserId, string EnvironmentId);
