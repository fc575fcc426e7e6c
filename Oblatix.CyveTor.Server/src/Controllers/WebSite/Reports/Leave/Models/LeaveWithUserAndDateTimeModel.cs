/*
 * Defines an immutable report record for one leave entry, and a factory that builds it from a
 * LeaveWithUserAndDateTime object by copying most fields directly while converting From and To
 * with ToDateTime and the allowed operations into a model array.
 */
using System;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models
{
    public record LeaveWithUserAndDateTimeModel(
        int Id,
        LeaveUserModel User,
        LeaveTypeModel LeaveType,
        DateTime From,
        DateTime To,
        LeaveApprovalStatus? Approved,
        DayFractionType DayFractionType,
        int? ApproverId,
        string? ApproverDisplayName,
        string Timestamp,
        LeaveOperationModel[] AllowedOperations,
        decimal NoOfWorkingDays = 0
    )
    {
        public static LeaveWithUserAndDateTimeModel Create(LeaveWithUserAndDateTime leave)
        {
            // NoOfWorkingDays is passed explicitly here, so its default of 0 only applies to
            // callers using the constructor directly.
            return new LeaveWithUserAndDateTimeModel(
                leave.Id, leave.User, leave.LeaveType, leave.From.ToDateTime(), leave.To.ToDateTime(), leave.Approved, 
                leave.DayFractionType, leave.ApproverId, leave.ApproverDisplayName, leave.Timestamp, leave.AllowedOperations.ToLeaveOperationModelArray(),
                leave.NoOfWorkingDays
            );
        }
    }
}
