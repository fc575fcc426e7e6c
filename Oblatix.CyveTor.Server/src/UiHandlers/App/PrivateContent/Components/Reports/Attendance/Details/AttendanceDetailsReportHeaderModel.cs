/*
 * Copies the attendance header totals into a view record without changing them. These are the
 * workday, active, absent, work-free and leave day counts, plus the nullable percentage of
 * workdays worked.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;

public record AttendanceDetailsReportHeaderModel(
   int TotalWorkdays,
   int TotalActiveWorkdays,
   int TotalAbsentWorkdays,
   int TotalActiveWorkFreeDays,
   int TotalLeaveDays,
   decimal? PercentWorkdaysWorked
)
{
   /// <summary>
   /// Field-by-field copy, so a null percentage stays null.
   /// </summary>
   public static AttendanceDetailsReportHeaderModel CreateFromModel(
      AttendanceHeader model
   ) =>
      new(
         model.TotalWorkdays,
         model.TotalActiveWorkdays,
         model.TotalAbsentWorkdays,
         model.TotalActiveWorkFreeDays,
         model.TotalLeaveDays,
         model.PercentWorkdaysWorked
      );
}
