/*
 * Builds per-day work summaries for one user or a group over a date range, from activity timelines
 * and work settings. CreateGrouped turns raw timelines into work timelines, groups them, joins
 * each group's times and passes them to CreateMany. CreateMany splits active, tagged and
 * computer-usage intervals by shifted day, clips them to the hours-of-day window, and calls Create
 * for each date. Create decides whether the date is a workday, derives expected time and required
 * presence, and computes work, away and untagged time. The record's computed properties compare
 * those stored values.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;

public record DayWorkSummary(
    DateOnly Date,
    WorkDayWithName? WorkFreeDay,
    WorkDayWithName? AdditionalWorkDay,
    LeaveType? LeaveType,
    bool IsAfterFirstActivityTime,
    TimeSpanSeconds WorkTime,
    bool ShouldBeAtWork,
    TimeSpanSeconds ExpectedWorkTime,
    TimeSpanSeconds UntaggedTime,
    TimeSpanSeconds ComputerUsageDayDuration,
    TimeSpanSeconds AwayTime,
    TimeOnlyInterval? RequiredPresence,
    TimeOnlyInterval[]? ActiveTimes,
    TimeOnlyInterval[]? TaggedTimes,
    TimeOnlyInterval? DayInterval)
{
    /// <summary>
    /// Computed once at construction from ActiveTimes; because of GetDuration, a zero-length
    /// interval adds a full 24 hours.
    /// </summary>
    public TimeSpanSeconds ActiveTime { get; } = GetActiveTime(ActiveTimes);

    public bool IsWeekend => Date.IsWeekend();
    /// <summary>
    /// An additional work day overrides a work-free day set for the same date.
    /// </summary>
    public bool IsWorkFreeDay => AdditionalWorkDay == null && WorkFreeDay != null;
    /// <summary>
    /// Negative when work time falls short of the expected time.
    /// </summary>
    public TimeSpanSeconds Overtime => WorkTime - ExpectedWorkTime;
    public TimeSpanSeconds DayDuration => GetDuration(DayInterval);
    /// <summary>
    /// Create sets RequiredPresence to null on non-workdays and half-day leave, so on those days
    /// neither this nor LeftEarly can be true.
    /// </summary>
    public bool ArrivedLate => ShouldBeAtWork && RequiredPresence != null && DayInterval != null && RequiredPresence.Start < DayInterval.Start;
    public bool LeftEarly => ShouldBeAtWork && RequiredPresence != null && DayInterval != null && RequiredPresence.End > DayInterval.End;
    /// <summary>
    /// Compares ActiveTime rather than WorkTime, so under the ComputerUsage source the idle gaps in
    /// the day span do not count. For example, 8h expected against 7h active is a violation.
    /// </summary>
    public bool WorkTimeViolation => ShouldBeAtWork && ExpectedWorkTime > ActiveTime;
    public bool OvertimeViolation => WorkTimeViolation && DayInterval != null;

    public static DayWorkSummary Create(
        DateOnly date,
        WorkDayWithName? workFreeDay,
        WorkDayWithName? additionalWorkDay,
        LeaveDay? leaveDay,
        bool isAfterFirstActivityTime,
        bool isBeforeLastActivityTime,
        bool isUserArchived,
        TimeSpanSeconds expectedWorkDayWorkTime,
        TimeOnlyInterval? workDayRequiredPresence,
        ActiveTimeSource activeTimeSource,
        DayStartShift dayStartShift,
        TimeOnlyInterval[]? activeTimes,
        TimeOnlyInterval[]? taggedTimes,
        TimeOnlyInterval[]? computerUsageActiveTimes)
    {
        // Half-day leave still allows a workday; any other leave fraction rules it out.
        var isHalfDayLeave = leaveDay?.DayFractionType == DayFractionType.HalfDay;

        // A workday needs no leave or only half-day leave, then either an additional work day or a
        // date that is neither work-free nor a weekend, then a date on or after the first
        // activity. For archived users, the date must also be on or before the last activity.
        var workday = (leaveDay == null || isHalfDayLeave)
                      && (additionalWorkDay != null || (workFreeDay == null && !date.IsWeekend()))
                      && isAfterFirstActivityTime
                      && (isBeforeLastActivityTime || !isUserArchived);

        // MustNotBeNull is reached only when isHalfDayLeave holds, which already implies leaveDay
        // is non-null. The scaled time is floored to whole seconds: 28800 s with a fraction value
        // of 0.5 gives 14400 s.
        var expectedWorkTime = workday
            ? !isHalfDayLeave ? expectedWorkDayWorkTime : TimeSpanSeconds.FromSeconds((int)Math.Floor((long)expectedWorkDayWorkTime * leaveDay.MustNotBeNull(nameof(leaveDay)).DayFractionType.ToDayFractionValue()))
            : TimeSpanSeconds.Zero;
        // No presence window applies on half-day leave or non-workdays.
        var requiredPresence = workday ? (isHalfDayLeave ? null : workDayRequiredPresence) : null;

        var activeTime = GetActiveTime(activeTimes);
        // Spans from the first active interval's start to the last one's end, so the intervals are
        // expected to be in time order.
        var dayInterval = GetDayInterval(activeTimes, dayStartShift);
        var workTime = GetWorkTime(activeTimeSource, dayInterval, activeTime);
        // The span minus active time: a 9:00–17:00 span with 7h active gives 1h away.
        var awayTime = GetAwayTime(dayInterval, activeTime);
        var computerUsageActiveDayInterval = GetDurationInterval(computerUsageActiveTimes);
        var computerUsageDayDuration = GetDuration(computerUsageActiveDayInterval);
        // The computer-usage span minus the tagged time clipped to that span. A usage span of
        // 8:00–16:00 (8h) with a tag of 7:00–10:00 clipped to 8:00–10:00 (2h) gives 6h untagged.
        var untaggedActiveTime = computerUsageActiveDayInterval == null
            ? TimeSpanSeconds.Zero
            : computerUsageDayDuration - taggedTimes
                .Select(tt => tt.Intersect(computerUsageActiveDayInterval, dayStartShift))
                .Where(i => i != null)
                .Cast<TimeOnlyInterval>()
                .Sum(i => GetDuration(i.Start, i.End));

        return new(
            date,
            workFreeDay,
            additionalWorkDay,
            leaveDay?.LeaveType,
            isAfterFirstActivityTime,
            workTime,
            workday,
            expectedWorkTime,
            untaggedActiveTime,
            computerUsageDayDuration,
            awayTime,
            requiredPresence,
            activeTimes,
            taggedTimes,
            dayInterval);
    }

    /// <summary>
    /// The three per-day dictionaries are built eagerly, but the summaries are produced lazily, one
    /// for each date yielded by from.Through(to).
    /// </summary>
    public static IEnumerable<DayWorkSummary> CreateMany(
        WorkTimelineTimes timelineTimes,
        DateOnly from,
        DateOnly to,
        bool isUserArchived,
        WorkSettings workSettings,
        TimeOnlyHoursInterval hoursOfDay)
    {
        // Intervals are keyed by the day they fall on under the configured day-start shift, so the
        // date lookups below use that same day boundary.
        var activeTimesByDay = timelineTimes.ActiveTimes.GetTimeIntervalsByShiftedDay(workSettings.DayStartShift).ToDictionary(kv => kv.Key, kv => kv.Value);
        var taggedTimesByDay = timelineTimes.TaggedTimes.GetTimeIntervalsByShiftedDay(workSettings.DayStartShift).ToDictionary(kv => kv.Key, kv => kv.Value);
        var computerUsageActiveTimesByDay = timelineTimes.ComputerUsageActiveTimes.GetTimeIntervalsByShiftedDay(workSettings.DayStartShift).ToDictionary(kv => kv.Key, kv => kv.Value);

        // Dates without intervals get empty arrays from TrimByHoursOfDay, so Create never receives
        // null interval arrays from here.
        return from
            .Through(to)
            .Select(date => new
            {
                Date = date,
                WorkFreeDate = workSettings.WorkFreeDays.GetValueOrDefault(date),
                AdditionalWorkDay = workSettings.AdditionalWorkDays.GetValueOrDefault(date),
                LeaveType = workSettings.Leaves.GetValueOrDefault(date),
                ActiveTimes = TrimByHoursOfDay(activeTimesByDay.GetValueOrDefault(date), hoursOfDay, workSettings.DayStartShift),
                TaggedTimes = TrimByHoursOfDay(taggedTimesByDay.GetValueOrDefault(date), hoursOfDay, workSettings.DayStartShift),
                ComputerUsageActiveTimes = TrimByHoursOfDay(computerUsageActiveTimesByDay.GetValueOrDefault(date), hoursOfDay, workSettings.DayStartShift),
                IsAfterFirstActivityTime = date >= timelineTimes.FirstActivityStartDate,
                IsBeforeLastActivityTime = date <= timelineTimes.LastActivityEndDate
            })
            .Select(x => Create(
                x.Date,
                x.WorkFreeDate,
                x.AdditionalWorkDay,
                x.LeaveType,
                x.IsAfterFirstActivityTime,
                x.IsBeforeLastActivityTime,
                isUserArchived,
                workSettings.ExpectedWorkDayWorkTime,
                workSettings.WorkDayRequiredPresence,
                workSettings.ActiveTimeSource,
                workSettings.DayStartShift,
                x.ActiveTimes,
                x.TaggedTimes,
                x.ComputerUsageActiveTimes));
    }

    /// <summary>
    /// Each group's timelines are joined into one set of times. Settings and the archived flag come
    /// from the user id the grouping derives from the key, and the dictionary indexers throw
    /// KeyNotFoundException if that user has no settings.
    /// </summary>
    public static Dictionary<TGroup, DayWorkSummary[]> CreateGrouped<TGroup>(DayWorkSummaryCreateGroupedParameters<TGroup> parameters)
    {
        var workSettingsByUserId = WorkSettings.CreateByUserId(parameters.WorkSettingsByUserIdParameters);

        return parameters
            .ActivityTimeTimelines
            .Select(t => WorkTimeline.Create(t, workSettingsByUserId[t.OwnerId].DayStartShift, parameters.ActiveTimeSettings))
            .GroupBy(parameters.Grouping.GetGroup)
            .ToDictionary(
                g => g.Key,
                g => CreateMany(g.Select(t => t.Times).ToArray().JoinTimes(), parameters.From, parameters.To, parameters.ArchivedUserIds.Contains(parameters.Grouping.GetUserId(g.Key)), workSettingsByUserId[parameters.Grouping.GetUserId(g.Key)], parameters.HoursOfDay).ToArray());
    }

    public static TimeOnlyInterval? GetDayInterval(TimeOnlyInterval[]? activeTimes, DayStartShift dayStartShift) => GetDurationInterval(activeTimes);

    /// <summary>
    /// For ComputerUsage, the whole span from first to last activity counts as work; otherwise only
    /// the summed active intervals count.
    /// </summary>
    public static TimeSpanSeconds GetWorkTime(ActiveTimeSource activeTimeSource, TimeOnlyInterval? dayInterval, TimeSpanSeconds activeTime)
        => activeTimeSource == ActiveTimeSource.ComputerUsage ? GetDuration(dayInterval) : activeTime;

    public static TimeSpanSeconds GetActiveTime(TimeOnlyInterval[]? activeTimes) => activeTimes.Sum(i => GetDuration(i.Start, i.End));
    public static TimeSpanSeconds GetAwayTime(TimeOnlyInterval? dayInterval, TimeSpanSeconds activeTime) => GetDuration(dayInterval) - activeTime;

    private static TimeSpanSeconds GetDuration(TimeOnlyInterval? interval) => interval != null ? GetDuration(interval.Start, interval.End) : TimeSpanSeconds.Zero;

    /// <summary>
    /// Equal start and end denote a full day of 86400 s rather than zero.
    /// </summary>
    private static TimeSpanSeconds GetDuration(TimeOnlySeconds start, TimeOnlySeconds end) => end != start ? end - start : new(24 * 60 * 60);

    /// <summary>
    /// A null interval array becomes empty, and a null window returns the intervals unchanged.
    /// </summary>
    private static TimeOnlyInterval[] TrimByHoursOfDay(TimeOnlyInterval[]? intervals, TimeOnlyHoursInterval? hoursOfDay, DayStartShift dayStartShift)
    {
        if (intervals == null)
            return Array.Empty<TimeOnlyInterval>();
        if (hoursOfDay == null)
            return intervals;
        return TrimTimeByHoursOfDay(intervals, hoursOfDay, dayStartShift).ToArray();
    }

    /// <summary>
    /// Intervals wholly outside the window drop out; the others are clipped to it.
    /// </summary>
    private static IEnumerable<TimeOnlyInterval> TrimTimeByHoursOfDay(TimeOnlyInterval[] activeTimes, TimeOnlyHoursInterval hoursOfDay, DayStartShift dayStartShift)
    {
        return activeTimes
            .Select(activeTime => activeTime.Intersect(hoursOfDay, dayStartShift))
            .Where(trimmedTime => trimmedTime != null)
            .Cast<TimeOnlyInterval>();
    }

    /// <summary>
    /// Yields null for a null or empty array, since both bounds must be present.
    /// </summary>
    private static TimeOnlyInterval? GetDurationInterval(TimeOnlyInterval[]? times) => GetDurationInterval(times?.FirstOrDefault()?.Start, times?.LastOrDefault()?.End);
    private static TimeOnlyInterval? GetDurationInterval(TimeOnlySeconds? start, TimeOnlySeconds? end) => start != null && end != null ? new(start.Value, end.Value) : null;
}
