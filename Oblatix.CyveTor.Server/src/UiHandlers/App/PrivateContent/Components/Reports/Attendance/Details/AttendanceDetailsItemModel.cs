/*
 * Turns one day of attendance detail into a view record: the day's type, the leave types with
 * their users, and the per-user attendance rows. Both arrays keep their null-ness, so a null
 * collection in the source gives a null array rather than an empty one.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;

public record AttendanceDetailsItemModel(
   DateOnly Date,
   DayWorkTypeInfoViewModel DayType,
   AttendanceLeaveTypeWithUsersModel[]? LeaveTypesWithUsers,
   AttendanceUserModel[]? Users
)
{
   public static AttendanceDetailsItemModel CreateFromModel(
      AttendanceDetailsItem model
   ) =>
      new(
         model.Date,
         new DayWorkTypeInfoViewModel(
            model.DayType.Type.ToDayWorkTypeModel(),
            model.DayType.Name
         ),
         model.LeaveTypesWithUsers?.Select( x =>
               new AttendanceLeaveTypeWithUsersModel(
                  new LeaveTypeWithTranslatedName(
                     x.Type.Name,
                     x.Type.Name,
                     x.Type.Color
                  ),
                  x.Usernames,
                  x.LeaveId
               )
            )
            .ToArray(),
         model.Users?.Select( x =>
               x is null
                  ? null
                  : new AttendanceUserModel(
                     x.DisplayName,
                     ( int )x.AttendanceStatus,
                     x.IsOverLimit,
                     x.IsUnderLimit
                  )
            )
            .ToArray()
      );
}
