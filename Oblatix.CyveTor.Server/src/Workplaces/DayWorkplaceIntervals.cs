/*
 * Splits one day's workplace activities into office and remote interval lists by their workplace
 * string, then joins each list with JoinUnorderedIntervals under the given day start shift. Office
 * intervals are then passed to SubtractIntervals to reduce the remote ones.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Workplaces;

public record DayWorkplaceIntervals(
    DateOnly Date,
    IReadOnlyList<TimeOnlyInterval> OfficeIntervals,
    IReadOnlyList<TimeOnlyInterval> RemoteIntervals
)
{
    public static DayWorkplaceIntervals Create(
        DateOnly date,
        IEnumerable<WorkplaceActivity> activities,
        DayStartShift dayStartShift
    )
    {
        var officeIntervals = new List<TimeOnlyInterval>();
        var remoteIntervals = new List<TimeOnlyInterval>();

        foreach (var activity in activities)
        {
            // Every activity is checked against the requested date before it is sorted.
            activity.Date.MustBe(date);
            // Workplace values other than "Office" and "Remote" are dropped silently.
            if (activity.Workplace == "Office")
            {
                officeIntervals.Add(activity.Interval);
            }
            else if (activity.Workplace == "Remote")
            {
                remoteIntervals.Add(activity.Interval);
            }
        }

        // Materialized once because the office result is used both as the subtraction argument and
        // in the returned record.
        var joinedOfficeIntervals = officeIntervals
            .JoinUnorderedIntervals(dayStartShift).ToArray();
        var joinedRemoteIntervals = remoteIntervals
            .JoinUnorderedIntervals(dayStartShift).SubtractIntervals(joinedOfficeIntervals, dayStartShift).ToArray();

        return new DayWorkplaceIntervals(date, joinedOfficeIntervals, joinedRemoteIntervals);
    }
}
