namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>
/// Outcome of saving or changing a leave: done, the leave changed since it was read, or it overlaps
/// another leave.
/// </summary>
public enum EditLeaveResult
{
    Success,
    ConcurrencyError,
    CollisionError,
}
