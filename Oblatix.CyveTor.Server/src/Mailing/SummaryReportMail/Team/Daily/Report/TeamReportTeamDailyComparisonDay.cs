/*
 * Describes one day of the team comparison: productivity and active shares as whole-number
 * percentages, overtime, work time, workplace figures, and whether an expected work time was
 * defined.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportTeamDailyComparisonDay
(
    int ProductivityPct,
    TimeSpanSeconds Overtime,
    TimeSpanSeconds WorkTime,
    bool IsExpectedWorkTimeDefined,
    TeamReportTeamComparisonPeriodWorkplace Workplace,
    int ActivePct
);
