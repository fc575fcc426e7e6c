/*
 * Runs a repeating background job that refreshes ConnectWise tag combination data through the
 * updater. Start schedules the first run one minute out, but only when the settings hold a private
 * key. The value each run returns sets the delay before the next run, and Stop ends the underlying
 * scheduler.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

public class ConnectWiseTagCombinationsScheduler : IPluginScheduler
{
    private readonly ConnectWiseTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IE _ie;
    private readonly ILogger<ConnectWiseTagCombinationsScheduler> _logger;
    private readonly AsyncTaskScheduler _taskScheduler;

    public ConnectWiseTagCombinationsScheduler(
        ConnectWiseTagCombinationsUpdater tagCombinationsUpdater,
        ILogger<ConnectWiseTagCombinationsScheduler> logger,
        GlobalAppSettings globalAppSettings,
        IE ie)
    {
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _logger = logger;
        _globalAppSettings = globalAppSettings;
        _ie = ie;
        // ProcessRequestsAsync returns the delay before the next run and returns null only when
        // this run's own token was cancelled.
        _taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
    }


    /// <summary>
    /// This public overload queues a run in one minute without the private key check that Start
    /// performs.
    /// </summary>
    public void Schedule() => _taskScheduler.Schedule(TimeSpan.FromMinutes(1));

    private void Schedule(TimeSpan time) => _taskScheduler.Schedule(time);

    public void Start()
    {
        var config = _globalAppSettings.GetSnapshot().GetConnectWiseConfiguration(_ie);

        // Prevent start if not connection was configured
        if (config?.PrivateKey is null)
            return;

        Schedule(TimeSpan.FromMinutes(1));
    }

    public async Task Stop()
    {
        await _taskScheduler.StopAsync();
    }

    private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using (Profiler.NewTask("ConnectWisePsaTagCombinationsScheduler"))
            {
                var fullUpdateCompleted =
                    await _tagCombinationsUpdater.UpdateConnectWiseDataAsync(cancellationToken).ConfigureAwait(false);
                // After a completed full update the next run waits an hour; after a partial one it
                // comes back in a minute.
                return fullUpdateCompleted ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
            }
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
        {
            // Cancellation tied to any other token falls through to the general handler and
            // retries after a minute.
            return null;
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, so a failing run keeps retrying every minute.
            _logger.LogError(ex, "Error processing requests");
            return TimeSpan.FromMinutes(1);
        }
    }
}
