/*
 * Builds the per-user rows of a daily overview report from precomputed day summaries, running
 * stopwatches, last-activity groups and per-user work-time settings. Create walks each user in the
 * summary map once and derives times, presence checks, away percentage, week and month balances
 * and an overtime flag. Two private helpers turn the user's leave type and day-status set into a
 * translated label and a CSS colour, with leave taking priority in both. A third reports how long
 * ago the user was last active, only for today.
 */
using Oblatix.CyveTor.Server.ClientStates;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overview;

using Shared = Oblatix.CyveTor.Shared;
public record OverviewUserModel(
    string UserId,
    string UserDisplayName,
    string Status,
    string IconColor,
    int? StartTime,
    int? EndTime,
    bool IsStartTimeOk,
    int? ExpectedStartTime,
    int? AwayDuringWork,
    int? SecondsSinceLastActiveTime,
    StopwatchModel[] Stopwatch,
    int? ExpectedUserWorkHoursInSeconds,
    int? Duration,
    int? DeltaWeek,
    int? DeltaMonth,
    bool? HasOvertime,
    decimal? PercentAway,
    UserDayStatus[] UserStatus
)
{
    public static OverviewUserModel[] Create(
        DateOnly date,
        DateOnly today,
        DateOnly weekStartDate,
        DateOnly monthStartDate,
        GetLastActiveTimeGroup[] lastActiveTimeResult,
        bool requiredPresenceEnabled,
        TimeOnlySeconds? requiredPresenceFrom,
        double generalExpectedUserWorkHours,
        ClientState[] clientStates,
        Dictionary<int, RequiredPresence> expectedPresenceByUser,
        Dictionary<int, int> expectedWorkHoursByUser,
        Dictionary<Shared.Users.ServerUser, DayWorkSummary[]> dayWorkSummaryMapWithUsernames,
        Translation translation
        )
    {
        // Converts the global hour setting to whole seconds, e.g. 7.5 hours gives 27000; it is the
        // fallback when a user has no own expected duration.
        var generalExpectedUserWorkHoursInSeconds = Convert.ToInt32(TimeSpan.FromHours(generalExpectedUserWorkHours).TotalSeconds);

        return dayWorkSummaryMapWithUsernames.Select(x =>
        {
            // Multiplier that turns the away/duration ratio into a percentage.
            const int add = 100;

            // Keeps only days with recorded activity or planned attendance; the week and month
            // balances below are built from these.
            var dayWorkSummaryActiveOrPlanned = x.Value.Where(ad => ad.ActiveTime > TimeSpanSeconds.Zero || ad.ShouldBeAtWork).ToArray();

            // SingleOrDefault throws if a user has two summaries for the same date.
            var dayWorkSummary = dayWorkSummaryActiveOrPlanned.SingleOrDefault(d => d.Date == date);
            // Read from the unfiltered list so leave type and status still come through on a day
            // with no activity and no planned attendance.
            var dayWorkSummaryOriginalUserValue = x.Value.SingleOrDefault(d => d.Date == date);
            var leaveType = dayWorkSummaryOriginalUserValue?.LeaveType;
            var userStatus = dayWorkSummaryOriginalUserValue.GetUserDayStatus(today);
            var status = GetUserStatusString(userStatus, leaveType, translation, date, today);
            var iconColor = GetIconColor(userStatus, leaveType);
            // The global required-presence start, with no end, is handed in as the default used by
            // the helper.
            var expectedPresenceForUser = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(x.Key.UserId, new RequiredPresence(requiredPresenceFrom, null), expectedPresenceByUser);

            // Expected start is only reported when required presence is switched on.
            var startTime = requiredPresenceEnabled
                ? expectedPresenceForUser.FromTotalSeconds
                : null;
            var timeStart = dayWorkSummary?.DayInterval != null
                ? (int)dayWorkSummary.DayInterval.Start.ToTimeSpanSeconds()
                : (int?)null;
            var endTime = dayWorkSummary?.DayInterval != null
                ? (int)dayWorkSummary.DayInterval.End.ToTimeSpanSeconds()
                : (int?)null;

            // A missing actual or expected start counts as on time. Otherwise the start must not
            // be later, e.g. 29000 against 28800 gives false.
            var isStartTimeOk = (timeStart.HasValue && startTime.HasValue)
                ? timeStart <= startTime
                : true;

            // One entry per running client state of this user: elapsed seconds since the stopwatch
            // started, plus a "#"-prefixed colour derived from its tags.
            var stopwatch = clientStates.Where(c => c.UserId == x.Key.UserId).Select(s => new StopwatchModel(s.StopwatchState.Tags, (int)(Clock.DateTimeUtcNow() - s.StopwatchState.StartTime.UtcDateTime).TotalSeconds, s.StopwatchState.Notes, "#" + ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(s.StopwatchState.Tags)))).ToArray();

            // Both a missing summary and zero work time give null, so duration is never zero when
            // used as a divisor below.
            var duration = dayWorkSummary?.WorkTime != TimeSpanSeconds.Zero
                ? (int?)dayWorkSummary?.WorkTime
                : null;

            var expectedUserWorkHoursInSeconds = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(x.Key.UserId, expectedWorkHoursByUser) ?? generalExpectedUserWorkHoursInSeconds;
            var awayDuringWork = dayWorkSummary?.AwayTime == null
                ? (int?)null
                : (int)dayWorkSummary?.AwayTime;

            // Away time as a percent of worked time, rounded to one decimal, e.g. 1800 away over
            // 27000 worked gives 6.7.
            var percentAway = awayDuringWork != null && duration != null
                ? Math.Round((int)awayDuringWork / (decimal)duration! * add, 1)
                : (decimal?)null;

            // Activity groups are keyed by the user id as a string; Single throws if two groups
            // share that key.
            var secondsSinceLastActiveTime = lastActiveTimeResult.Any(g => g.GroupId == x.Key.UserId.ToString())
                ? GetSecondsSinceLastActiveTime(date, today, lastActiveTimeResult.Single(g => g.GroupId == x.Key.UserId.ToString()).LastActiveTime)
                : (int?)null;

            // Days from the week start onward, excluding today.
            var workedDaysBeforeThisMonth = dayWorkSummaryActiveOrPlanned.Where(d => d.Date >= weekStartDate && d.Date != today).ToArray();
            // Same for the month start, so the unfinished current day never counts in either
            // balance.
            var workedDaysInThisMonth = dayWorkSummaryActiveOrPlanned.Where(d => d.Date >= monthStartDate && d.Date != today).ToArray();

            var workOfWeekForCurrentUser = (int?)workedDaysBeforeThisMonth.Sum(wd => wd.ExpectedWorkTime);
            var workOfMonthForCurrentUser = (int?)workedDaysInThisMonth.Sum(wd => wd.ExpectedWorkTime);
            var workDoneThisWeek = (int?)workedDaysBeforeThisMonth.Sum(wd => wd.WorkTime);
            var workDoneThisMonth = (int?)workedDaysInThisMonth.Sum(wd => wd.WorkTime);
            // Worked minus expected, so negative means behind, e.g. 60000 worked against 57600
            // expected gives +2400.
            var deltaWeek = workDoneThisWeek - workOfWeekForCurrentUser;
            var deltaMonth = workDoneThisMonth - workOfMonthForCurrentUser;
            // Set only with required presence on, a positive expected duration and recorded work
            // above it, e.g. 30000 against 28800 gives true.
            var hasOvertime = requiredPresenceEnabled && expectedUserWorkHoursInSeconds > 0 && duration is not null && duration - expectedUserWorkHoursInSeconds > 0;

            return new OverviewUserModel(
                x.Key.UserId.ToString(),
                x.Key.DisplayName,
                status,
                iconColor,
                timeStart,
                endTime,
                isStartTimeOk,
                startTime,
                awayDuringWork,
                secondsSinceLastActiveTime,
                stopwatch,
                expectedUserWorkHoursInSeconds,
                duration,
                deltaWeek,
                deltaMonth,
                hasOvertime,
                percentAway,
                userStatus.ToArray()
                );
        }).ToArray();
    }

    /// <summary>
    /// Returns null unless the viewed day is today and a last-activity time exists.
    /// </summary>
    private static int? GetSecondsSinceLastActiveTime(DateOnly dayDate, DateOnly today, DateTime? lastActiveTime)
    {
        if (!lastActiveTime.HasValue || dayDate != today)
        {
            return null;
        }

        var tenMinutesAgo = Clock.DateTimeUtcNow().AddMinutes(-10);

        // Activity within the last ten minutes reports 0, treated as currently active. Older
        // activity reports the elapsed seconds, e.g. 25 minutes gives 1500.
        return tenMinutesAgo < lastActiveTime ? 0 : Convert.ToInt32((Clock.DateTimeUtcNow() - lastActiveTime.Value).TotalSeconds);
    }

    /// <summary>
    /// Picks the label by priority: leave name, then present, away, absent. If none of these
    /// statuses is in the set, it falls back to the generic leave text.
    /// </summary>
    private static string GetUserStatusString(IReadOnlySet<UserDayStatus> userStatus, LeaveType? leaveType, Translation translation, DateOnly date, DateOnly today)
    {
        if (leaveType is not null)
        {
            return leaveType.Name;
        }

        if (userStatus.Contains(UserDayStatus.Present))
        {
            // Present today reads as active; on a past date it reads as present at work.
            return date == today ? translation.Mapper.GetValueOrDefault("userDayStateOptions.active") : translation.Mapper.GetValueOrDefault("presentAtWork");
        }

        if (userStatus.Contains(UserDayStatus.Away))
        {
            return translation.Mapper.GetValueOrDefault("userDayStateOptions.away");
        }
        else
        {
            return userStatus.Contains(UserDayStatus.Absent)
                 ? translation.Mapper.GetValueOrDefault("userDayStateOptions.absent")
                 : translation.Mapper.GetValueOrDefault("userDayStateOptions.leave");
        }
    }

    /// <summary>
    /// Follows the same priority as the label. A set with none of the statuses gets the absent
    /// colour.
    /// </summary>
    private static string GetIconColor(IReadOnlySet<UserDayStatus> userStatus, LeaveType? leaveType)
    {
        if (leaveType is not null)
        {
            return leaveType.Color;
        }

        return userStatus.Contains(UserDayStatus.Present)
            ? "var(--status-active-background)"
            : userStatus.Contains(UserDayStatus.Away)
                ? "var(--status-away-background)"
                : "var(--status-absent-background)";
    }
}
