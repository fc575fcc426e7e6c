using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Workplaces;

/// <summary>
/// A model that describes an office and remote (travel) work for a day.
/// </summary>
/// <param name="Office">Model that describes an office work, or null if no office work was performed.</param>
/// <param name="Remote">Model that describes a remote work (travel, client visit, etc.), or null if no remote work was performed.</param>
public record DayWorkplaceSummary(DateOnly Date, DayWorkplaceLocationSummary? Office, DayWorkplaceLocationSummary? Remote)
{
    /// <summary>
    /// Productive and unproductive times are null when no productivity intervals were supplied.
    /// </summary>
    private record DayWorkplaceSummaryValues(TimeOnlyInterval Interval, TimeSpanSeconds ActiveTime, TimeSpanSeconds? ProductiveTime, TimeSpanSeconds? UnproductiveTime);

    /// <summary>
    /// Creates single day workplace summary based on a day workplace intervals and productivity intervals.
    /// </summary>
    public static DayWorkplaceSummary Create(DayWorkplaceIntervals workplaceIntervals, DayProductivityIntervals? productivityIntervals, DayStartShift dayStartShift)
    {
        // Productivity data from another date would be clipped against the wrong day, so the dates
        // must match whenever it is given.
        if (productivityIntervals is not null)
            workplaceIntervals.Date.MustBe(productivityIntervals.Date, "workplaceIntervals.Date");
        
        DayWorkplaceLocationSummary? remoteSummary = null;
        // A location with no intervals gets no summary at all (null) rather than a zero summary.
        if (workplaceIntervals.RemoteIntervals.Count > 0)
        {
            var values = CalculateValues(workplaceIntervals.RemoteIntervals, productivityIntervals, dayStartShift);
            remoteSummary = new("Remote", values.Interval, values.ActiveTime, values.ProductiveTime ?? TimeSpanSeconds.Zero, values.UnproductiveTime ?? TimeSpanSeconds.Zero);
        }
        DayWorkplaceLocationSummary? officeSummary = null;
        if (workplaceIntervals.OfficeIntervals.Count > 0)
        {
            var values = CalculateValues(workplaceIntervals.OfficeIntervals, productivityIntervals, dayStartShift);
            officeSummary = new("Office", values.Interval, values.ActiveTime, values.ProductiveTime ?? TimeSpanSeconds.Zero, values.UnproductiveTime ?? TimeSpanSeconds.Zero);
        }
        return new DayWorkplaceSummary(workplaceIntervals.Date, officeSummary, remoteSummary);
    }

    private static DayWorkplaceSummaryValues CalculateValues(IReadOnlyList<TimeOnlyInterval> locationWorkIntervals, DayProductivityIntervals? productivityIntervals, DayStartShift dayStartShift)
    {
        // Summing as nullable keeps the type of the sum nullable; for two intervals of 30 and 45
        // minutes the active time is 75 minutes.
        var activeTime = locationWorkIntervals
            .Select(i => i.End - i.Start)
            .Sum(i => (TimeSpanSeconds?)i);
        // Callers only reach this with a non-empty list, so Min and Max always find a value; the
        // span runs from the earliest start to the latest end, so gaps between intervals count
        // toward it but not toward the active time.
        var interval = new TimeOnlyInterval(locationWorkIntervals.Select(i => i.Start).Min(), locationWorkIntervals.Select(i => i.End).Max());

        // These stay null when there is no productivity data, and the caller turns null into zero.
        TimeSpanSeconds? productiveTime = null;
        TimeSpanSeconds? unproductiveTime = null;
        if (productivityIntervals is not null)
        {
            // Each work interval is paired with the productive intervals it overlaps, and only the
            // overlapping parts are summed, so productive time never exceeds the time spent at
            // this location.
            var productiveIntervalsIntersections = locationWorkIntervals
                .IntervalIntersectionsFromOrderedIntervals(productivityIntervals.ProductiveIntervals, dayStartShift)
                .SelectMany(c => c.Item2);

            productiveTime = productiveIntervalsIntersections
                .Sum(i => (TimeSpanSeconds?)(i.End - i.Start));

            var unproductiveIntervalsIntersections = locationWorkIntervals
                .IntervalIntersectionsFromOrderedIntervals(productivityIntervals.UnproductiveIntervals, dayStartShift)
                .SelectMany(c => c.Item2);

            unproductiveTime = unproductiveIntervalsIntersections
                .Sum(i => (TimeSpanSeconds?)(i.End - i.Start));
        }

        return new DayWorkplaceSummaryValues(interval, activeTime, productiveTime, unproductiveTime);
    }
}

/// <summary>
/// Model that describes the work performed at a specific location for a day.
/// </summary>
/// <param name="Interval">Represents work interval (with start and end times).</param>
public record DayWorkplaceLocationSummary(string Workplace, 
    TimeOnlyInterval Interval,
    TimeSpanSeconds ActiveTime,
    TimeSpanSeconds ProductiveTime,
    TimeSpanSeconds UnproductiveTime);
