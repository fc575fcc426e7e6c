/*
 * Copies a leave-report annual-leave-remaining model into a view record with the same five values.
 * Carry-over days and their expiration date stay nullable, so a null in the source stays null
 * here.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;

public record AttendanceYearAnnualLeaveRemainingModel(
   int UserId,
   int Year,
   decimal TotalDaysRemaining,
   decimal? CarryOverDaysRemaining,
   DateOnly? CarryOverExpirationDate
)
{
   /// <summary>
   /// Plain field-by-field copy with no conversion or defaulting.
   /// </summary>
   public static AttendanceYearAnnualLeaveRemainingModel CreateFromModel(
      YearAnnualLeaveRemainingModel model
   ) =>
      new(
         model.UserId,
         model.Year,
         model.TotalDaysRemaining,
         model.CarryOverDaysRemaining,
         model.CarryOverExpirationDate
      );
}
