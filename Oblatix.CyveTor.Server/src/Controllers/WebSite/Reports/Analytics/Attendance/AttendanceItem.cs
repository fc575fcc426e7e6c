using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>
/// Represents an item containing data about attendances
/// </summary>
public class AttendanceItem
{
    /// <summary>
    /// Gets or sets the group id.
    /// </summary>
    public string? GroupId { get; set; }

    /// <summary>
    /// Gets or sets the group name.
    /// </summary>
    public required string GroupName { get; set; }

    /// <summary>
    /// Gets or sets the number of working days that were not a leave for the user.
    /// </summary>
    public int ActiveWorkdayCount { get; set; }

    /// <summary>
    /// Gets or sets the number of absent working days.
    /// </summary>
    public int AbsentWorkdayCount { get; set; }

    /// <summary>
    /// Gets or sets the number of active work free days.
    /// </summary>
    public int ActiveWorkFreeDayCount { get; set; }

    /// <summary>
    /// Gets or sets the number of leave workdays.
    /// </summary>
    public int LeaveWorkdaysCount { get; set; }

    /// <summary>
    /// Gets or sets the total workdays count.
    /// </summary>
    public int TotalWorkdayCount { get; set; }

    /// <summary>
    /// Creates from the report day work summary results.
    /// </summary>
    /// <param name="fromDate">Report start date</param>
    /// <param name="toDate">Report end date</param>
    /// <param name="teamId">Team id</param>
    /// <param name="today">Today date</param>
    /// <param name="userIds">User ids on the report</param>
    /// <param name="currentUserId">Current user id</param>
    /// <param name="groupByUnit">Group by unit</param>
    /// <param name="leaveControllerService">Leave controller service</param>
    /// <param name="workDays">Collection of workdays in date range</param>
    /// <param name="groupedDayWorkSummaries">Grouped day work summaries</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public static async Task<AttendanceItem[]> CreateFromResult(DateOnly fromDate,
        DateOnly toDate, int? teamId, DateOnly today, string[] userIds, int currentUserId, GroupByUnit groupByUnit,
        LeaveControllerService leaveControllerService, DateOnly[] workDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries,
        CancellationToken cancellationToken)
    {
        // A single user always gets leave data, whatever the grouping; group totals skip leave
        // lookup and keep an empty array.
        var isSingleUser = userIds.Length == 1;
        var leavesByUsers = Array.Empty<LeaveByGroup>();
        // Reads as: fetch leaves unless grouping by group with several users.
        if (groupByUnit != GroupByUnit.ByGroup && !isSingleUser || isSingleUser)
        {
            leavesByUsers = await leaveControllerService.CreateDataForAttendanceDetailsAsync(teamId,
                userIds, currentUserId, fromDate, toDate, groupByUnit, cancellationToken).ConfigureAwait(false);
        }

        // Deferred query: the summaries are only enumerated when the final ToArray runs, after any
        // leave-only rows are appended.
        var items = groupedDayWorkSummaries.Select(x =>
        {
            var groupLeaves = leaveControllerService.GetLeavesByGroup(leavesByUsers,
                isSingleUser, groupByUnit, x.Key.GroupId);
            var workdaySummaries = x.Value.Where(v => workDays.Contains(v.Key));
            // Days before today with zero active time count as absent; today and later are never
            // absent, since they may still get work.
            var absentWorkDays = workdaySummaries.SelectMany(wd => wd.Value.Where(v => v.ActiveTime == TimeSpanSeconds.Zero && v.Date < today))
                .Select(d => d.Date).ToArray();
            return new AttendanceItem
            {
                GroupId = x.Key.GroupId,
                GroupName = x.Key.Name,
                ActiveWorkdayCount = x.Value.Where(d => workDays.Contains(d.Key)).SelectMany(d =>
                        d.Value.Where(v => v.ActiveTime > TimeSpanSeconds.Zero)).Select(w => w.Date)
                    .Except(groupLeaves?.LeaveWorkDays ?? [])
                    .ToArray()
                    .Length,
                AbsentWorkdayCount = groupByUnit == GroupByUnit.ByUser
                    ? absentWorkDays.Except(groupLeaves?.LeaveWorkDays ?? []).ToArray().Length
                    : absentWorkDays.Except(groupLeaves?.LeaveWorkDays ?? []).ToArray().Length,
                ActiveWorkFreeDayCount = x.Value.Where(d => !workDays.Contains(d.Key))
                    .SelectMany(wfd => wfd.Value.Where(v => v.ActiveTime > TimeSpanSeconds.Zero))
                    .Count(),
                LeaveWorkdaysCount = groupByUnit == GroupByUnit.ByGroup && !isSingleUser
                    ? 0
                    : groupLeaves?.LeaveWorkDays.Length ?? 0,
                TotalWorkdayCount = workDays.Length
            };
        });
        // People with leave but no recorded work would otherwise be missing from per-user and
        // per-category reports.
        if (groupByUnit is GroupByUnit.ByUser or GroupByUnit.ByCategory)
        {
            // A group id such as "u1;c2" is matched by its first part only, so leaves are compared
            // by user.
            var userIdsFromActiveDaysResult = groupedDayWorkSummaries.Select(x =>
                x.Key.GroupId != null && x.Key.GroupId.Contains(';')
                    ? x.Key.GroupId.Split(';').First()
                    : x.Key.GroupId).ToArray();
            // Rows built from leave alone have zero activity and zero absence; only their leave
            // days are set.
            var itemsWithoutActiveWork = leavesByUsers.Where(x =>
                    !userIdsFromActiveDaysResult.Contains(x.GroupId))
                .Select(leave => new AttendanceItem
                {
                    GroupId = leave.GroupId,
                    GroupName = leave.DisplayName,
                    ActiveWorkdayCount = 0,
                    AbsentWorkdayCount = 0,
                    ActiveWorkFreeDayCount = 0,
                    LeaveWorkdaysCount = groupByUnit == GroupByUnit.ByGroup && !isSingleUser
                        ? -1
                        : leave.LeaveWorkDays.Length,
                    TotalWorkdayCount = workDays.Length
                });
            items = items.Concat(itemsWithoutActiveWork);
        }

        return items.ToArray();
    }
}
