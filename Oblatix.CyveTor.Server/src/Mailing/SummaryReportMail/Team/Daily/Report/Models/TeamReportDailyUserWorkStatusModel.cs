/*
 * Sorts per-user work statuses into leave entries and missing-data entries, translating leave
 * names that have a translation key.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyUserWorkStatusModel(
   TeamReportDailyMailWorkStatusLeaveModel[]? Leaves,
   TeamReportDailyMailWorkStatusMissingDataModel[]? MissingData
) {
   public static TeamReportDailyUserWorkStatusModel Create(TeamReportUserWorkStatus[] workStatus, ITranslation translation) {
      List<TeamReportDailyMailWorkStatusLeaveModel> leaves = new();
      List<TeamReportDailyMailWorkStatusMissingDataModel> missingData = new();

      foreach (TeamReportUserWorkStatus status in workStatus) {
         // Leave takes precedence: a status with both leave and missing data lands only in leaves,
         // and one with neither is dropped.
         if (status.Leave != null) {
            leaves.Add(new(status.DisplayName, status.Leave.NameTranslationKey != null ? translation.Translate(status.Leave.NameTranslationKey) : status.Leave.Name, status.Leave.Color));
         } else if (status.MissingData) {
            missingData.Add(new(status.DisplayName));
         }
      }

      // Empty lists become null, not empty arrays: one leave and no missing data gives MissingData
      // null.
      return new(leaves.Count == 0 ? null : leaves.ToArray(), missingData.Count == 0 ? null : missingData.ToArray());
   }
}
