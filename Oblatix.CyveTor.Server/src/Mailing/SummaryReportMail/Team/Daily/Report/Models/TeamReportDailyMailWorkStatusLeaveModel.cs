/*
 * Holds one on-leave entry, built by TeamReportDailyUserWorkStatusModel.Create.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyMailWorkStatusLeaveModel(
   string DisplayName,
   string LeaveTypeName,
   string LeaveColor
);
