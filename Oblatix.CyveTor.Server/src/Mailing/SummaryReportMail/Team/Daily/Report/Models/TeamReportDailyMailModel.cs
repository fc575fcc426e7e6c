/*
 * Gathers everything the daily team report mail shows: team name, translations, links, day
 * comparison, violations, work status, top users, categories and upcoming leaves.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyMailModel(
    string TeamName,
    TeamReportDailyMailTranslationsModel Translations,
    TeamReportDailyMailUrlsModel Urls,
    TeamReportMailDailyComparisonModel DailyComparison,
    TeamReportDailyStartEndViolationModel[] StartEndViolations,
    TeamReportDailyUserWorkTimeViolationModel[] WorkTimeViolations,
    TeamReportDailyUserWorkStatusModel WorkStatus,
    string[] TopProductiveUsers,
    TeamReportDailyMailCategoriesModel TopCategories,
    TeamReportDailyMailUserLeaveModel[] UpcomingLeaves);
