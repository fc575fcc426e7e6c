namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>
/// The operations allowed on a leave, as the leave reports send them.
/// </summary>
public enum LeaveOperationModel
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
