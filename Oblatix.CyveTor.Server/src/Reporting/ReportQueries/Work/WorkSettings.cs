/*
 * Builds one work-settings record per requested user for a reporting period. Leave days are
 * resolved per user and clipped to the period. Work-free days, additional work days, day-start
 * shift and active time source are shared by all users. Expected work time and required presence
 * take a per-user override when one exists.
 */
using System.Collections.ObjectModel;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public record WorkSettings(
    IReadOnlyDictionary<DateOnly,LeaveDay> Leaves,
    IReadOnlyDictionary<DateOnly,WorkDayWithName> WorkFreeDays,
    IReadOnlyDictionary<DateOnly,WorkDayWithName> AdditionalWorkDays,
    DayStartShift DayStartShift,
    TimeSpanSeconds ExpectedWorkDayWorkTime,
    ActiveTimeSource ActiveTimeSource,
    TimeOnlyInterval WorkDayRequiredPresence
    )
{
    /// <summary>
    /// One shared empty map, handed to every user with no leave days in the period.
    /// </summary>
    static readonly IReadOnlyDictionary<DateOnly,LeaveDay> NoLeaves = new ReadOnlyDictionary<DateOnly,LeaveDay>(new Dictionary<DateOnly,LeaveDay>());

    public static Dictionary<int,WorkSettings> CreateByUserId(WorkSettingsByUserIdParameters parameters)
    {
        var userIdSet = parameters.UserIds.ToHashSet();
        var leaveTypeById = parameters.LeaveTypes.ToDictionary(lt => lt.Id);
        // Each leave expands to the dates from From.Through(To) inside the period. A leave type id
        // missing from LeaveTypes throws, and two leaves of one user on the same date throw in the
        // inner ToDictionary.
        var leavesByUserId = parameters.Leaves
            .Where(l => userIdSet.Contains(l.UserId))
            .SelectMany(l => l.From.Through(l.To).Where(d => d >= parameters.From && d <= parameters.To).Select(d => new { l.UserId, Date = d, LeaveType = leaveTypeById[l.LeaveTypeId], DayFraction = l.DayFractionType }))
            .GroupBy(x => x.UserId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(ug => ug.Date, ug => new LeaveDay(ug.LeaveType, ug.DayFraction)));

        // Every id in UserIds gets an entry, even without leaves, and a repeated id throws.
        return parameters.UserIds.ToDictionary(userId => userId, userId => new WorkSettings(
            leavesByUserId.GetValueOrDefault(userId) ?? NoLeaves,
            parameters.WorkFreeDays,
            parameters.AdditionalWorkDays,
            parameters.DayStartShift,
            parameters.CustomExpectedWorkDayWorktimes.TryGetValue(userId, out var customExpectedWorkDayWorkTime) ? customExpectedWorkDayWorkTime : parameters.ExpectedWorkDayWorktime,
            parameters.ActiveTimeSource,
            parameters.CustomWorkDayRequiredPresence.TryGetValue(userId, out var customWorkDayRequiredPresence) ? customWorkDayRequiredPresence : parameters.WorkDayRequiredPresence
        ));
    }
}
