using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Changes were stored in a timeline's change log; the timeline as it is after them.
/// </summary>
public record TimelineChangesAdded(Timeline Timeline, IReadOnlyList<Change> Changes);
