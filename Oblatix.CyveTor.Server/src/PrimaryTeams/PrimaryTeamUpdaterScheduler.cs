/*
 * Runs PrimaryTeamUpdater through a Shared.AsyncTaskScheduler. Its callback returns one day after
 * a successful run, one minute after a failure, and null when cancelled through its own token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public class PrimaryTeamUpdaterScheduler
{
    private readonly PrimaryTeamUpdater _primaryTeamUpdater;
    private readonly ILogger<PrimaryTeamUpdaterScheduler> _logger;
    private readonly Shared.AsyncTaskScheduler _taskScheduler;

    public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater,
        ILogger<PrimaryTeamUpdaterScheduler> logger)
    {
        _primaryTeamUpdater = primaryTeamUpdater;
        _logger = logger;
        _taskScheduler = new Shared.AsyncTaskScheduler(UpdatePrimaryTeamsAsync);
    }

    public Task StopAsync()
    {
        return _taskScheduler.StopAsync();
    }

    /// <summary>
    /// Passes the delay on to the shared scheduler; both the startup service and the saved-team
    /// observer call this.
    /// </summary>
    public void Schedule(TimeSpan time)
    {
        _taskScheduler.Schedule(time);
    }

    private async Task<TimeSpan?> UpdatePrimaryTeamsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _primaryTeamUpdater.UpdateAllAsync(cancellationToken).ConfigureAwait(false);
            return TimeSpan.FromDays(1);
        }
        catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
        {
            return null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error updating primary teams");
            return TimeSpan.FromMinutes(1);
        }
    }
}
