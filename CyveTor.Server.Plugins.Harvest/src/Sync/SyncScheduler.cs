using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Server.Plugins.Harvest.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Harvest.Sync;

/// <summary>
/// Runs the Harvest sync on a background timer: first one minute after start, then every two hours,
/// retrying after one minute on an error.
/// </summary>
public class SyncScheduler : IPluginScheduler
{
    private readonly ILogger<SyncScheduler> _logger;
    private readonly SyncService _syncService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IE _ie;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly AsyncTaskScheduler _taskScheduler;

    public SyncScheduler(ILogger<SyncScheduler> logger, SyncService syncService, GlobalAppSettings globalAppSettings, IE ie, IMultitenancySettings multitenancySettings)
    {
        _logger = logger;
        _syncService = syncService;
        _globalAppSettings = globalAppSettings;
        _ie = ie;
        _multitenancySettings = multitenancySettings;
        _taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
    }

    /// <summary>
    /// Nothing is scheduled without a stored configuration or while sync is off.
    /// </summary>
    public void Start()
    {
        if (_globalAppSettings.GetSnapshot().GetHarvestConfiguration(_ie) == null || !ShouldSyncToHarvest())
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
            using (Profiler.NewTask("HarvestScheduler"))
            {
                if (!ShouldSyncToHarvest())
                {
                    return null;
                }

                await _syncService.SyncActivitiesToHarvest(cancellationToken).ConfigureAwait(false);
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

    /// <summary>
    /// With multitenancy sync always runs; otherwise missing settings count as sync switched off.
    /// </summary>
    private bool ShouldSyncToHarvest() =>
        _multitenancySettings.Enabled || (_globalAppSettings.GetSnapshot().GetHarvestSettings()?.SyncToHarvest ?? false);
}
