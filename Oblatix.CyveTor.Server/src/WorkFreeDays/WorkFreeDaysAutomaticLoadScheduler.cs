namespace Oblatix.CyveTor.Server.WorkFreeDays;

using Microsoft.Extensions.Logging;
using Shared;

/// <summary>
/// Scheduler that defines when to refresh work free days automatically.
/// </summary>
public class WorkFreeDaysAutomaticLoadScheduler
{
    private readonly WorkFreeDaysAutomaticLoadService _workFreeDaysAutomaticLoadService;
    private readonly ILogger<WorkFreeDaysAutomaticLoadScheduler> _logger;
    private readonly AsyncTaskScheduler _taskScheduler;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkFreeDaysAutomaticLoadScheduler"/> class.
    /// </summary>
    /// <param name="workFreeDaysAutomaticLoadService">Service for automatic loading of work free days.</param>
    /// <param name="logger">The logger.</param>
    public WorkFreeDaysAutomaticLoadScheduler(
        WorkFreeDaysAutomaticLoadService workFreeDaysAutomaticLoadService,
        ILogger<WorkFreeDaysAutomaticLoadScheduler> logger)
    {
        _workFreeDaysAutomaticLoadService = workFreeDaysAutomaticLoadService;
        _logger = logger;
        _taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
    }

    /// <summary>
    /// Stop scheduled updates.
    /// </summary>
    /// <returns>Void task.</returns>
    public Task StopAsync()
    {
        return _taskScheduler.StopAsync();
    }

    /// <summary>
    /// Schedule a refresh of work free days.
    /// </summary>
    /// <param name="time">Next point in time to refresh work free days.</param>
    public void Schedule(TimeSpan time)
    {
        _taskScheduler.Schedule(time);
    }

    /// <summary>
    /// The returned delay decides the next run: 20 days after success, one minute after a failure,
    /// and null, meaning nothing further is scheduled, when this run's own token is cancelled.
    /// </summary>
    private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _workFreeDaysAutomaticLoadService.StartRefreshingWorkFreeDaysAsync(cancellationToken)
                .ConfigureAwait(false);

            // refresh in 20 days
            return TimeSpan.FromDays(20);
        }
        catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
        {
            // The filter matches only cancellation from this token; any other cancellation falls
            // through to the general handler and is retried in one minute.
            return null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error processing requests");
            return TimeSpan.FromMinutes(1);
        }
    }
}
