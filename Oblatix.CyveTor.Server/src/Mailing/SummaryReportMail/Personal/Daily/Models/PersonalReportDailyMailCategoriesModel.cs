/*
 * Lines up the current and previous day's top categories row by row for the mail. Each category
 * becomes a name, a colour and percentage text, and a side with no entry at that row is left null.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;
public record PersonalReportDailyMailCategoriesModel(
  PersonalReportDailyMailTopCategoriesModel[] CategoryPairs)
{
  public static PersonalReportDailyMailCategoriesModel? Create(
    PersonalReportDayCategoriesComparison topCategories)
  {
    // The row count is the longer of the two lists, and a null list counts as zero, so 3 current
    // and 1 previous categories give 3 rows.
    var maxCategoriesCount = Math.Max(
      topCategories.CurrentDayTopCategories?.Length ?? 0,
      topCategories.PreviousDayTopCategories?.Length ?? 0);

    // When neither day has categories, the caller gets null instead of an empty model.
    if (maxCategoriesCount == 0)
    {
      return null;
    }

    var categoryPairs = new PersonalReportDailyMailTopCategoriesModel[maxCategoriesCount];

    for (var i = 0; i < maxCategoriesCount; i++)
    {
      // For a null array, ?.Length is null and i < null is false, so that side is null, as it is
      // past the end of the shorter list.
      var currentDayCategory = i < topCategories.CurrentDayTopCategories?.Length ? topCategories.CurrentDayTopCategories[i] : null;
      var previousDayCategory = i < topCategories.PreviousDayTopCategories?.Length ? topCategories.PreviousDayTopCategories[i] : null;

      // UsagePct becomes text such as "42%".
      categoryPairs[i] = new PersonalReportDailyMailTopCategoriesModel(
        currentDayCategory is not null
          ? new PersonalReportDailyMailDayTopCategoryModel(currentDayCategory.Name, currentDayCategory.Color, currentDayCategory.UsagePct + "%")
          : null,
        previousDayCategory is not null
          ? new PersonalReportDailyMailDayTopCategoryModel(previousDayCategory.Name, previousDayCategory.Color, previousDayCategory.UsagePct + "%")
          : null);
    }

    return new PersonalReportDailyMailCategoriesModel(categoryPairs);
  }
}
