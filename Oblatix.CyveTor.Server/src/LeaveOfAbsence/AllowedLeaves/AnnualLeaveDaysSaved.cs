/*
 * Carries a leave allowance's state before and after one save; Id reads the before state first and
 * falls back to the after state. At least one side must be present, or the constructor throws.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

public class AnnualLeaveDaysSaved
{
    public int? Id => AllowedLeaveBeforeSave?.Id ?? AllowedLeaveAfterSave?.Id;
    public AnnualLeave? AllowedLeaveBeforeSave { get; }
    public AnnualLeave? AllowedLeaveAfterSave { get; }

    public AnnualLeaveDaysSaved(AnnualLeave? leaveBeforeSave, AnnualLeave? leaveAfterSave)
    {
        if (leaveBeforeSave == null && leaveAfterSave == null)
            throw new ArgumentNullException(nameof(leaveAfterSave));

        AllowedLeaveBeforeSave = leaveBeforeSave;
        AllowedLeaveAfterSave = leaveAfterSave;
    }
}
