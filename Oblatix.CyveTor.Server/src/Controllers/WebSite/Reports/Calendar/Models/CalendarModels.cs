/*
 * Records for one calendar day with its optional work-day type, and for one leave entry with its
 * dates, day count, approver and approval state.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;

public record CalendarDateInfo(DateTime Date, DayWorkTypeInfoModel? DayType);

public record CalendarLeaveViewModel(int Id, int UserId, LeaveType LeaveType, DateTime From, DateTime To,
    int LeaveDays, int? ApproverId, LeaveApprovalStatus? LeaveApproved, string Timestamp);
