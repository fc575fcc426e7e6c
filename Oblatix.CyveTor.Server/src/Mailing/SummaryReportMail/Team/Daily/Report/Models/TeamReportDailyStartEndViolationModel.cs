
/*
 * Converts a start/end violation into three display strings for the daily team report mail.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyStartEndViolationModel(
   string DisplayName,
   string LateArrival,
   string EarlyLeave
) {
   public static TeamReportDailyStartEndViolationModel Create(TeamReportUserStartEndViolation violation) {
      return new(
         DisplayName: violation.DisplayName,
         LateArrival: violation.LateArrival.HasValue ? $"{violation.LateArrival}" : "-",
         EarlyLeave: violation.EarlyLeave.HasValue ? $"{violation.EarlyLeave}" : "-"
      );
   }
}
