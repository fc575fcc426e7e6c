/*
 * Drops pending leaves only when the caller asks for approved leaves and approval is required;
 * otherwise it returns the input unchanged.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public static class LeaveExtensions
{
    public static IEnumerable<Leave> OnlyApproved(this IEnumerable<Leave> leaves, bool onlyApproved, Func<bool> leaveApprovalRequired)
    {
        if (onlyApproved && leaveApprovalRequired())
            return leaves.Where(x => x.ApprovalStatus != LeaveApprovalStatus.Pending);
        
        return leaves;
    }
}
