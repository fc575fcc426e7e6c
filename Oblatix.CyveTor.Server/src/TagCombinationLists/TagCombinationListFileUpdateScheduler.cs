/*
 * Runs TagCombinationListFileUpdater inside a scoped task on a repeating schedule. The callback's
 * return value sets the next delay: one hour after success, a growing retry delay after failure,
 * and null when paused or when this run's token is cancelled. Pause only sets a flag that the next
 * run checks. Schedule clears the flag before scheduling again.
 */
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListFileUpdateScheduler
{
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly ILogger<TagCombinationListFileUpdateScheduler> _logger;
    private readonly AsyncTaskScheduler _taskScheduler;
    /// <summary>
    /// Ordered retry delays from ten seconds up to one hour, looked up by the count of consecutive
    /// failures.
    /// </summary>
    private readonly TaskHelper.TaskRetryDelays _retryDelays = new(
        TimeSpan.FromSeconds(10),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromHours(1)
    );
    
    /// <summary>
    /// Counts failures in a row and goes back to zero after any success.
    /// </summary>
    private int _retryCount;
    private bool _isPaused;
    
    public TagCombinationListFileUpdateScheduler(
        IScopedTaskRunner scopedTaskRunner,
        ILogger<TagCombinationListFileUpdateScheduler> logger)
    {
        _scopedTaskRunner = scopedTaskRunner;
        _logger = logger;
        _taskScheduler = new AsyncTaskScheduler(UpdateTagCombinationListFileAsync);
    }
    
    public void Pause()
    {
        _isPaused = true;
    }
    
    public Task StopAsync()
    {
        return _taskScheduler.StopAsync();
    }

    public void Schedule(TimeSpan time)
    {
        _isPaused = false;
        _taskScheduler.Schedule(time);
    }
    
    private async Task<TimeSpan?> UpdateTagCombinationListFileAsync(CancellationToken cancellationToken)
    {
        if (_isPaused)
        {
            return null;
        }
        
        try
        {
            await _scopedTaskRunner
                .ExecuteAsync<TagCombinationListFileUpdater>(
                    updater => updater.UpdateAsync(cancellationToken),
                    cancellationToken
                )
                .ConfigureAwait(false);

            // Resets the retry counter so the next failure in a row starts again at Get(1).
            _retryCount = 0;
            
            return TimeSpan.FromHours(1);
        }
        catch (OperationCanceledException exception)
            when (exception.CancellationToken == cancellationToken)
        {
            return null;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error updating tag combination list file.");
            
            // The pre-increment passes 1 on the first failure in a row, 2 on the second, and so
            // on.
            return _retryDelays.Get(++_retryCount);
        }
    }
}
