/*
 * Turns team productivity and category times into dashboard figures. GetComparison computes a
 * productive-time percentage for the current and previous periods by filtering the per-user times
 * to each period's dates. GetTop3Categories builds the category donut model with the display
 * settings from the snapshot and keeps the largest shares. Null inputs give a 0 percent or a null
 * category result, not an exception.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.TranslationServices;
using CategoryModel = Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests.CategoryModel;
namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public class TeamProductivityAndCategoriesReport(
    Interval<DateOnly> currentPeriod,
    Interval<DateOnly> previousPeriod,
    UserHourGroupTime<ProductivityType>[]? productivityTimes,
    ITranslation translation,
    
    UserHourGroupTime<int>[]? categoryTimes,
    IReadOnlyList<CategoryModel>? categories,
    int[]? categoryOrder,
    
    IGlobalAppSettingsSnapshot snapshot)
{
    public TeamDashboardProductivityAndCategoriesPeriodicalComparison GetComparison()
    {
        var current = GetComparisonPeriod(currentPeriod);
        var previous = GetComparisonPeriod(previousPeriod);

        return new TeamDashboardProductivityAndCategoriesPeriodicalComparison(current, previous);
    }

    private TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod GetComparisonPeriod(Interval<DateOnly> period)
    {
        // Both period bounds are inclusive, so a time dated on the last day of the period is
        // counted.
        var periodProductivityTimes = productivityTimes?.Where(p => p.Date >= period.Start && p.Date <= period.End).ToArray();
        var periodActiveTime = periodProductivityTimes?.Sum(t => (int)t.TotalTime) ?? 0;
        // When active time is zero, including when there are no times at all, the result is 0,
        // which avoids a division by zero. Otherwise productive time × 100 / active time is
        // computed as a decimal, and Convert.ToInt32 rounds it to the nearest integer, with halves
        // going to the even number. For example, 3600 productive out of 7200 active gives 50.
        var percent = periodActiveTime == 0
            ? 0
            : Convert.ToInt32(periodProductivityTimes.MustNotBeNull(nameof(periodProductivityTimes))
                                   .SumProductivityTimes((p, _) => p) * 100 /
                               (decimal)periodActiveTime);

        return new TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod(percent);
    }

    public TeamReportTopCategory[]? GetTop3Categories()
    {
        // If any of the three category inputs is missing, no top categories are produced.
        if (categoryTimes == null || categories == null || categoryOrder == null)
        {
            return null;
        }
        
        var model = CategoriesDonutChartModel.Create(
            categoryTimes, categories, categoryOrder, translation, snapshot.GetDisplayDecimalSeparator(),
            snapshot.GetDisplayStatisticsTimeSpanFormat());

        // Zero-percent categories are dropped, so fewer than three entries can come back. Ties in
        // percent keep their model order, because OrderByDescending is stable.
        return model?.Values
            .Where(v => v.Percent > 0)
            .OrderByDescending(v => v.Percent)
            .Take(3)
            .Select(c => new TeamReportTopCategory(c.Name, c.Color, Convert.ToInt32(c.Percent), c.TooltipValue))
            .ToArray();
    }
}
