/*
 * Starts team garbage collection at server startup, but only when multitenancy is disabled: the
 * first run is scheduled one minute out and the team-saved observer begins requesting extra runs.
 * Startup never waits for a run and reports completion at once. Stopping detaches the observer
 * first and then awaits the scheduler's stop, so saved-team events stop requesting runs before the
 * scheduler shuts down.
 */
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Teams;

public class TeamGarbageCollectorStartupService : IStartupService
{
    private readonly TeamGarbageCollectorScheduler _teamGarbageCollectorScheduler;
    private readonly TeamGarbageCollectorTeamSavedObserver _teamGarbageCollectorTeamSavedObserver;
    private readonly IMultitenancySettings _multitenancySettings;

    public TeamGarbageCollectorStartupService(
        TeamGarbageCollectorScheduler teamGarbageCollectorScheduler,
        TeamGarbageCollectorTeamSavedObserver teamGarbageCollectorTeamSavedObserver,
        IMultitenancySettings multitenancySettings)
    {
        _teamGarbageCollectorScheduler = teamGarbageCollectorScheduler;
        _teamGarbageCollectorTeamSavedObserver = teamGarbageCollectorTeamSavedObserver;
        _multitenancySettings = multitenancySettings;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // With multitenancy enabled nothing is scheduled or subscribed; StopAsync still runs, and
        // Stop on an observer that never started does nothing.
        if (!_multitenancySettings.Enabled)
        {
            _teamGarbageCollectorScheduler.Schedule(TimeSpan.FromMinutes(1));
            _teamGarbageCollectorTeamSavedObserver.Start();
        }

        return Task.FromResult(StartupServiceStartResult.Completed);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _teamGarbageCollectorTeamSavedObserver.Stop();
        await _teamGarbageCollectorScheduler.StopAsync();
    }
}
