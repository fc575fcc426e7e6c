/*
 * Converts a personal work-history report into dashboard view records covering days, weeks and
 * months. The top-level Create passes each day and each period through that record's own Create
 * factory, so the arrays keep the source order and length. Report enum values become dashboard
 * enum values by a plain numeric cast, so the two enum types must keep matching underlying values.
 * GetDataDateInterval gives the date window of data the dashboard asks for.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardWorkHistoryDayModel(
    DateOnly Date,
    DayWorkTypeInfoViewModel DayType,
    TimeSpanSeconds WorkTime,
    TimeSpanSeconds ExpectedWorkTime,
    TimeSpanSeconds Overtime,
    bool IsBeforeFirstActivityDate,
    LeaveTypeWithTranslatedName LeaveType,
    PersonalDashboardWorkHistoryType WorkHistoryType
) {

    public static PersonalDashboardWorkHistoryDayModel Create(PersonalReportWorkHistoryDay day) {
        // The work history type is cast by its underlying number, not matched by name, so an
        // unmatched report value passes through as an undefined dashboard value.
        return new PersonalDashboardWorkHistoryDayModel(
            day.Date,
            day.DayType,
            day.WorkTime,
            day.ExpectedWorkTime,
            day.Overtime,
            day.IsBeforeFirstActivityDate,
            day.LeaveType,
            (PersonalDashboardWorkHistoryType) day.WorkHistoryType
        );
    }

}



public record PersonalDashboardWorkHistoryModel(
    DateOnly From,
    DateOnly To,
    PersonalDashboardWorkHistoryDayModel[] Days,
    PersonalDashboardWorkHistoryPeriodModel[] Weeks,
    PersonalDashboardWorkHistoryPeriodModel[] Months
) {

    /// <summary>
    /// Runs from the first day of the month two months earlier to the last day of the given date's
    /// month, giving three calendar months. For example, any date in May yields March's first day
    /// through May's last day.
    /// </summary>
    public static Interval<DateOnly> GetDataDateInterval(DateOnly date) {
        return Interval.Create(
            date.MonthEnd().AddMonths(-2).MonthStart(),
            date.MonthEnd()
        );
    }

    /// <summary>
    /// ToArray materializes each projection here, so the record holds fixed arrays rather than
    /// deferred sequences.
    /// </summary>
    public static PersonalDashboardWorkHistoryModel Create(PersonalReportWorkHistory data) {
        return new PersonalDashboardWorkHistoryModel(
            data.From,
            data.To,
            data.Days.Select(PersonalDashboardWorkHistoryDayModel.Create).ToArray(),
            data.Weeks.Select(PersonalDashboardWorkHistoryPeriodModel.Create).ToArray(),
            data.Months.Select(PersonalDashboardWorkHistoryPeriodModel.Create).ToArray()
        );
    }

}


public record PersonalDashboardWorkHistoryPeriodModel(
    PersonalDashboardWorkHistoryPeriod PersonalDashboardWorkHistoryPeriod,
    DateOnly From,
    DateOnly To,
    TimeSpanSeconds WorkTime,
    TimeSpanSeconds ExpectedWorkTime,
    TimeSpanSeconds Overtime,
    bool? IsOk
) {

    /// <summary>
    /// The period kind is cast by number like the day type, and IsOk stays nullable, so a null from
    /// the report carries through unchanged.
    /// </summary>
    public static PersonalDashboardWorkHistoryPeriodModel Create(PersonalReportWorkHistoryPeriod data) {
        return new PersonalDashboardWorkHistoryPeriodModel(
            (PersonalDashboardWorkHistoryPeriod) data.PersonalDashboardWorkHistoryPeriod,
            data.From,
            data.To,
            data.WorkTime,
            data.ExpectedWorkTime,
            data.Overtime,
            data.IsOk
        );
    }

}
