using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Shared.TimeZoneClearCache;

/// <summary>
/// Clears the cached time zone data of the process once an hour, so that changes of the machine's
/// time zone or its rules reach the server without a restart.
/// </summary>
public sealed class TimeZoneClearCacheStartupService : IStartupService, IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private Timer? _timer;

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _timer ??= new Timer(_ => TimeZoneInfo.ClearCachedData(), null, Interval, Interval);
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _timer, null)?.Dispose();
    }
}
