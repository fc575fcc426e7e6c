/*
 * Sorts one day's activities into productive and unproductive lists, checking each belongs to the
 * requested date, then joins each list's intervals with the day start shift and freezes them as
 * arrays in the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public record DayProductivityIntervals(DateOnly Date,
    IReadOnlyList<TimeOnlyInterval> ProductiveIntervals,
    IReadOnlyList<TimeOnlyInterval> UnproductiveIntervals)
{
    public static DayProductivityIntervals Create(DateOnly date, IEnumerable<ProductivityActivity> activities,
        DayStartShift dayStartShift)
    {
        List<TimeOnlyInterval> productive = new();
        List<TimeOnlyInterval> unproductive = new();
        foreach (var activity in activities)
        {
            activity.Date.MustBe(date, "activity.Date");
            // Any type other than Productive counts as unproductive, so new enum values fall into
            // the unproductive list.
            if (activity.ProductivityType == ProductivityType.Productive)
                productive.Add(activity.Interval);
            else
                unproductive.Add(activity.Interval);
        }

        // Intervals arrive in activity order, not time order, which is why the unordered join is
        // used.
        var productiveIntervals = productive.JoinUnorderedIntervals(dayStartShift).ToArray();
        var unproductiveIntervals = unproductive.JoinUnorderedIntervals(dayStartShift).ToArray();
        return new(date, productiveIntervals, unproductiveIntervals);
    }
}
