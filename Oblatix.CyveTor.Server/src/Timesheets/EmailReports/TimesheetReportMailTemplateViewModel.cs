/*
 * Carries a title and body text for a timesheet report mail.
 */
namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetReportMailTemplateViewModel(string Title, string BodyText);
