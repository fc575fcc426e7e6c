/*
 * Starts team garbage collection at startup only when multitenancy is disabled. The first pass is
 * scheduled one minute out, and team-deletion events start requesting extra passes. Start always
 * reports Started, even when nothing was scheduled, and Stop shuts both parts down in a fixed
 * order.
 */
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Teams;

public class TeamGarbageCollectorStartupService : IStartupService
{
    private readonly TeamGarbageCollectorScheduler _teamGarbageCollectorScheduler;
    private readonly TeamGarbageCollectorTeamSavedObserver _teamGarbageCollectorTeamSavedObserver;
    private readonly IMultitenancySettings _multitenancySettings;

    public TeamGarbageCollectorStartupService(TeamGarbageCollectorScheduler teamGarbageCollectorScheduler, TeamGarbageCollectorTeamSavedObserver teamGarbageCollectorTeamSavedObserver, IMultitenancySettings multitenancySettings)
    {
        _teamGarbageCollectorScheduler = teamGarbageCollectorScheduler;
        _teamGarbageCollectorTeamSavedObserver = teamGarbageCollectorTeamSavedObserver;
        _multitenancySettings = multitenancySettings;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (!_multitenancySettings.Enabled)
        {
            _teamGarbageCollectorScheduler.Schedule(TimeSpan.FromMinutes(1));
            _teamGarbageCollectorTeamSavedObserver.Start();
        }
        
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Both are stopped whether or not they were started. The observer goes first so that team
        // deletions stop calling Schedule while the scheduler shuts down.
        _teamGarbageCollectorTeamSavedObserver.Stop();
        await _teamGarbageCollectorScheduler.StopAsync();
    }
}
