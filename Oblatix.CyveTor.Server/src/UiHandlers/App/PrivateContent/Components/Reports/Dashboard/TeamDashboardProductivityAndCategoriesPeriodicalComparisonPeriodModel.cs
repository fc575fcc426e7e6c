/*
 * Wraps one period's productivity percentage for the dashboard. The value is copied unchanged from
 * the report query's period record, and nothing here rounds or checks it.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriodModel(int ProductivityPct)
{
    public static TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriodModel Create(
        TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod rangeComparisonPeriod)
    {
        return new(rangeComparisonPeriod.ProductivityPct);
    }
}
