/*
 * Carries one period's team day-work totals to the dashboard. The values are copied field by field
 * from the report query's period record.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardDayWorkSummaryPeriodicalComparisonPeriodModel(
    TimeSpanSeconds Overtime, int WorkDays, TimeSpanSeconds WorkTime, TimeSpanMinutes ExpectedWorkHours, int ActivePct)
{
    public static TeamDashboardDayWorkSummaryPeriodicalComparisonPeriodModel Create(
        TeamDashboardDayWorkSummaryReportPeriodicalComparisonPeriod rangeComparisonPeriod)
    {
        // The arguments are positional, so they must follow the record's parameter order. Expected
        // hours arrive in minutes, while the other durations are in seconds.
        return new(rangeComparisonPeriod.Overtime, rangeComparisonPeriod.WorkDays, rangeComparisonPeriod.WorkTime,
            rangeComparisonPeriod.ExpectedWorkHours, rangeComparisonPeriod.ActivePct);
    }
}
