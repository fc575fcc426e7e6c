/*
 * Runs team garbage collection through an AsyncTaskScheduler whose callback returns the delay
 * before the next run. A successful run asks for the next one a day later, a failed run is logged
 * and retried after one minute, and cancellation through the run's own token returns null.
 * Schedule and StopAsync pass straight through to that scheduler.
 */
using Oblatix.CyveTor.Shared;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Teams;

public class TeamGarbageCollectorScheduler
{
    private readonly TeamGarbageCollector _teamGarbageCollector;
    private readonly ILogger<TeamGarbageCollectorScheduler> _logger;
    private readonly AsyncTaskScheduler _taskScheduler;

    public TeamGarbageCollectorScheduler(
        TeamGarbageCollector teamGarbageCollector,
        ILogger<TeamGarbageCollectorScheduler> logger)
    {
        _teamGarbageCollector = teamGarbageCollector;
        _logger = logger;
        _taskScheduler = new AsyncTaskScheduler(DeleteTeamRelatedGarbageAsync);
    }

    public Task StopAsync()
    {
        return _taskScheduler.StopAsync();
    }

    public void Schedule(TimeSpan time)
    {
        _taskScheduler.Schedule(time);
    }

    private async Task<TimeSpan?> DeleteTeamRelatedGarbageAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _teamGarbageCollector.DeleteTeamRelatedGarbageAsync(cancellationToken).ConfigureAwait(false);
            return TimeSpan.FromDays(1);
        }
        catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
        {
            // Only cancellation of this run's token lands here; an OperationCanceledException
            // raised for any other token falls to the general catch and is retried in a minute.
            return null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error deleting team related garbage");
            return TimeSpan.FromMinutes(1);
        }
    }
}
