namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// Approval state of a leave, stored by name. The second names are the ones the leave service and
/// the approvers' list use for the same states.
/// </summary>
public enum LeaveApprovalStatus
{
    Pending = 0,
    Approved = 1,
    NotRequired = 2,
    DeleteRequested = 3,

    /// <summary>A new leave that waits for its approver.</summary>
    ApprovalRequested = Pending,

    /// <summary>A leave of a type that needs no approval.</summary>
    ApprovalNotRequired = NotRequired,

    /// <summary>An approved leave whose deletion waits for the approver.</summary>
    PendingDelete = DeleteRequested,
}
