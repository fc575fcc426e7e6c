namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// What the current user may do with a leave; delete requests have their own approve, deny and
/// cancel steps.
/// </summary>
public enum LeaveOperation
{
    Create,
    View,
    Update,
    Delete,
    Approve,
    Deny,
    RequestDelete,
    CancelDelete,
    ApproveDelete,
    DenyDelete,
}
