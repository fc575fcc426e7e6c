/*
 * Remaining annual and carry-over leave for one user and year.
 */
using System;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

public record AnnualLeaveRemaining(int UserId,
    int Year,
    decimal TotalDaysRemaining,
    decimal? CarryOverDaysRemaining,
    DateOnly? CarryOverExpirationDate);
