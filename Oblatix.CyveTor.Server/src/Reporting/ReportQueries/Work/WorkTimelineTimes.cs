/*
 * Holds a user's work timeline: first and last activity dates plus active, tagged, inactive tagged
 * and computer-usage active intervals.
 */
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public record WorkTimelineTimes(
    DateOnly FirstActivityStartDate,
    DateOnly LastActivityEndDate,
    Interval<DateTimeSeconds>[] ActiveTimes,
    Interval<DateTimeSeconds>[] TaggedTimes,
    Interval<DateTimeSeconds>[] InactiveTaggedTimes,
    Interval<DateTimeSeconds>[] ComputerUsageActiveTimes);
