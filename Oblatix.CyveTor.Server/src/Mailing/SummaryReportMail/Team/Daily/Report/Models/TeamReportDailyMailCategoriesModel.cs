/*
 * Pairs the current and previous day's top categories by rank into rows for the daily team mail
 * and turns each usage percentage into a string. The shorter list is padded with null entries, so
 * every row has a slot for both days.
 */
using System;
using System.Linq;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyMailCategoriesModel(TeamReportDailyMailTopCategoriesModel[] CategoryPairs)
{
    public static TeamReportDailyMailCategoriesModel Create(TeamReportDayCategoriesComparison topCategories)
    {
        // A null list counts as empty, so three current categories and one previous category give
        // three rows.
        var maxCount = Math.Max(topCategories.CurrentDayTopCategories?.Length ?? 0,
            topCategories.PreviousDayTopCategories?.Length ?? 0);

        // When both lists are empty or missing, callers get null rather than a model with an empty
        // array.
        if (maxCount == 0) return null;

        var pairs = new TeamReportDailyMailTopCategoriesModel[maxCount];
        for (var i = 0; i < maxCount; i++)
        {
            // If the list is null, the lifted comparison is false, so the list is never indexed.
            var currentCategory = i < topCategories.CurrentDayTopCategories?.Length
                ? topCategories.CurrentDayTopCategories[i]
                : null;

            var previousCategory = i < topCategories.PreviousDayTopCategories?.Length
                ? topCategories.PreviousDayTopCategories[i]
                : null;

            pairs[i] = new TeamReportDailyMailTopCategoriesModel(
                currentCategory != null
                    ? new TeamReportDailyMailDayTopCategoryModel(
                        currentCategory.Name,
                        currentCategory.Color,
                        currentCategory.UsagePct + "%")
                    : null,
                previousCategory != null
                    ? new TeamReportDailyMailDayTopCategoryModel(
                        previousCategory.Name,
                        previousCategory.Color,
                        previousCategory.UsagePct + "%")
                    : null);
        }

        return new TeamReportDailyMailCategoriesModel(pairs);
    }
}
