/*
 * Translates leave operations into the UI LeaveOperationModel from two sources: the
 * leave-of-absence domain enum and the reports web model enum. Each of the ten operations maps by
 * name to the member of the same name, so a new operation has to be added to both switches. A
 * nullable overload lets callers pass a missing domain operation through as null.
 */
using System;
using LeaveOfAbsenceLeaveOperation = Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveOperation;
using ReportsLeaveOperationModel = Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models.LeaveOperationModel;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public static class LeaveOperationModelExtensions
{
    /// <summary>
    /// Null in gives null out. For a non-null value, the ?. call works on the underlying enum, so
    /// it goes to the non-nullable overload below.
    /// </summary>
    public static LeaveOperationModel? ToLeaveOperationModel(this LeaveOfAbsenceLeaveOperation? leaveOperation)
    {
        return leaveOperation?.ToLeaveOperationModel();
    }

    public static LeaveOperationModel ToLeaveOperationModel(this LeaveOfAbsenceLeaveOperation leaveOperation)
    {
        // A value outside the ten named members, such as an integer cast to the enum, throws
        // ArgumentOutOfRangeException instead of falling back to a default.
        return leaveOperation switch
        {
            LeaveOfAbsenceLeaveOperation.Create => LeaveOperationModel.Create,
            LeaveOfAbsenceLeaveOperation.View => LeaveOperationModel.View,
            LeaveOfAbsenceLeaveOperation.Update => LeaveOperationModel.Update,
            LeaveOfAbsenceLeaveOperation.Delete => LeaveOperationModel.Delete,
            LeaveOfAbsenceLeaveOperation.Approve => LeaveOperationModel.Approve,
            LeaveOfAbsenceLeaveOperation.Deny => LeaveOperationModel.Deny,
            LeaveOfAbsenceLeaveOperation.RequestDelete => LeaveOperationModel.RequestDelete,
            LeaveOfAbsenceLeaveOperation.CancelDelete => LeaveOperationModel.CancelDelete,
            LeaveOfAbsenceLeaveOperation.ApproveDelete => LeaveOperationModel.ApproveDelete,
            LeaveOfAbsenceLeaveOperation.DenyDelete => LeaveOperationModel.DenyDelete,
            _ => throw new ArgumentOutOfRangeException(nameof(leaveOperation), leaveOperation, null)
        };
    }
    /// <summary>
    /// This is the same one-to-one mapping for the reports enum, and it throws the same way for
    /// unnamed values. Unlike the domain enum, it has no nullable overload.
    /// </summary>
    public static LeaveOperationModel ToLeaveOperationModel(this ReportsLeaveOperationModel leaveOperationModel)
    {
        return leaveOperationModel switch
        {
            ReportsLeaveOperationModel.Create => LeaveOperationModel.Create,
            ReportsLeaveOperationModel.View => LeaveOperationModel.View,
            ReportsLeaveOperationModel.Update => LeaveOperationModel.Update,
            ReportsLeaveOperationModel.Delete => LeaveOperationModel.Delete,
            ReportsLeaveOperationModel.Approve => LeaveOperationModel.Approve,
            ReportsLeaveOperationModel.Deny => LeaveOperationModel.Deny,
            ReportsLeaveOperationModel.RequestDelete => LeaveOperationModel.RequestDelete,
            ReportsLeaveOperationModel.CancelDelete => LeaveOperationModel.CancelDelete,
            ReportsLeaveOperationModel.ApproveDelete => LeaveOperationModel.ApproveDelete,
            ReportsLeaveOperationModel.DenyDelete => LeaveOperationModel.DenyDelete,
            _ => throw new ArgumentOutOfRangeException(nameof(leaveOperationModel), leaveOperationModel, null)
        };
    }
}
