/*
 * Holds ten URL strings for the daily team report mail in one positional record, compared by
 * value.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyMailUrlsModel(
   string LeaveUrl,
   string StartEndUrl,
   string OvertimeUrl,
   string AttendanceUrl,
   string WorkplacesUrl,
   string ProductivityUrl,
   string ActiveTimeUrl,
   string CategoriesUrl,
   string TotalHoursUrl,
   string DailyStatusUrl
);
