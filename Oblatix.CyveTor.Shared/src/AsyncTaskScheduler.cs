using System.Diagnostics;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Runs a task in the background when scheduled, one run at a time. The task returns the delay
/// until its next run, or null for no next run. <see cref="Schedule"/> asks for a run after a
/// delay; a run already due sooner is kept. While the task runs, a new request is kept for after
/// it. A failed run is written to the trace and scheduled again after a minute.
/// </summary>
public sealed class AsyncTaskScheduler
{
    private static readonly TimeSpan RetryDelayAfterFailure = TimeSpan.FromMinutes(1);

    private readonly Func<CancellationToken, Task<TimeSpan?>> _task;
    private readonly object _sync = new();
    private readonly CancellationTokenSource _stopped = new();
    private readonly SemaphoreSlim _runLock = new(1, 1);
    private DateTime? _nextRunUtc;
    private CancellationTokenSource _wakeUp = new();
    private Task? _loop;
    private int _pauseCount;

    public AsyncTaskScheduler(Func<CancellationToken, Task<TimeSpan?>> task)
    {
        _task = task;
    }

    public bool IsStopped => _stopped.IsCancellationRequested;

    /// <summary>Asks for a run after <paramref name="delay"/> (zero or negative: now).</summary>
    public void Schedule(TimeSpan delay)
    {
        lock (_sync)
        {
            if (_stopped.IsCancellationRequested)
            {
                return;
            }

            var runUtc = delay <= TimeSpan.Zero ? DateTime.UtcNow : DateTime.UtcNow + delay;
            if (_nextRunUtc is null || runUtc < _nextRunUtc)
            {
                _nextRunUtc = runUtc;
                _wakeUp.Cancel();
            }

            // The loop runs without the caller's context (e.g. the user of the request that scheduled first).
            using (ExecutionContext.SuppressFlow())
            {
                _loop ??= Task.Run(RunLoopAsync);
            }
        }
    }

    /// <summary>
    /// Waits for a running task to finish and holds back further runs until the returned object
    /// is disposed; runs due meanwhile happen after that.
    /// </summary>
    public async Task<IDisposable> PauseAsync()
    {
        Interlocked.Increment(ref _pauseCount);
        await _runLock.WaitAsync().ConfigureAwait(false);
        _runLock.Release();
        return new Resume(this);
    }

    /// <summary>Cancels a running task, waits for it to end, and runs nothing more.</summary>
    public async Task StopAsync()
    {
        Task? loop;
        lock (_sync)
        {
            if (!_stopped.IsCancellationRequested)
            {
                _stopped.Cancel();
            }

            _wakeUp.Cancel();
            loop = _loop;
        }

        if (loop is not null)
        {
            try
            {
                await loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task RunLoopAsync()
    {
        while (!_stopped.IsCancellationRequested)
        {
            CancellationToken wakeUp;
            TimeSpan? wait;
            lock (_sync)
            {
                if (_wakeUp.IsCancellationRequested)
                {
                    _wakeUp.Dispose();
                    _wakeUp = new CancellationTokenSource();
                }

                wakeUp = _wakeUp.Token;
                wait = _nextRunUtc is null
                    ? null
                    : _nextRunUtc.Value - DateTime.UtcNow;
                if (wait is not null && Volatile.Read(ref _pauseCount) > 0)
                {
                    wait = TimeSpan.FromMilliseconds(100);
                }
                else if (wait is not null && wait <= TimeSpan.Zero)
                {
                    _nextRunUtc = null;
                }
            }

            if (wait is null || wait > TimeSpan.Zero)
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(wakeUp, _stopped.Token);
                try
                {
                    await Task.Delay(wait ?? Timeout.InfiniteTimeSpan, linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }

                continue;
            }

            await RunOnceAsync().ConfigureAwait(false);
        }
    }

    private async Task RunOnceAsync()
    {
        await _runLock.WaitAsync().ConfigureAwait(false);
        TimeSpan? next;
        try
        {
            next = await _task(_stopped.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stopped.IsCancellationRequested)
        {
            return;
        }
        catch (Exception e)
        {
            Trace.TraceError("A scheduled task failed: " + e);
            next = RetryDelayAfterFailure;
        }
        finally
        {
            _runLock.Release();
        }

        if (next is not null)
        {
            Schedule(next.Value);
        }
    }

    private sealed class Resume(AsyncTaskScheduler scheduler) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Interlocked.Decrement(ref scheduler._pauseCount);
            }
        }
    }
}
