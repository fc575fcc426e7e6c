/*
 * Wraps a caller-supplied activity loader. A request with a cache id goes through an
 * ActivityReaderCache keyed by timeline key, time range and that id. A request without one calls
 * the loader directly. Both paths run the same local function, so profiling and the arguments the
 * loader receives are identical either way.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class ActivityReaderWithCaching<T>
{
    private readonly GetActivitiesAsyncDelegate _getActivitiesAsync;
    private readonly ActivityReaderCache<T> _cache = new();

    public ActivityReaderWithCaching(GetActivitiesAsyncDelegate getActivitiesAsync)
    {
        _getActivitiesAsync = getActivitiesAsync;
    }

    public async Task<T> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string? cacheId = null, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task($"{nameof(ActivityReaderWithCaching<T>)}.{nameof(GetActivitiesAsync)}");
        // A null cacheId bypasses the cache, so every such call reaches the loader.
        if (cacheId == null)
            return await DoGetActivitiesAsync().ConfigureAwait(false);

        var key = ActivityReaderCacheKey.Format(timeline.TimelineKey, fromTime, toTime, cacheId);
        return await _cache
            .GetAsync(key, DoGetActivitiesAsync, cancellationToken)
            .ConfigureAwait(false);

        // Captures the outer arguments, including the cancellation token, so the cache is handed a
        // parameterless factory.
        async Task<T> DoGetActivitiesAsync()
        {
            using var __ = Profiler.Task($"{nameof(ActivityReaderWithCaching<T>)}.{nameof(DoGetActivitiesAsync)}");
            return await _getActivitiesAsync(timeline, fromTime, toTime, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public delegate Task<T> GetActivitiesAsyncDelegate(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, CancellationToken cancellationToken);
}
