/*
 * Pairs a report period kind with its next scheduled run time in UTC.
 */
namespace Oblatix.CyveTor.Server.Mailing;

public record ReportPeriod(MailReportPeriod Period, DateTime NextScheduledUtcTime);
