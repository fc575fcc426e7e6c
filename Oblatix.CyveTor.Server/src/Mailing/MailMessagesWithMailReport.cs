/*
 * Pairs a built Mail with the report and scheduled period it belongs to.
 */
namespace Oblatix.CyveTor.Server.Mailing;

public record MailMessagesWithMailReport(Mail Mail, EmailReportToSend EmailReportToSend, ReportPeriod ReportPeriod);
