namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// Leave types with rules of their own. Stored by name ("AnnualLeave").
/// </summary>
public enum SpecialLeaveType
{
    AnnualLeave,
}
