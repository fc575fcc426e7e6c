/*
 * Flattens one leave into a report row that carries its user, leave type, date range, approval
 * state, approver and the operations allowed on it. Create takes the row's own fields from the
 * leave and builds the nested user and type models. Approver, working-day count and allowed
 * operations are passed in by the caller.
 */
using System;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models
{
    /// <summary>
    /// Approved passes the leave's ApprovalStatus through unchanged and may be null.
    /// </summary>
    public record LeaveWithUserAndDateTime(int Id, LeaveUserModel User, LeaveTypeModel LeaveType, DateOnly From, DateOnly To, LeaveApprovalStatus? Approved, DayFractionType DayFractionType, int? ApproverId, string ApproverDisplayName, string Timestamp, LeaveOperation[] AllowedOperations, decimal NoOfWorkingDays)
    {
        public static LeaveWithUserAndDateTime Create(Server.LeaveOfAbsence.Leave leave, ServerUser user, Server.LeaveOfAbsence.LeaveType leaveType, int? approverId, string approverDisplayName, decimal noOfWorkingDays, LeaveOperation[] allowedOperations, ITranslation translation)
        {
            return new LeaveWithUserAndDateTime(leave.Id,
                LeaveUserModel.Create(user),
                LeaveTypeModel.Create(leaveType, translation),
                leave.From,
                leave.To,
                leave.ApprovalStatus,
                leave.DayFractionType,
                approverId,
                approverDisplayName,
                leave.Timestamp.ToString(),
                allowedOperations,
                noOfWorkingDays);
        }
    }
}
