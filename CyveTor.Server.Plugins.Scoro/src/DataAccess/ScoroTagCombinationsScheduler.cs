/*
 * Runs the Scoro tag-combination update on a repeating timer. The constructor hands
 * ProcessRequestsAsync to an AsyncTaskScheduler. Start schedules the first run one minute out, but
 * only when the global Scoro configuration has an API key. Each run returns the delay before the
 * next one: an hour when the updater reports true, a minute when it reports false or fails, and
 * null when this run's token was cancelled. Stop returns the scheduler's stop task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Server.Plugins.Scoro.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Scoro.DataAccess;

public class ScoroTagCombinationsScheduler : IPluginScheduler
{
    private readonly ScoroTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IE _ie;
    private readonly ILogger<ScoroTagCombinationsScheduler> _logger;
    private readonly AsyncTaskScheduler _taskScheduler;

    public ScoroTagCombinationsScheduler(
        ScoroTagCombinationsUpdater tagCombinationsUpdater,
        GlobalAppSettings globalAppSettings,
        IE ie,
        ILogger<ScoroTagCombinationsScheduler> logger)
    {
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _globalAppSettings = globalAppSettings;
        _ie = ie;
        _logger = logger;
        _globalAppSettings = globalAppSettings;
        _ie = ie;
        // The scheduler calls ProcessRequestsAsync with its own token and uses the returned delay.
        _taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
    }

    public void Schedule()
    {
        // Unlike Start, this overload does not check for an API key.
        _taskScheduler.Schedule(TimeSpan.FromMinutes(1));
    }

    private void Schedule(TimeSpan time)
    {
        _taskScheduler.Schedule(time);
    }

    public void Start()
    {
        if (_globalAppSettings.GetSnapshot().GetScoroConfiguration(_ie)?.ApiKey == null)
        {
            return;
        }

        Schedule(TimeSpan.FromMinutes(1));
    }

    public Task Stop()
    {
        return _taskScheduler.StopAsync();
    }

    private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var p = Profiler.NewTask(nameof(ScoroTagCombinationsScheduler));
            var callAgain = await _tagCombinationsUpdater.UpdateScoroTasksAsync(cancellationToken).ConfigureAwait(false);
            return callAgain ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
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
