/*
 * Groups today's work time, overtime balance and leave data for the dashboard, and gives the date
 * range whose data the view needs.
 */
using System;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardTodayModel(
    PersonalDashboardTodayWorkTimeModel WorkTime,
    PersonalDashboardTodayOvertimeBalanceModel OvertimeBalance,
    PersonalDashboardTodayLeaveModel Leave
) {
    /// <summary>
    /// The range starts at date.MonthStart() and ends seven days after date, so it can extend into
    /// the next month.
    /// </summary>
    public static Interval<DateOnly> GetDataDateInterval(DateOnly date, DayOfWeek firstDayOfWeek) {
        return new Interval<DateOnly>(date.MonthStart(), date.AddDays(7));
    }
}
