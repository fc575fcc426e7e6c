/*
 * Wraps ExternalSourceActivityReader in the generic caching reader, handing it GetActivitiesAsync
 * as the loader. Each call forwards timeline, range, cache id and token.
 */
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class ExternalSourceActivityReaderWithCaching
{
    private readonly ActivityReaderWithCaching<ExternalSourceActivity[]> _reader;

    public ExternalSourceActivityReaderWithCaching(ExternalSourceActivityReader externalSourceActivityReader)
    {
        // The method group binds to the given reader instance, which the cache keeps alive for
        // this wrapper's lifetime.
        _reader = new ActivityReaderWithCaching<ExternalSourceActivity[]>(externalSourceActivityReader.GetActivitiesAsync);
    }

    public async Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string cacheId, CancellationToken cancellationToken = default)
    {
        var activities = await _reader.GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken);
        return activities;
    }
}
