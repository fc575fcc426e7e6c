/*
 * Holds a pair of day-work summaries for the dashboard, one for this month and one for the
 * previous month. GetDataDateInterval gives the date span that both halves need. Create copies one
 * reporting comparison range into the month model, rebuilding its start/end violation counts and
 * its work status day counts as dashboard records.
 */
using System;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public record PersonalDashboardDayWorkSummaryMonthlyComparisonModel(PersonalDashboardDayWorkSummaryMonthlyComparisonMonthModel ThisMonth, PersonalDashboardDayWorkSummaryMonthlyComparisonMonthModel PreviousMonth)
    {
        public static Interval<DateOnly> GetDataDateInterval(DateOnly date)
        {
            // The span starts at the first day of the previous month and ends at the given date,
            // so for the 10th it reaches from the 1st of last month through the 10th of this one.
            return new Interval<DateOnly>(date.AddMonths(-1).MonthStart(), date);
        }
    }

    public record PersonalDashboardDayWorkSummaryMonthlyComparisonMonthModel(TimeSpanSeconds Overtime, int ActivePct, PersonalDashboardMonthStartEndViolationsModel StartEndViolations, int WorkTimeViolationDays, PersonalDashboardMonthWorkStatusModel WorkStatus)
    {
        public static PersonalDashboardDayWorkSummaryMonthlyComparisonMonthModel Create(Reporting.ReportQueries.Work.PersonalReports.PersonalDayWorkSummaryReportComparisonRange data)
        {
            return new PersonalDashboardDayWorkSummaryMonthlyComparisonMonthModel(data.Overtime, data.ActivePct, new PersonalDashboardMonthStartEndViolationsModel(data.StartEndViolations.StartTimeViolationDays, data.StartEndViolations.EndTimeViolationDays), data.WorkTimeViolationDays, new PersonalDashboardMonthWorkStatusModel(data.WorkStatus.AtWorkDays, data.WorkStatus.OnLeaveDays, data.WorkStatus.MissingDataDays));
        }
    }
}
