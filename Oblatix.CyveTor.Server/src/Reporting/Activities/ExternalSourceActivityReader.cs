/*
 * Fetches activities for an external source timeline by finding the reader registered under the
 * source's name and delegating to it with the range converted to DateTime.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class ExternalSourceActivityReader
{
    private readonly TimelineSourceRegistry _timelineSourceRegistry;
    private readonly ILogger<ExternalSourceActivityReader> _logger;

    public ExternalSourceActivityReader(TimelineSourceRegistry timelineSourceRegistry, ILogger<ExternalSourceActivityReader> logger)
    {
        _timelineSourceRegistry = timelineSourceRegistry;
        _logger = logger;
    }

    public Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, CancellationToken cancellationToken = default)
    {
        // Precondition: only timelines with a source are accepted; a local timeline raises
        // ArgumentException.
        if (timeline.Source == null)
        {
            throw new ArgumentException("Timeline is not external source timeline");
        }

        var reader = _timelineSourceRegistry.GetExternalSourceActivityReader(timeline.Source.Name);
        // An unknown source name is logged, and the caller gets an empty array rather than an
        // exception.
        if (reader == null)
        {
            _logger.LogError("External timeline source " + timeline.Source.Name + " not found");
            return Task.FromResult(Array.Empty<ExternalSourceActivity>());
        }

        // The delegate's task is returned without awaiting, so its results and failures reach the
        // caller unchanged.
        return reader.GetActivitiesAsync(timeline, (DateTime)fromTime, (DateTime)toTime, cancellationToken);
    }
}
