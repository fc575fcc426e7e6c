/*
 * Builds a dashboard comparison of this month against the previous month. Each month is reduced to
 * its office and remote workplace percentages, taken from a personal workplace report comparison
 * range.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardWorkplaceMonthlyComparisonModel(
    PersonalDashboardWorkplaceMonthlyComparisonMonthModel ThisMonth,
    PersonalDashboardWorkplaceMonthlyComparisonMonthModel PreviousMonth);

public record PersonalDashboardWorkplaceMonthlyComparisonMonthModel(
    PersonalDashboardMonthWorkplaceModel Workplace)
{
    /// <summary>
    /// If the range has no workplace data, both percentages fall back to the numeric default of
    /// zero, so the model never holds a null split.
    /// </summary>
    public static PersonalDashboardWorkplaceMonthlyComparisonMonthModel Create(PersonalWorkplaceReportComparisonRange comparisonRangeData)
        => new(
            Workplace: new PersonalDashboardMonthWorkplaceModel(
                OfficePct: comparisonRangeData.Workplace?.OfficePct ?? default,
                RemotePct: comparisonRangeData.Workplace?.RemotePct ?? default)
        );
}
