/*
 * Converts between the domain Leave and its stored form, where dates are yyyy-MM-dd strings in
 * invariant culture and the approval status is the enum name. Create writes a Leave in this form,
 * and CreateLeave reads it back, optionally remapping the status.
 */
using System.Globalization;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public record LeaveDocument(int Id, int UserId, int LeaveTypeId, string From, string To, string ApprovalStatus, DayFractionType? DayFractionType, int? ApproverId, string? ApproverNotes, string Timestamp, DateTime UpdatedUtcTime)
{
    /// <summary>
    /// Id, UserId, Timestamp and UpdatedUtcTime are settable so the store's metadata callback can
    /// overwrite them.
    /// </summary>
    public int Id { get; set; } = Id;
    public int UserId { get; set; } = UserId;
    public string Timestamp { get; set; } = Timestamp;
    public DateTime UpdatedUtcTime { get; set; } = UpdatedUtcTime;

    public Leave CreateLeave(Func<LeaveApprovalStatus?, LeaveApprovalStatus>? approvalStatusTransformation)
    {
        LeaveApprovalStatus parsedLeaveApproveStatus;
        
        // With a transformation, a status that cannot be parsed becomes the result of
        // transformation(null); without one, it throws.
        if (Enum.TryParse(ApprovalStatus, out parsedLeaveApproveStatus))
            parsedLeaveApproveStatus = approvalStatusTransformation?.Invoke(parsedLeaveApproveStatus) ?? parsedLeaveApproveStatus;
        else
            parsedLeaveApproveStatus = approvalStatusTransformation?.Invoke(null) ?? throw new InvalidOperationException($"Could not parse approval status '{ApprovalStatus}'");
        
        // ParseExact throws if a stored date is not in yyyy-MM-dd form, and a null day fraction
        // becomes the default value.
        return new Leave(Id, UserId, LeaveTypeId, DateOnly.ParseExact(From, "yyyy-MM-dd", CultureInfo.InvariantCulture), DateOnly.ParseExact(To, "yyyy-MM-dd", CultureInfo.InvariantCulture), 
            parsedLeaveApproveStatus, DayFractionType ?? default, ApproverId, ApproverNotes, Shared.RandomSequence.Parse(Timestamp), UpdatedUtcTime);
    }

    public static LeaveDocument Create(Leave leave)
    {
        var id = leave.Id;
        var userId = leave.UserId;
        var leaveTypeId = leave.LeaveTypeId;
        var from = leave.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var to = leave.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var approvalStatus = leave.ApprovalStatus.ToString();
        var dayFractionType = leave.DayFractionType != default ? Server.LeaveOfAbsence.DayFractionType.HalfDay : (DayFractionType?)null;
        var document = new LeaveDocument(id, userId, leaveTypeId, from, to, approvalStatus, dayFractionType, leave.ApproverId, leave.ApproverNotes, leave.Timestamp.Format(), leave.UpdatedUtcTime);
        return document;
    }
}
