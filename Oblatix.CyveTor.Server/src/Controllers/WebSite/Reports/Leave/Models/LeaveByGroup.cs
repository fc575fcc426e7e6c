/*
 * Builds one user's row for a group, listing every work day covered by the given leaves, clipped
 * to an optional date window.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

public class LeaveByGroup
{
    public string GroupId { get; set; } = null!;

    public string Username { get; set; } = null!;

    public string? DisplayName { get; set; }

    public DateOnly[] LeaveWorkDays { get; set; } = null!;

    public static LeaveByGroup CreateFromResult(LeaveWithUserAndDateTime[] leaves,
        string id,
        string username,
        string? displayName,
        RangeService rangeService,
        DateOnly? fromDate,
        DateOnly? toDate)
    {
        List<DateOnly> leaveWorkDays = [];

        foreach (var leave in leaves)
        {
            // When a bound is given, each leave's range is clamped into the window, e.g. a leave
            // from the 3rd to the 10th with fromDate the 5th yields GetWorkDays(5th, 10th); days
            // are appended as they come, so overlapping leaves repeat a shared day.
            leaveWorkDays.AddRange(rangeService.GetWorkDays(fromDate is not null ? DateOnlyHelper.Max(leave.From, fromDate.Value) : leave.From, toDate is not null ? DateOnlyHelper.Min(leave.To, toDate.Value) : leave.To));
        }

        return new LeaveByGroup
        {
            GroupId = id,
            Username = username,
            DisplayName = displayName,
            LeaveWorkDays = leaveWorkDays.ToArray()
        };
    }
}
