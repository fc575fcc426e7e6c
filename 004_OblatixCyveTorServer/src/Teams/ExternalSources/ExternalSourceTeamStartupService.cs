using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

/// <summary>
/// Starts and stops external team syncing. On start it registers the Active Directory reader under
/// its source name, schedules a refresh one minute out, and starts the observer that schedules
/// refreshes when users are saved. On stop the observer is halted before the scheduler, so it
/// cannot schedule new refreshes while the scheduler is shutting down.
/// </summary>
public class ExternalSourceTeamStartupService : IStartupService
{
    private readonly ExternalSourceTeamRefreshScheduler _externalSourceTeamRefreshScheduler;
    private readonly ExternalSourceTeamUserSavedObserver _externalSourceTeamUserSavedObserver;
    private readonly TeamSourceRegistry _teamSourceRegistry;
    private readonly ActiveDirectoryExternalSourceTeamReader _activeDirectoryExternalSourceTeamReader;

    public ExternalSourceTeamStartupService(
        ExternalSourceTeamRefreshScheduler externalSourceTeamRefreshScheduler,
        ExternalSourceTeamUserSavedObserver externalSourceTeamUserSavedObserver,
        TeamSourceRegistry teamSourceRegistry,
        ActiveDirectoryExternalSourceTeamReader activeDirectoryExternalSourceTeamReader)
    {
        _externalSourceTeamRefreshScheduler = externalSourceTeamRefreshScheduler;
        _externalSourceTeamUserSavedObserver = externalSourceTeamUserSavedObserver;
        _teamSourceRegistry = teamSourceRegistry;
        _activeDirectoryExternalSourceTeamReader = activeDirectoryExternalSourceTeamReader;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Registration throws if the name is already taken, so starting twice against the same
        // registry fails here.
        _teamSourceRegistry.RegisterExternalSourceTeamReader(ActiveDirectoryTeamSource.Name,
            _activeDirectoryExternalSourceTeamReader);

        _externalSourceTeamRefreshScheduler.Schedule(TimeSpan.FromMinutes(1), false);
        _externalSourceTeamUserSavedObserver.Start();

        // Every step above is synchronous, so success is returned as a completed task.
        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _externalSourceTeamUserSavedObserver.Stop();
        await _externalSourceTeamRefreshScheduler.StopAsync().ConfigureAwait(false);
    }
}
