/*
 * Shared always-true and always-false predicates, compared by reference as sentinels.
 */
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines.Filtering;

public static class TimelineFilters
{
    public static readonly Func<Timeline, bool> AllTimelines = _ => true;
    
    public static readonly Func<Timeline, bool> NoTimelines = _ => false;
}
