/*
 * Builds one timeline predicate from an operation-based filter and a filter-set filter, each taken
 * from the factory, or AllTimelines when its input is null. Results are compared by reference with
 * the shared AllTimelines and NoTimelines delegates: if either is NoTimelines the result is
 * NoTimelines, an AllTimelines side is dropped, and only two real predicates are joined in a new
 * lambda.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines.Filtering;

public static class TimelineFilterFactoryExtensions
{
    public static async Task<Func<Timeline, bool>> CreateAsync(
        this TimelineFilterFactory timelineFilterFactory,
        Operation? operation = Operation.ViewTimelines,
        IReadOnlySet<TimelineFilter>? timelineFilters = null,
        bool checkPrimaryTeamOnly = false,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("TimelineFilterFuncFactoryExtensions.CreateAsync");
        // An explicit null operation turns the operation check off; leaving the argument out
        // checks ViewTimelines.
        var operationFilter =
            operation == null
                ? TimelineFilters.AllTimelines
                : await timelineFilterFactory.CreateForOperationAsync(operation.Value, cancellationToken)
                    .ConfigureAwait(false);
        var filtersFilter =
            timelineFilters == null
                ? TimelineFilters.AllTimelines
                : await timelineFilterFactory.CreateForTimelineFiltersAsync(timelineFilters, checkPrimaryTeamOnly, cancellationToken).ConfigureAwait(false);

        // This is reference equality, so only the shared NoTimelines instance is recognised, not
        // some other predicate that happens to reject everything.
        if (operationFilter == TimelineFilters.NoTimelines || filtersFilter == TimelineFilters.NoTimelines)
        {
            return TimelineFilters.NoTimelines;
        }

        if (operationFilter == TimelineFilters.AllTimelines)
        {
            return filtersFilter;
        }
        if (filtersFilter == TimelineFilters.AllTimelines)
        {
            return operationFilter;
        }

        // The operation filter runs first, and the filter-set predicate is evaluated only for
        // timelines it accepts.
        return timeline => operationFilter(timeline) && filtersFilter(timeline);
    }
}
