/*
 * Bundles nine link strings into one immutable record so a daily personal report mail receives all
 * its links together.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyMailUrlsModel(string LeaveUrl, string StartEndUrl, string OvertimeUrl, string AttendanceUrl, string WorkplacesUrl, string ProductivityUrl, string ActiveTimeUrl, string CategoriesUrl, string TotalHoursUrl);
