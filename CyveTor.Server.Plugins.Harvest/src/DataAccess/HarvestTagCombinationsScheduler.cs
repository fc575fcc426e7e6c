/*
 * Runs the Harvest tag-combination refresh on a timer through an AsyncTaskScheduler, but only once
 * Start finds a Harvest client secret in the global settings. Each run calls
 * HarvestTagCombinationsUpdater and returns a delay of one hour when it reports projects and one
 * minute otherwise. A failed run is logged and returns one minute, and cancelling the run's own
 * token returns null. Stop hands off to the scheduler's StopAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Server.Plugins.Harvest.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Harvest.DataAccess;

public class HarvestTagCombinationsScheduler : IPluginScheduler
{
  private readonly HarvestTagCombinationsUpdater _tagCombinationsUpdater;
  private readonly GlobalAppSettings _globalAppSettings;
  private readonly Oblatix.CyveTor.Server.IE _ie;
  private readonly ILogger<HarvestTagCombinationsScheduler> _logger;
  private readonly AsyncTaskScheduler _taskScheduler;

  public HarvestTagCombinationsScheduler(HarvestTagCombinationsUpdater tagCombinationsUpdater, ILogger<HarvestTagCombinationsScheduler> logger, GlobalAppSettings globalAppSettings, Oblatix.CyveTor.Server.IE ie)
  {
    _tagCombinationsUpdater = tagCombinationsUpdater;
    _logger = logger;
    _globalAppSettings = globalAppSettings;
    _ie = ie;
    // The scheduler is built around ProcessRequestsAsync, so every scheduled run goes through that
    // method.
    _taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
  }

  public void Schedule()
  {
    _taskScheduler.Schedule(TimeSpan.FromMinutes(1));
  }

  private void Schedule(TimeSpan time)
  {
    _taskScheduler.Schedule(time);
  }

  public void Start()
  {
    // The null-conditional makes a missing Harvest configuration count the same as a missing
    // secret, and in both cases nothing is scheduled.
    if (_globalAppSettings.GetSnapshot().GetHarvestConfiguration(_ie)?.ClientSecret == null)
    {
      return;
    }

    Schedule(TimeSpan.FromMinutes(1));
  }

  public Task Stop() => _taskScheduler.StopAsync();

  private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
  {
    try
    {
      using var _ = Profiler.NewTask("HarvestTagCombinationsScheduler");
      var hasProjects = await _tagCombinationsUpdater.UpdateHarvestTasksAsync(cancellationToken).ConfigureAwait(false);
      return hasProjects ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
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
