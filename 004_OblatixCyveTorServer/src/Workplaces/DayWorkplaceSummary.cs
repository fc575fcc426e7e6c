using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Workplaces;

/// <summary>
/// A summary of workplace distributions for a specific day, indicating where time was allocated between office and remote locations.
/// </summary>
/// <param name="Office">Time and productivity breakdown for the office workplace. Null if the employee didn't work from office that day.</param>
/// <param name="Remote">Time and productivity breakdown for the remote workplace. Null if the employee didn't work from home that day.</param>
public record DayWorkplaceSummary(DateOnly Date, DayWorkplaceLocationSummary? Office, DayWorkplaceLocationSummary? Remote)
{
    /// <summary>
    /// Creates a summary of a given day's workplace allocation based on workplace intervals, productivity intervals and the specified start shift.
    /// </summary>
    /// <param name="workplaceIntervals">Time intervals corresponding to the Office and Remote workplace.</param>
    /// <param name="productivityIntervals">Time intervals corresponding to Productive and Unproductive activities.</param>
    /// <param name="dayStartShift">The time frame for the day to examine.</param>
    public static DayWorkplaceSummary Create(DayWorkplaceIntervals workplaceIntervals,
        DayProductivityIntervals productivityIntervals, DayStartShift dayStartShift)
    {
        // Productivity data is optional; when present it must belong to the same date as the
        // workplace data.
        if (productivityIntervals != null)
        {
            workplaceIntervals.Date.MustBe(productivityIntervals.Date, "workplaceIntervals.Date");
        }

        DayWorkplaceLocationSummary? remote = null, office = null;

        // A location with no intervals yields a null summary, so Min/Max in CalculateValues never
        // run on an empty list.
        if (workplaceIntervals.RemoteIntervals.Count > 0)
        {
            var remoteValues = CalculateValues(workplaceIntervals.RemoteIntervals, productivityIntervals, dayStartShift);

            remote = new DayWorkplaceLocationSummary("Remote", remoteValues.Interval, remoteValues.ActiveTime, remoteValues.ProductiveTime ?? TimeSpanSeconds.Zero, remoteValues.UnproductiveTime ?? TimeSpanSeconds.Zero);
        }

        if (workplaceIntervals.OfficeIntervals.Count > 0)
        {
            var officeValues = CalculateValues(workplaceIntervals.OfficeIntervals, productivityIntervals, dayStartShift);

            office = new DayWorkplaceLocationSummary("Office", officeValues.Interval, officeValues.ActiveTime, officeValues.ProductiveTime ?? TimeSpanSeconds.Zero, officeValues.UnproductiveTime ?? TimeSpanSeconds.Zero);
        }

        // Both summaries may be null when neither location has intervals.
        return new DayWorkplaceSummary(workplaceIntervals.Date, office, remote);
    }
    private record DayWorkplaceSummaryValues(TimeOnlyInterval Interval, TimeSpanSeconds ActiveTime, TimeSpanSeconds? ProductiveTime, TimeSpanSeconds? UnproductiveTime);
    private static DayWorkplaceSummaryValues CalculateValues(IReadOnlyList<TimeOnlyInterval> location, DayProductivityIntervals? productivityIntervals, DayStartShift dayStartShift)
    {
        // Sum over nullable values treats the list as possibly empty; callers only pass non-empty
        // lists, so activeTime is never null here in practice. Example: intervals 09:00–10:00 and
        // 13:00–14:30 give 2h30m.
        var activeTime = location.Select(n => n.End - n.Start).Sum(p => (TimeSpanSeconds?)p);
        // The span runs from the earliest start to the latest end, so gaps count here but not in
        // activeTime. With the example above the span is 09:00–14:30.
        var dayInterval = new TimeOnlyInterval(location.Min(r => r.Start), location.Max(s => s.End));

        // These stay null when no productivity data is given; Create turns null into zero.
        TimeSpanSeconds? productiveTime = null, unproductiveTime = null;
        if (productivityIntervals != null)
        {
            // The helper's name says it expects ordered intervals, so both lists must be sorted
            // for correct intersections. Only the overlap of each location interval with
            // productive time is summed.
            productiveTime = TimeOnlyIntervalExtensions.IntervalIntersectionsFromOrderedIntervals(location, productivityIntervals.ProductiveIntervals, dayStartShift)
                .SelectMany(t => t.Item2)
                .Select(u => u.End - u.Start)
                .Sum(p => (TimeSpanSeconds?)p);

            unproductiveTime = TimeOnlyIntervalExtensions.IntervalIntersectionsFromOrderedIntervals(location, productivityIntervals.UnproductiveIntervals, dayStartShift)
                .SelectMany(x => x.Item2)
                .Select(y => y.End - y.Start)
                .Sum(p => (TimeSpanSeconds?)p);
        }

        return new DayWorkplaceSummaryValues(dayInterval, activeTime, productiveTime, unproductiveTime);
    }
}
public record DayWorkplaceLocationSummary(string Workplace, TimeOnlyInterval Interval, TimeSpanSeconds ActiveTime, TimeSpanSeconds ProductiveTime, TimeSpanSeconds UnproductiveTime)
{
}
