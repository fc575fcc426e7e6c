/*
 * Carries a day range and an optional timeline predicate for reading activity timelines.
 */
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public record ActivityTimeTimelineQuery(
    DateOnly From,
    DateOnly To,
    Func<Timeline, bool>? Filter);
