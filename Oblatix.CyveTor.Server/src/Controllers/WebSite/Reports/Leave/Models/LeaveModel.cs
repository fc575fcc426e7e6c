/*
 * Shapes leave records for the web reports: LeaveModel carries one leave with its user, type,
 * period, approval state and working-day count, and the extensions convert the
 * LeaveOfAbsence.LeaveOperation values into their LeaveOperationModel equivalents.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>
/// Approved and ApproverId are nullable, so consumers must handle a leave with no approval status
/// or no approver; Timestamp is passed as a string.
/// </summary>
public record LeaveModel(
    int Id,
    LeaveUserModel User,
    LeaveTypeModel LeaveType,
    DateTime From,
    DateTime To,
    LeaveOfAbsence.LeaveApprovalStatus? Approved,
    int? ApproverId,
    string ApproverNotes,
    decimal NoOfWorkingDays,
    string Timestamp);

public static class LeaveOperationExtensions
{
    /// <summary>
    /// Keeps the input order and fails on the first operation that has no mapping.
    /// </summary>
    public static LeaveOperationModel[] ToLeaveOperationModelArray(
        this LeaveOfAbsence.LeaveOperation[] operations)
    {
        return operations.Select(ToLeaveOperationModel).ToArray();
    }

    /// <summary>
    /// Maps each of the ten listed operations one-to-one by name; any other value, such as a cast
    /// integer or an enum member added later, throws ArgumentOutOfRangeException.
    /// </summary>
    public static LeaveOperationModel ToLeaveOperationModel(
        this LeaveOfAbsence.LeaveOperation operation) =>
        operation switch
        {
            LeaveOfAbsence.LeaveOperation.Create => LeaveOperationModel.Create,
            LeaveOfAbsence.LeaveOperation.Delete => LeaveOperationModel.Delete,
            LeaveOfAbsence.LeaveOperation.View => LeaveOperationModel.View,
            LeaveOfAbsence.LeaveOperation.Update => LeaveOperationModel.Update,
            LeaveOfAbsence.LeaveOperation.Approve => LeaveOperationModel.Approve,
            LeaveOfAbsence.LeaveOperation.Deny => LeaveOperationModel.Deny,
            LeaveOfAbsence.LeaveOperation.RequestDelete => LeaveOperationModel.RequestDelete,
            LeaveOfAbsence.LeaveOperation.CancelDelete => LeaveOperationModel.CancelDelete,
            LeaveOfAbsence.LeaveOperation.ApproveDelete => LeaveOperationModel.ApproveDelete,
            LeaveOfAbsence.LeaveOperation.DenyDelete => LeaveOperationModel.DenyDelete,
            _ => throw new ArgumentOutOfRangeException(nameof(operation), $"Unhandled value: {operation}")
        };
}
