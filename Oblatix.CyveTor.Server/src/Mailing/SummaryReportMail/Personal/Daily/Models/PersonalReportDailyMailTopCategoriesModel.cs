/*
 * Holds the current day's top category and the previous work day's top category side by side.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyMailTopCategoriesModel(
    PersonalReportDailyMailDayTopCategoryModel CurrentDayTopCategory,
    PersonalReportDailyMailDayTopCategoryModel PreviousWorkDayTopCategory);
