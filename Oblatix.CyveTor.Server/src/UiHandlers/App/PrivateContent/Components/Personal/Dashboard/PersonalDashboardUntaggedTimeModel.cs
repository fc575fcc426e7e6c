/*
 * Holds the dashboard's untagged-time days over a date range, built from a personal untagged-time
 * report, and gives the range to query.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardUntaggedTimeModel(
    PersonalDashboardUntaggedTimeDayModel[] Days,
    DateOnly From,
    DateOnly To)
{
    /// <summary>
    /// Covers the date's month and the two before it, so a date in May gives the first of March
    /// through the end of May.
    /// </summary>
    public static Interval<DateOnly> GetDataDateInterval(DateOnly date)
    {
        return Interval.Create(date.MonthEnd().AddMonths(-2).MonthStart(), date.MonthEnd());
    }

    public static PersonalDashboardUntaggedTimeModel Create(PersonalReportUntaggedTime data)
    {
        return new PersonalDashboardUntaggedTimeModel(data.Days.Select(d => new PersonalDashboardUntaggedTimeDayModel(d.Date,
            d.ComputerUsageDayDuration,
            d.UntaggedActiveTime,
            d.DayType)).ToArray(), data.From, data.To);
    }
}
