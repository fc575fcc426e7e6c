/*
 * Holds the team daily report sections: upcoming leaves, work status, work time violations and
 * start/end violations.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamDailyReport(
    TeamReportUserLeave[] UpcomingLeaves,
    TeamReportUserWorkStatus[] WorkStatus,
    TeamReportUserWorkTimeViolations[] WorkTimeViolations,
    TeamReportUserStartEndViolation[] StartEndViolations
);
