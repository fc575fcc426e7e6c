/*
 * Caches the result of an async loader per string key, failures included, so repeated requests for
 * the same key reuse one outcome. A per-key async lock serializes callers of the same key, so only
 * the first one runs the loader and later ones read the stored entry. Every call makes sure the
 * background collector is running; it clears expired entries and stops once the cache is empty.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Time.Json;
using System;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class ActivityReaderCache<T>
{
    private readonly LruCache<string, object> _cache;
    private readonly ActivityReaderCacheGarbageCollector _garbageCollector;
    private readonly AsyncLockWithKey _cacheKeyLock = new AsyncLockWithKey(true);

    public ActivityReaderCache()
    {
        var garbageCollectionDelay = TimeSpan.FromSeconds(10);
        _cache = new LruCache<string, object>(capacity: 1000, expiration: garbageCollectionDelay);
        _garbageCollector = new ActivityReaderCacheGarbageCollector(() =>
        {
            _cache.CollectGarbage();
            // Returning true when the cache is empty tells the collector to stop.
            return _cache.Count == 0;
        }, garbageCollectionDelay);
    }

    public async Task<T> GetAsync(string cacheKey, Func<Task<T>> getAsync, CancellationToken cancellationToken = default)
    {
        using var _ = await _cacheKeyLock.LockAsync(cacheKey, cancellationToken).ConfigureAwait(false);

        if (!_cache.TryGetValue(cacheKey, out var value))
        {
            try
            {
                var valueT = await getAsync().ConfigureAwait(false);
                // A null result is turned into an exception, which the catch below stores like any
                // other failure.
                value = valueT ?? throw new InvalidOperationException("Cannot store null value");
            }
            catch (Exception ex)
            {
                // Failures are cached as ExceptionDispatchInfo, so later callers rethrow the
                // original exception with its stack trace until the entry is evicted.
                value = ExceptionDispatchInfo.Capture(ex);
            }
            _cache.Add(cacheKey, value);
        }

        _garbageCollector.EnsureStarted();

        if (value is ExceptionDispatchInfo info)
        {
            info.Throw();
        }
        return (T)value;
    }
}
