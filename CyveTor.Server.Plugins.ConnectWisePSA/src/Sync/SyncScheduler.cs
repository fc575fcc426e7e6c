using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync;

/// <summary>
/// Runs the ConnectWise sync on a background timer: first one minute after start, then every two hours,
/// retrying after one minute on an error.
/// </summary>
public class SyncScheduler : IPluginScheduler
{
    private readonly ILogger<SyncScheduler> _logger;
    private readonly SyncService _syncService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IE _ie;
    private readonly AsyncTaskScheduler _taskScheduler;

    public SyncScheduler(ILogger<SyncScheduler> logger, SyncService syncService, GlobalAppSettings globalAppSettings, IE ie)
    {
        _logger = logger;
        _syncService = syncService;
        _globalAppSettings = globalAppSettings;
        _ie = ie;
        _taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
    }

    /// <summary>
    /// Nothing is scheduled without a stored configuration.
    /// </summary>
    public void Start()
    {
        if (_globalAppSettings.GetSnapshot().GetConnectWiseConfiguration(_ie)?.PrivateKey is null)
        {
            return;
        }

        Schedule();
    }

    public void Schedule() => _taskScheduler.Schedule(TimeSpan.FromMinutes(1));

    public Task Stop() => _taskScheduler.StopAsync();

    private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using (Profiler.NewTask("ConnectWiseSyncScheduler"))
            {
                await _syncService.SyncActivitiesToConnectWise(cancellationToken).ConfigureAwait(false);
                return TimeSpan.FromHours(2);
            }
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
        {
            return null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error processing requests");
            return TimeSpan.FromMinutes(1);
        }
    }
}
