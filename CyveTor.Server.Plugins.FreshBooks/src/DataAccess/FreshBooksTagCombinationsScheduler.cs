using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess;

/// <summary>
/// Runs the FreshBooks tag combination refresh in the background: hourly after a run, every minute
/// while none could run.
/// </summary>
public class FreshBooksTagCombinationsScheduler : IPluginScheduler
{
    private readonly FreshBooksTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IE _ie;
    private readonly ILogger<FreshBooksTagCombinationsScheduler> _logger;
    private readonly AsyncTaskScheduler _taskScheduler;

    public FreshBooksTagCombinationsScheduler(FreshBooksTagCombinationsUpdater tagCombinationsUpdater, ILogger<FreshBooksTagCombinationsScheduler> logger, GlobalAppSettings globalAppSettings, IE ie)
    {
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _logger = logger;
        _globalAppSettings = globalAppSettings;
        _ie = ie;
        _taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
    }

    public void Schedule() => _taskScheduler.Schedule(TimeSpan.FromMinutes(1));

    /// <summary>
    /// Without a client secret in the configuration, nothing is scheduled.
    /// </summary>
    public void Start()
    {
        if (_globalAppSettings.GetSnapshot().GetFreshBooksConfiguration(_ie)?.ClientSecret == null)
        {
            return;
        }

        Schedule();
    }

    public Task Stop() => _taskScheduler.StopAsync();

    private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var _ = Profiler.NewTask("FreshBooksTagCombinationsScheduler");
            var updated = await _tagCombinationsUpdater.UpdateFreshBooksServicesAsync(cancellationToken).ConfigureAwait(false);
            return updated ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
        }
        catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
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
