/*
 * Immutable record for one leave entry shown on the calendar chart. It holds the owner, leave
 * type, date range, day fraction, day count, optional approver and approval status, and a
 * timestamp as text.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

public record CalendarChartLeaveModel(
    int Id,
    int UserId,
    CalendarLeaveTypeModel LeaveType,
    DateOnly From,
    DateOnly To,
    DayFractionTypeModel DayFractionType,
    int LeaveDays,
    int? ApproverId,
    LeaveApprovalStatusModel? LeaveApproved,
    string Timestamp
);
