using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.Timelines.Locking;

/// <summary>
/// Serializes updates of one timeline within this server: one holder per timeline key at a time.
/// Waiting longer than the given time raises TimeoutException.
/// </summary>
public class TimelineLockService
{
    private readonly ITimelineService _timelineService;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);

    public TimelineLockService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    public bool IsTimelineLocked(string timelineKey) =>
        _locks.TryGetValue(timelineKey, out var semaphore) && semaphore.CurrentCount == 0;

    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var semaphore = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException($"Timeline '{timelineKey}' is locked for update.");
        return new Releaser(semaphore);
    }

    /// <summary>
    /// Locks the timeline, then reads it, so the timeline returned is the current one for as long
    /// as the lock is held. Throws TimelineNotFoundException (after releasing) when it does not exist.
    /// </summary>
    public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan lockDuration,
        CancellationToken cancellationToken = default)
    {
        var timelineLock = await LockTimelineForUpdateAsync(timelineKey, lockDuration, cancellationToken).ConfigureAwait(false);
        try
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
                           ?? throw new TimelineNotFoundException(timelineKey);
            return new SingleTimelineLock(timeline, timelineLock);
        }
        catch
        {
            timelineLock.Dispose();
            throw;
        }
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                semaphore.Release();
        }
    }
}
