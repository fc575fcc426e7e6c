/*
 * Immutable positional record holding one period's day work summary values.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

/// <summary>
/// Units differ: Overtime and WorkTime are held in seconds, while ExpectedWorkHours is held in
/// minutes.
/// </summary>
public record TeamDashboardDayWorkSummaryReportPeriodicalComparisonPeriod(
    int NoOfWorkingDays,
    TimeSpanSeconds Overtime,
    int WorkDays,
    TimeSpanSeconds WorkTime,
    TimeSpanMinutes ExpectedWorkHours,
    bool IsExpectedWorkTimeDefined,
    int ActivePct);
