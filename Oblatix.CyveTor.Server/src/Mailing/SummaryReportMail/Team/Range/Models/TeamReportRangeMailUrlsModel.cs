/*
 * Carries the ten link strings a team range summary mail needs, one for each report section it
 * links to.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

public record TeamReportRangeMailUrlsModel(
    string TeamLeaveUrl,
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
