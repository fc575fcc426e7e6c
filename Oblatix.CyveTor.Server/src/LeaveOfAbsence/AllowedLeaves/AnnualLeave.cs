/*
 * Records how many leave days a user has for one year, with carry-over; CreateNew builds one with
 * Id 0, no Timestamp and the current UTC time.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Shared;
using System;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeave(int Id, int UserId, int Year, decimal Days, AnnualLeaveCarryOver CarryOver, RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    public static AnnualLeave CreateNew(int userId, int year, decimal days, AnnualLeaveCarryOver carryOver) =>
        new AnnualLeave(0, userId, year, days, carryOver, null, DateTime.UtcNow);
}
