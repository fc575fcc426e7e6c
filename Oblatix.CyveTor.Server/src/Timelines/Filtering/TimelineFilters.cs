/*
 * Shared always-true and always-false timeline predicates; callers recognise them by reference to
 * short-circuit filter combination.
 */
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines.Filtering;

public static class TimelineFilters
{
    public static readonly Func<Timeline, bool> AllTimelines = static _ => true;
    public static readonly Func<Timeline, bool> NoTimelines = static _ => false;
}
