/*
 * Runs the FreshBooks sync in the background through an AsyncTaskScheduler whose callback chooses
 * the next delay. Start arms the first run one minute out, but only when a FreshBooks
 * configuration exists and syncing is enabled. Each run rechecks that flag and syncs. It then asks
 * for the next run two hours later, or one minute later after an error. With multitenancy enabled,
 * the per-installation flag is ignored and syncing always proceeds.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using CyveTor.Server.Plugins.FreshBooks.Sync;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Freshbooks.Sync;

public class SyncScheduler : IPluginScheduler
{
    private readonly ILogger<SyncScheduler> _logger;
    private readonly SyncService _syncService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IE _ie;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly AsyncTaskScheduler _taskScheduler;

    public SyncScheduler(
        ILogger<SyncScheduler> logger,
        SyncService syncService,
        GlobalAppSettings globalAppSettings,
        IE ie,
        IMultitenancySettings multitenancySettings)
    {
        _logger = logger;
        _syncService = syncService;
        _globalAppSettings = globalAppSettings;
        _ie = ie;
        _multitenancySettings = multitenancySettings;
        // The scheduler holds ProcessRequestsAsync as its callback, so the value that method
        // returns is handed back to it after every run.
        _taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
    }

    public void Start()
    {
        var configuration = _globalAppSettings.GetSnapshot().GetFreshBooksConfiguration(_ie);
        if (configuration == null || !ShouldSyncToFreshBooks())
        {
            return;
        }

        Schedule(TimeSpan.FromMinutes(1));
    }

    public void Schedule()
    {
        _taskScheduler.Schedule(TimeSpan.FromMinutes(1));
    }

    private void Schedule(TimeSpan time)
    {
        _taskScheduler.Schedule(time);
    }

    public Task Stop()
    {
        return _taskScheduler.StopAsync();
    }

    private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using (Profiler.NewTask("FreshBooksScheduler"))
            {
                if (!ShouldSyncToFreshBooks())
                {
                    return null;
                }

                await _syncService.SyncActivitiesToFreshBooks(cancellationToken);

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

    private bool ShouldSyncToFreshBooks()
    {
        if (_multitenancySettings.Enabled)
        {
            return true;
        }

        // A missing FreshBooks settings section counts as disabled.
        return _globalAppSettings.GetSnapshot().GetFreshBooksSettings()?.SyncToFreshBooks ?? false;
    }
}
