/*
 * Wires up external team syncing at server start: the directory reader is registered under its
 * source name, a refresh is scheduled, and the observer begins listening for new users.
 * Registration comes first because every refresh finds its reader by source name. Stopping shuts
 * the observer down before awaiting the scheduler, so no new schedule requests arrive while it
 * stops.
 */
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class ExternalSourceTeamStartupService : IStartupService
{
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
        // Calling StartAsync twice throws here, because the registry rejects a second reader for
        // the same name.
        _teamSourceRegistry.RegisterExternalSourceTeamReader(
            ActiveDirectoryTeamSource.Name, _activeDirectoryExternalSourceTeamReader);
        // Passes one minute to the scheduler, where the new-user observer passes zero.
        _externalSourceTeamRefreshScheduler.Schedule(TimeSpan.FromMinutes(1), false);
        _externalSourceTeamUserSavedObserver.Start();

        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The reader stays registered after stopping.
        _externalSourceTeamUserSavedObserver.Stop();
        await _externalSourceTeamRefreshScheduler.StopAsync().ConfigureAwait(false);
    }

    private readonly ExternalSourceTeamRefreshScheduler _externalSourceTeamRefreshScheduler;
    private readonly ExternalSourceTeamUserSavedObserver _externalSourceTeamUserSavedObserver;
    private readonly TeamSourceRegistry _teamSourceRegistry;
    private readonly ActiveDirectoryExternalSourceTeamReader _activeDirectoryExternalSourceTeamReader;
}
