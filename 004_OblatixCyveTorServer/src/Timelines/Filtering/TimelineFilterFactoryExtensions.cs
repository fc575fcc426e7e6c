/*
 * Combines the authorization predicate and the team/user/environment predicate, either of which
 * can be switched off by passing null, in which case the shared AllTimelines delegate stands in.
 * The two results are then simplified by reference comparison with the sentinels, so callers get
 * NoTimelines or a single predicate back where possible. A wrapper evaluating both is built only
 * when each side really filters.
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
        using var _ = Profiler.Task($"TimelineFilterFuncFactoryExtensions.{nameof(CreateAsync)}");

        var operationFilter = operation is null
            ? TimelineFilters.AllTimelines
            : await timelineFilterFactory.CreateForOperationAsync(operation.Value, cancellationToken).ConfigureAwait(false);
        
        var filtersFilter = timelineFilters is null
            ? TimelineFilters.AllTimelines
            : await timelineFilterFactory.CreateForTimelineFiltersAsync(timelineFilters, checkPrimaryTeamOnly, cancellationToken)
                .ConfigureAwait(false);

        // If either side matches nothing, the conjunction matches nothing, so no wrapper is
        // needed.
        if (operationFilter == TimelineFilters.NoTimelines || filtersFilter == TimelineFilters.NoTimelines)
        {
            return TimelineFilters.NoTimelines;
        }

        // When both sides are AllTimelines this returns AllTimelines itself, keeping the sentinel
        // recognizable to callers.
        if (operationFilter == TimelineFilters.AllTimelines)
        {
            return filtersFilter;
        }

        if (filtersFilter == TimelineFilters.AllTimelines)
        {
            return operationFilter;
        }

        return a => operationFilter(a) && filtersFilter(a);
    }
}
