/*
 * Defines the immutable leave record, covering its date range, approval state, day fraction,
 * approver and change tracking, plus a factory for a new leave.
 */
using System;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public record Leave(
	int Id,
	int UserId,
	int LeaveTypeId,
	DateOnly From,
	DateOnly To,
	LeaveApprovalStatus ApprovalStatus,
	DayFractionType DayFractionType,
	int? ApproverId,
	string? ApproverNotes,
	RandomSequence Timestamp,
	DateTime UpdatedUtcTime)
{
	/// <summary>
	/// Sets Id to 0, Timestamp to RandomSequence.Zero and ApproverNotes to null, and stamps
	/// UpdatedUtcTime with the current UTC time.
	/// </summary>
	public static Leave CreateNew(
		int userId,
		int leaveTypeId,
		DateOnly from,
		DateOnly to,
		LeaveApprovalStatus approvalStatus,
		DayFractionType dayFractionType,
		int? approverId) => new(
		Id: 0,
		UserId: userId,
		LeaveTypeId: leaveTypeId,
		From: from,
		To: to,
		ApprovalStatus: approvalStatus,
		DayFractionType: dayFractionType,
		ApproverId: approverId,
		ApproverNotes: null,
		Timestamp: RandomSequence.Zero,
		UpdatedUtcTime: DateTime.UtcNow);
}
