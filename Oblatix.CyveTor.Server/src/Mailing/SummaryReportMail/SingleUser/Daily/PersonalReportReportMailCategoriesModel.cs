/*
 * Pairs this month's and the previous month's top categories index by index into rows for a daily
 * personal report mail, turning each usage percentage into text with a percent sign. The rows run
 * to the length of the longer list, and a slot is null where the shorter list has ended. Null is
 * returned when both lists are missing or empty.
 */
using System;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportReportMailCategoriesModel(
    PersonalReportReportCategoriesModel[] CategoryPairs
)
{
    public static PersonalReportReportMailCategoriesModel? Create(PersonalReportCategoriesComparison topCategories)
    {
        // A null list counts as length zero, so 3 current and 5 previous categories give 5 rows.
        var maxLength = Math.Max(topCategories.CurrentMonthTopCategories?.Length ?? 0,
            topCategories.PreviousMonthTopCategories?.Length ?? 0);
        if (maxLength == 0)
        {
            return null;
        }

        var categoryPairs = new PersonalReportReportCategoriesModel[maxLength];
        for (var i = 0; i < maxLength; i++)
        {
            // When a list is null, the lifted comparison against a null length is false, so the
            // indexer is never reached on a null array.
            var currentMonthTopCategory = i < topCategories.CurrentMonthTopCategories?.Length ? topCategories.CurrentMonthTopCategories[i] : null;
            var previousMonthTopCategory = i < topCategories.PreviousMonthTopCategories?.Length ? topCategories.PreviousMonthTopCategories[i] : null;
            categoryPairs[i] = new PersonalReportReportCategoriesModel
            (
                currentMonthTopCategory is not null
                    ? new PersonalReportMailDayTopCategoryModel(currentMonthTopCategory.Name, currentMonthTopCategory.Color, currentMonthTopCategory.UsagePct + "%")
                    : null,
                previousMonthTopCategory is not null
                    ? new PersonalReportMailDayTopCategoryModel(previousMonthTopCategory.Name, previousMonthTopCategory.Color, previousMonthTopCategory.UsagePct + "%")
                    : null
            );
        };
        
        return new PersonalReportReportMailCategoriesModel(categoryPairs);

    }
}
