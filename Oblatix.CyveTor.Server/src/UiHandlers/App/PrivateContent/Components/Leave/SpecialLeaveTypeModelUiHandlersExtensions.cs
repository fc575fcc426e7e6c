/*
 * Maps the leave-of-absence special leave type onto the UI enum, keeping null as null.
 */
using System;
using LeaveOfAbsenceSpecialLeaveType = Oblatix.CyveTor.Server.LeaveOfAbsence.SpecialLeaveType;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public static class SpecialLeaveTypeModelUiHandlersExtensions
{
    public static SpecialLeaveTypeModel? ToSpecialLeaveTypeModel(this LeaveOfAbsenceSpecialLeaveType? leaveType)
    {
        // Only AnnualLeave has a counterpart. Any other non-null value throws
        // ArgumentOutOfRangeException.
        return leaveType switch
        {
            LeaveOfAbsenceSpecialLeaveType.AnnualLeave => SpecialLeaveTypeModel.AnnualLeave,
            null => null,
            _ => throw new ArgumentOutOfRangeException(nameof(leaveType), leaveType, null)
        };
    }
}
