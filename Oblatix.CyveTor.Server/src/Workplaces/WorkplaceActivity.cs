/*
 * Reads activities for the given timelines over a date range and turns each one that carries a
 * workplace into per-day records. The range is first widened to real start and end times using the
 * day-start shift, so a day need not begin at midnight. Each activity's span is then split along
 * those shifted days, and pieces whose day falls outside from..to are dropped. Records are yielded
 * lazily as the reader produces activities.
 */
namespace Oblatix.CyveTor.Server.Workplaces;

using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

public record WorkplaceActivity(
    string Workplace,
    DateOnly Date,
    TimeOnlyInterval Interval
);

public static class WorkplaceActivityReaderExtensions
{
    public static async IAsyncEnumerable<WorkplaceActivity> GetWorkplaceActivitiesAsync(
        this IActivityReader activityReader,
        string[] timelineKeys,
        DateOnly from,
        DateOnly to,
        DayStartShift dayStartShift,
        [EnumeratorCancellation] CancellationToken cancellationToken = default
    )
    {
        DateTimeSeconds realDayStartTime = from.RealDayStartTime(dayStartShift);
        DateTimeSeconds realDayEndTime = to.RealDayEndTime(dayStartShift);

        var query = new GetActivitiesQuery.General(
            timelineKeys,
            (DateTime)realDayStartTime,
            (DateTime)realDayEndTime
        );

        var options = new GetActivitiesOptions.NoFill();

        var result = activityReader.GetAsync(
            query,
            options,
            cancellationToken: cancellationToken
        ).ConfigureAwait(false);

        await foreach (var activity in result)
        {
            string? workplace = activity.GetWorkplace();
            // Activities with no workplace value are skipped instead of being reported under an
            // empty name.
            if (workplace is null)
            {
                continue;
            }

            Interval<DateTimeSeconds> timeInterval = Interval.Create(
                (DateTimeSeconds)activity.StartTime.DateTime,
                (DateTimeSeconds)activity.EndTime.DateTime
            );

            // One activity yields several records when it crosses a shifted day boundary. The
            // filter removes pieces of activities that extend past the queried window into days
            // outside the requested range.
            foreach (var (date, timeOnlyInterval) in timeInterval.GetTimeIntervalsByShiftedDay(dayStartShift).
                Where(ti => ti.Key >= from && ti.Key <= to))
            {
                yield return new WorkplaceActivity(workplace, date, timeOnlyInterval);
            }
        }
    }
}
