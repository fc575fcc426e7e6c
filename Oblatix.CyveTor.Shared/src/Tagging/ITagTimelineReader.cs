using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Finds the current user's tag timeline, if there is one.
/// </summary>
public interface ITagTimelineReader
{
    Task<Timeline?> GetTagTimelineAsync(CancellationToken cancellationToken);
}
