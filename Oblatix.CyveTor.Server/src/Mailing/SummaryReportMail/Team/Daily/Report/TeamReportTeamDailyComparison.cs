/*
 * Holds today's team figures beside the previous work day's so the daily report can compare them.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportTeamDailyComparison
(
    TeamReportTeamDailyComparisonDay Today,
    TeamReportTeamDailyComparisonDay PreviousWorkDay
);
