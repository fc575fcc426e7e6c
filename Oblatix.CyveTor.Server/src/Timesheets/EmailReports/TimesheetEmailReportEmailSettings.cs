/*
 * Email settings where the attachment type stays an unparsed string.
 */
namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetEmailReportEmailSettings(string[] Recipients, string AttachmentType);
