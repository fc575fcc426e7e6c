/*
 * Builds per-day work summaries for reporting, either by copying one DayWorkSummary or by merging
 * several for the same date. Merging checks that date, expected work time and leave type agree,
 * and pools every member's active intervals, minus any tagged inactive intervals. It then joins
 * the pooled intervals and recomputes active, work and away time and the day interval from the
 * joined result through DayWorkSummary helpers.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;

public record GroupDayWorkSummary(
    DateOnly Date,
    LeaveType LeaveType,
    TimeSpanSeconds WorkTime,
    TimeSpanSeconds ExpectedWorkTime,
    TimeSpanSeconds AwayTime,
    TimeOnlyInterval[] ActiveTimes,
    TimeOnlyInterval DayInterval)
{
    /// <summary>
    /// Computed once at construction, so a `with` copy that replaces ActiveTimes keeps the old
    /// total.
    /// </summary>
    public TimeSpanSeconds ActiveTime { get; } = GetActiveTime(ActiveTimes);
    public bool IsWeekend => Date.IsWeekend();
    public TimeSpanSeconds Overtime => WorkTime - ExpectedWorkTime;

    /// <summary>
    /// Copies the fields one to one with no checks; ActiveTime is still summed from the copied
    /// intervals.
    /// </summary>
    public static GroupDayWorkSummary Create(DayWorkSummary summary) =>
        new(summary.Date, summary.LeaveType, summary.WorkTime, summary.ExpectedWorkTime,
            summary.AwayTime, summary.ActiveTimes, summary.DayInterval);

    public static GroupDayWorkSummary CreateMerged(
        IEnumerable<DayWorkSummary> summaries,
        TimeOnlyInterval[] inactiveTaggedTimes,
        DayStartShift dayStartShift,
        ActiveTimeSource activeTimeSource)
    {
        // With either computer-usage active time source, tagged inactive intervals are
        // rejected instead of being silently subtracted.
        if (activeTimeSource is ActiveTimeSource.ComputerUsage or ActiveTimeSource.ActiveComputerUsage &&
            inactiveTaggedTimes.Any())
        {
            throw new ArgumentException("Inactive tagged times should not be used with computer usage active time source");
        }

        DateOnly? date = null;
        TimeSpanSeconds? expectedWorkTime = null;

        var activeTimes = Array.Empty<TimeOnlyInterval>().AsEnumerable();
        var taggedTimes = Array.Empty<TimeOnlyInterval>().AsEnumerable();
        TimeOnlySeconds? earliestDayStart = null;
        TimeOnlySeconds? latestDayEnd = null;
        LeaveType? leaveType = null;

        foreach (var z in summaries)
        {
            // The first summary fixes the date and every later one must match it.
            if (date is null)
                date = z.Date;
            else if (date != z.Date)
                throw new ArgumentException("All summaries must have same date when merging");

            // Zero counts as not yet known: for expected times 0, 8h, 0, 7h the value becomes 8h,
            // the later 0 is ignored, and 7h throws.
            if (expectedWorkTime is null)
                expectedWorkTime = z.ExpectedWorkTime;
            else if (expectedWorkTime == TimeSpanSeconds.Zero && z.ExpectedWorkTime > TimeSpanSeconds.Zero)
                expectedWorkTime = z.ExpectedWorkTime;
            else if (z.ExpectedWorkTime > TimeSpanSeconds.Zero
                     && expectedWorkTime != z.ExpectedWorkTime)
                throw new ArgumentException("All summaries must have same expected work time when merging");

            if (leaveType is null)
                leaveType = z.LeaveType;
            else if (leaveType != z.LeaveType)
                throw new ArgumentException("All summaries must have same leave type when merging");

            // inactive tagged times are intervals subtraction (comparisons must be done within same day)
            var newActiveTimes =
                inactiveTaggedTimes.Any()
                    ? z.ActiveTimes.SubtractIntervals(inactiveTaggedTimes, dayStartShift)
                    : z.ActiveTimes;

            // Intervals from different members may overlap here; they are only combined by the
            // join after the loop.
            activeTimes = activeTimes.Concat(newActiveTimes);
            taggedTimes = taggedTimes.Concat(z.TaggedTimes);

            if (z.DayInterval is not null)
            {
                if (earliestDayStart == null || z.DayInterval.Start < earliestDayStart.Value)
                    earliestDayStart = z.DayInterval.Start;

                if (latestDayEnd == null || z.DayInterval.End > latestDayEnd.Value)
                    latestDayEnd = z.DayInterval.End;
            }
        }

        // Date and expected work time are both set by the first summary, so a null here means the
        // sequence was empty.
        if (date == null || expectedWorkTime == null)
            throw new ArgumentException("No summaries to merge");

        // The joined intervals drive every total below, so the merged day's figures come from the
        // pooled activity.
        var adjustedActiveTimes = activeTimes.JoinUnorderedIntervals(dayStartShift).ToArray();

        var activeTime = GetActiveTime(adjustedActiveTimes);

        // The day interval comes from the joined intervals, not from the members' own DayInterval
        // values.
        var dayInterval = DayWorkSummary.GetDayInterval(adjustedActiveTimes, dayStartShift);

        var workTime = DayWorkSummary.GetWorkTime(activeTimeSource, dayInterval, activeTime);
        var awayTime = DayWorkSummary.GetAwayTime(dayInterval, activeTime);

        return new GroupDayWorkSummary(date.Value, leaveType!, workTime, expectedWorkTime.Value, awayTime,
            adjustedActiveTimes, dayInterval);
    }

    private static TimeSpanSeconds GetActiveTime(TimeOnlyInterval[] activeTimes)
    {
        // An interval whose end equals its start counts as a whole day: 09:00 to 09:00 gives 86400
        // seconds, while 09:00 to 10:30 gives 5400.
        return (TimeSpanSeconds)activeTimes.Sum(i => i.End == i.Start ? 86400L : (long)(i.End - i.Start));
    }
}

public record DayWorkSummaryGroup(string GroupId, string Name);
