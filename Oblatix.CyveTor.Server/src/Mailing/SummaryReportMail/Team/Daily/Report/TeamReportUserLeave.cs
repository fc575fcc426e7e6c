/*
 * Names a user on leave, with the leave span held as one text field.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportUserLeave
(
    string DisplayName,
    string FromTo
);
