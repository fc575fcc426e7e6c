/*
 * Immutable record shapes for a personal work report: a dated history with day rows and week and
 * month rollups, per-day untagged computer time, and week and month overtime balances. They hold
 * no logic, and every duration is a TimeSpanSeconds.
 */
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

/// <summary>
/// Holds a date range beside three arrays; nothing here checks that the entries fall between From
/// and To or are ordered.
/// </summary>
public record PersonalReportWorkHistory(
    DateOnly From,
    DateOnly To,
    PersonalReportWorkHistoryDay[] Days,
    PersonalReportWorkHistoryPeriod[] Weeks,
    PersonalReportWorkHistoryPeriod[] Months);

public record PersonalReportWorkHistoryDay(
    DateOnly Date,
    DayWorkTypeInfoViewModel DayType,
    TimeSpanSeconds WorkTime,
    TimeSpanSeconds ExpectedWorkTime,
    TimeSpanSeconds Overtime,
    bool IsBeforeFirstActivityDate,
    LeaveTypeWithTranslatedName LeaveType,
    PersonalReportWorkHistoryType WorkHistoryType);

public record PersonalReportUntaggedTimeDay(
        DateOnly Date,
        TimeSpanSeconds ComputerUsageDayDuration,
        TimeSpanSeconds UntaggedActiveTime,
        DayWorkTypeInfoViewModel DayType);

public record PersonalReportWeekMonthOvertimeBalance(
        TimeSpanSeconds WeeklyOvertimeBalance,
        TimeSpanSeconds MonthlyOvertimeBalance);
