/*
 * Three immutable positional records group the text strings, link strings and top-category data
 * used by a personal daily report mail, each with value equality.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

/// <summary>
/// All twenty parameters are strings, so callers that swap two positional arguments still compile;
/// check constructor order whenever a field is added or moved.
/// </summary>
public record PersonalReportMailTranslationsModel(
    string OvertimeTitle,
    string WeeklyTitle,
    string MonthlyTitle,
    string ThisRangeText,
    string PreviousRangeText,
    string LeaveTitle,
    string NoLeaveText,
    string NoCategoriesText,
    string Top3CategoriesTitle,
    string StartEndViolationTitle,
    string WorkTimeViolationTitle,
    string WorkStatusViolationTitle,
    string ActualWorkTimeText,
    string ExpectedWorkTimeText,
    string DifferenceText,
    string LateArrivalText,
    string EarlyLeaveText,
    string MissingDataTitle,
    string AtWorkTitle,
    string TotalHoursTitle);

/// <summary>
/// Every parameter is a string, so mixing up argument order goes unnoticed by the compiler.
/// </summary>
public record PersonalReportMailUrlsModel(
    string LeaveUrl,
    string StartEndUrl,
    string OvertimeUrl,
    string AttendanceUrl,
    string WorkplacesUrl,
    string ProductivityUrl,
    string ActiveTimeUrl,
    string CategoriesUrl,
    string TotalHoursUrl);

/// <summary>
/// Holds the top category for the current day and for the previous day side by side.
/// </summary>
public record PersonalReportReportCategoriesModel(
    PersonalReportMailDayTopCategoryModel CurrentDayTopCategory,
    PersonalReportMailDayTopCategoryModel PreviousDayTopCategory);
