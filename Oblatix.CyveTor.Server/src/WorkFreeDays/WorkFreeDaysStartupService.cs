/*
 * Hooks the automatic work-free-days load into application startup and shutdown. StartAsync passes
 * one minute to the scheduler and reports success at once, without waiting for any load. StopAsync
 * awaits the scheduler's own stop.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.WorkFreeDays;

public class WorkFreeDaysStartupService : IStartupService
{
    private readonly WorkFreeDaysAutomaticLoadScheduler _workFreeDaysAutomaticLoadScheduler;

    public WorkFreeDaysStartupService(WorkFreeDaysAutomaticLoadScheduler workFreeDaysAutomaticLoadScheduler)
    {
        _workFreeDaysAutomaticLoadScheduler = workFreeDaysAutomaticLoadScheduler;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _workFreeDaysAutomaticLoadScheduler.Schedule(TimeSpan.FromMinutes(1));
        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _workFreeDaysAutomaticLoadScheduler.StopAsync().ConfigureAwait(false);
    }
}
