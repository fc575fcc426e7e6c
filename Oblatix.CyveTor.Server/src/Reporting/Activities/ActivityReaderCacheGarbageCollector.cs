/*
 * Runs a self-rescheduling background loop. After each delay it calls the supplied callback under
 * a lock, then schedules another round unless the callback returns true. EnsureStarted starts a
 * new loop only when no round is pending.
 */
using System;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class ActivityReaderCacheGarbageCollector
{
    private readonly Func<bool> _collectGarbage;
    private readonly TimeSpan _delay;
    private Task _garbageCollectorTask;
    private readonly object _syncRoot = new object();

    public ActivityReaderCacheGarbageCollector(Func<bool> collectGarbage, TimeSpan delay)
    {
        _collectGarbage = collectGarbage;
        _delay = delay;
    }

    public void EnsureStarted()
    {
        lock (_syncRoot)
        {
            if (_garbageCollectorTask == null)
            {
                _garbageCollectorTask = StartWithDelay();
            }
        }
    }

    private async Task StartWithDelay()
    {
        await Task.Delay(_delay).ConfigureAwait(false);
        lock (_syncRoot)
        {

            var stopGc = _collectGarbage();
            // Setting the task to null lets the next EnsureStarted call start a fresh loop.
            _garbageCollectorTask = stopGc ? null : StartWithDelay();
        }
    }
}
