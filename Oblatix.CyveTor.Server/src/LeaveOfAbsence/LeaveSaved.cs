/*
 * Pairs a leave's state before and after a save; either side may be null, but not both.
 */
using Message = System.String;
using System;
namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public class LeaveSaved
{
    /// <summary>
    /// Uses the before-save Id when present, else the after-save one; the constructor guarantees
    /// one of them exists.
    /// </summary>
    public int Id => LeaveBeforeSave?.Id ?? LeaveAfterSave.Id;

    public Leave LeaveBeforeSave { get; }

    public Leave LeaveAfterSave { get; }

    public LeaveSaved(Leave leaveBeforeSave, Leave leaveAfterSave)
    {
        if (leaveAfterSave == null && leaveBeforeSave == null)
            throw new ArgumentNullException(nameof(leaveAfterSave));

        LeaveBeforeSave = leaveBeforeSave;
        LeaveAfterSave = leaveAfterSave;
    }
}
