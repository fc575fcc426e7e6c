/*
 * Starts primary team background work when the server starts. It queues a first updater run ten
 * seconds out, begins reacting to team saves, and reports Finished without waiting for that run.
 * StopAsync works in the reverse order: it unsubscribes first, so no save can schedule a new run
 * while the scheduler is being stopped.
 */
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public class PrimaryTeamsStartupService : IStartupService
{
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

    public PrimaryTeamsStartupService(
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler,
        PrimaryTeamSavedObserver primaryTeamSavedObserver)
    {
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        _primaryTeamSavedObserver = primaryTeamSavedObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));

        _primaryTeamSavedObserver.Start();

        return Task.FromResult(StartupServiceStartResult.Finished);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _primaryTeamSavedObserver.Stop();
        await _primaryTeamUpdaterScheduler.StopAsync();
    }
}
