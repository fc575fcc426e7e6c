/*
 * Starts every plugin scheduler held by the registry when the host starts and stops them on
 * shutdown. Each scheduler is wrapped in its own try/catch, so a failure is logged and the loop
 * goes on to the rest.
 */
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Plugins.Scheduler;

public class PluginSchedulersStartUpService : IStartupService
{
  private readonly PluginSchedulerRegistry _pluginSchedulerRegistry;
  private readonly ILogger<PluginSchedulersStartUpService> _logger;

  public PluginSchedulersStartUpService(PluginSchedulerRegistry pluginSchedulerRegistry, ILogger<PluginSchedulersStartUpService> logger)
  {
    _pluginSchedulerRegistry = pluginSchedulerRegistry;
    _logger = logger;
  }

  public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
  {
    // Flattens the lists of schedulers kept per registry entry into one sequence.
    var schedulers = _pluginSchedulerRegistry.Schedulers.SelectMany(x => x.Value);
    foreach (var pluginScheduler in schedulers)
    {
      try
      {
        pluginScheduler.Start();
      }
      catch (Exception e)
      {
        _logger.LogError(e, $"Could not start plugin scheduler {pluginScheduler.GetType()}");
      }
    }

    // Reports success even when some schedulers failed to start.
    return Task.FromResult(StartupServiceStartResult.Success);
  }

  /// <summary>
  /// The cancellation token is not consulted; every scheduler is asked to stop in turn.
  /// </summary>
  public Task StopAsync(CancellationToken cancellationToken)
  {
    var schedulers = _pluginSchedulerRegistry.Schedulers.SelectMany(x => x.Value);
    foreach (var pluginScheduler in schedulers)
    {
      try
      {
        pluginScheduler.Stop();
      }
      catch (Exception e)
      {
        _logger.LogError(e, $"Could not stop plugin scheduler {pluginScheduler.GetType()}");
      }
    }

    return Task.FromResult(true);
  }
}
