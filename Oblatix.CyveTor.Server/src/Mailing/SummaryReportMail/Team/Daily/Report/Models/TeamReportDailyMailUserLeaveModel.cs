/*
 * Pairs a user's display name with a preformatted from-to text.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyMailUserLeaveModel(
   string DisplayName,
   string FromTo
);
