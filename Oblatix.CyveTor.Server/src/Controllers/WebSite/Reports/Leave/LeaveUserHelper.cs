/*
 * Shows a user unless they are archived, unpinned and have no leave.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;

public static class LeaveUserHelper
{
    public static bool ShouldDisplayUser(bool isArchived,
        bool isPinned,
        bool hasLeave) => !isArchived || isPinned || hasLeave;
}
