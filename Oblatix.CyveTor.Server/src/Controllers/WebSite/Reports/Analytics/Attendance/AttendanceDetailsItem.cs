/*
 * Builds the per-day attendance grid for a date range. Leave records are first split into per-date
 * entries and grouped by date. Then, for each day, the leave types taken that day and one slot per
 * user group are built; the slot is an attendance status or null. Which slots are kept depends on
 * attendanceFilter and isSingleUser, and users on leave get a null slot. The CreateAttendanceUser2
 * step applies those filter rules. The GetLeaveTypesWithUsers step folds one day's leave entries
 * into leave types with their usernames.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public class AttendanceDetailsItem
{
    public DateOnly Date { get; set; }
    public required DayWorkTypeInfoModel DayType { get; set; }
    public AttendanceUser[]? Users { get; set; }
    public LeaveTypeWithUsernames[]? LeaveTypesWithUsers { get; set; }

    public static AttendanceDetailsItem[] CreateFromResult(
        DateOnly fromDate,
        DateOnly toDate,
        DateOnly today,
        int minActiveTimeInSeconds,
        RangeService rangeService,
        LeaveWithUserAndDateTimeModel[]? leaves,
        int attendanceFilter,
        bool isSingleUser,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries,
        DayStartShift dayStartShift)
    {
        // Each leave is split into per-date entries that are limited to fromDate..toDate.
        // workFreeDays and additionalWorkDays are passed in so LeavesByDate can decide which dates
        // a leave covers.
        var allLeaveDates =
            leaves
                ?.SelectMany(x => LeavesByDate.CreateFromResult(x, rangeService, fromDate, toDate, workFreeDays, additionalWorkDays))
                .ToArray();
        var dateItems = allLeaveDates?.GroupBy(x => x.Date).ToArray();

        return
            rangeService.GetAllDays(fromDate, toDate)
                        .Select(d =>
                        {
                            // GroupBy gives unique keys, so SingleOrDefault finds at most one
                            // group for the day, or null when no one is on leave.
                            var leavesForDate = dateItems?.SingleOrDefault(x => x.Key == d)?.ToArray();
                            var leavesByType = leavesForDate?.GroupBy(x => x.Type.Name).ToArray();
                            var leaveTypeWithUsers = GetLeaveTypesWithUsers(leavesByType);

                            return new AttendanceDetailsItem
                            {
                                Date = d,
                                DayType = DayWorkTypeInfoModel.Create(d, workFreeDays, additionalWorkDays,
                                    d.IsWeekend()),
                                Users = leaveTypeWithUsers?.Length == 0
                                            ? null
                                            : groupedDayWorkSummaries
                                               .Select(g =>
                                                {
                                                    // A group whose name appears among that day's leave
                                                    // usernames gets a null slot instead of a status.
                                                    // The Users array therefore keeps one position per
                                                    // group.
                                                    if (!(leaveTypeWithUsers?.SelectMany(l => l.Usernames).Contains(g.Key.Name) ?? false))
                                                    {
                                                        return CreateAttendanceUser2(minActiveTimeInSeconds, g, d, today, attendanceFilter, isSingleUser, dayStartShift);
                                                    }

                                                    return null;
                                                })
                                               .ToArray(),
                                LeaveTypesWithUsers = attendanceFilter == 2 || isSingleUser ? leaveTypeWithUsers : null
                            };
                        })
                        .ToArray();
    }


    private static AttendanceUser CreateAttendanceUser2(
        int minActiveTimeInSeconds,
        KeyValuePair<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupDayWorkSummary,
        DateOnly date,
        DateOnly today,
        int attendanceFilter,
        bool isSingleUser,
        DayStartShift dayStartShift)
    {
        // A missing date yields a default KeyValuePair whose Value is null, and the next check
        // treats that as no data.
        var summaries = groupDayWorkSummary.Value.SingleOrDefault(ad => ad.Key == date);

        if (summaries.Value.IsNullOrEmpty())
        {
            // Filter 1 and single-user views keep users without data. Every other filter drops
            // them by returning null.
            if (attendanceFilter != 1 && !isSingleUser)
            {
                return null!;
            }

            return new AttendanceUser(groupDayWorkSummary.Key.Name, AttendanceStatus.NoData,
                false, false);
        }

        // Summaries that exist but all have zero active time count as absent. If the date is after
        // today, they are reported as NoData instead.
        if (summaries.Value.All(d => d.ActiveTime == TimeSpanSeconds.Zero))
        {
            if (attendanceFilter != 1 && !isSingleUser)
            {
                return null!;
            }

            if (date > today)
            {
                return new AttendanceUser(groupDayWorkSummary.Key.Name, AttendanceStatus.NoData,
                    false, false);
            }

            return new AttendanceUser(groupDayWorkSummary.Key.Name, AttendanceStatus.Absent, false,
                false);
        }

        // Only filter 0, or a single-user view, keeps users who were active.
        if (attendanceFilter != 0 && !isSingleUser)
        {
            return null!;
        }

        // The duration comes from the averaged start and end of the day intervals, both shifted by
        // dayStartShift and converted to seconds. For example, if GetDuration returns 28800 and
        // minActiveTimeInSeconds is 14400, the user is marked active.
        var duration = RangeService
           .GetDuration(
                (int)summaries.Value.AverageStartTime(s => s.DayInterval?.Start, dayStartShift)!.Value
                .ToTimeSpanSeconds(),
                (int)summaries.Value.AverageEndTime(s => s.DayInterval?.End, dayStartShift)!.Value
                .ToTimeSpanSeconds());

        var isActive = duration >= minActiveTimeInSeconds;
        var isNotActive = !isActive;

        return new AttendanceUser(groupDayWorkSummary.Key.Name, AttendanceStatus.Active, isActive,
            isNotActive);
    }

    /// <summary>
    /// Returns null when there is no leave for the day, so callers never get an empty array from
    /// here.
    /// </summary>
    private static LeaveTypeWithUsernames[]? GetLeaveTypesWithUsers(
        IGrouping<string, LeavesByDate>[]? types)
    {
        var leaveTypes = new List<LeaveTypeWithUsernames>();
        if (types == null || !types.Any())
        {
            return null;
        }

        foreach (var type in types)
        {
            var one = type.First();
            // Only entries whose colour matches the group's first entry are listed. For example,
            // if a name has entries in red, red and blue, only the two red users are kept.
            var usernames = type.Where(x => x.Type.Color == one.Type.Color)
                                            .Select(x => x.DisplayName)
                                            .ToArray();

            leaveTypes.Add(new LeaveTypeWithUsernames(one.Type, usernames));
        }

        return leaveTypes.ToArray();
    }
}
