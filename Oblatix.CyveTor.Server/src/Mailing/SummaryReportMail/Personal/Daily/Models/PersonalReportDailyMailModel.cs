/*
 * Bundles what the daily personal report mail needs: the recipient's username, the link set, the
 * fixed title and text strings, and one data model per report section.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

/// <summary>
/// Only Leave and Categories are declared nullable; the other section models are non-nullable.
/// </summary>
public record PersonalReportDailyMailModel(
    string Username,
    PersonalReportDailyMailUrlsModel Urls,
    string OvertimeTitle,
    string WeeklyTitle,
    string MonthlyTitle,
    string TodayTitle,
    string PreviousWorkDayTitle,
    string LeaveTitle,
    string NoLeaveText,
    string NoCategoriesText,
    string Top3CategoriesTitle,
    string UntaggedTimeTitle,
    string UntaggedTimeText,
    string NoUntaggedTimeTextPart2,
    string TotalHoursTitle,
    PersonalReportDailyMailLeaveModel? Leave,
    PersonalReportMailDailyComparisonModel DailyComparison,
    PersonalReportDailyOvertimeBalanceAndTotalHoursModel OvertimeAndTotalHours,
    PersonalReportDailyMailCategoriesModel? Categories,
    PersonalReportDailyMailUntaggedTimeModel UntaggedTime);
