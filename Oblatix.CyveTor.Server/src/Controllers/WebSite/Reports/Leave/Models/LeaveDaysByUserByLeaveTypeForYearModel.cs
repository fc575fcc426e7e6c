/*
 * Per-user yearly leave summary; TotalLeaveDays sums the per-type work days once, at construction,
 * and is 0 when there are none.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeaveDaysByUserByLeaveTypeForYearModel(LeaveUserModel User, LeaveByTypeTotalWorkDays[] LeaveTypeWithDays, YearAnnualLeaveRemainingModel AnnualLeaveRemaining)
{
    public decimal TotalLeaveDays { get; } = LeaveTypeWithDays.Sum(x => x.TotalWorkDays);
}
