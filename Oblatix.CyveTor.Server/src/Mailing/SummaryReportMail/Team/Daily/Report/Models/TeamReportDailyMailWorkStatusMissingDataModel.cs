/*
 * Names one user whose work status is flagged as missing data.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyMailWorkStatusMissingDataModel(
   string DisplayName
);
