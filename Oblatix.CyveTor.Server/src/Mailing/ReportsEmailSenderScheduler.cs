/*
 * Runs the report-mail pass on a repeating timer. Each run resolves ReportsEmailSender through the
 * scoped task runner and hands it the current UTC time. The callback returns the delay for the
 * next run: one minute normally, or null when its own token is cancelled.
 */
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Mailing;

public class ReportsEmailSenderScheduler
{
    private readonly IScopedTaskRunner              _scopedTaskRunner;
    private readonly ILogger<ReportsEmailSenderScheduler> _logger;
    private readonly AsyncTaskScheduler             _taskScheduler;

    public ReportsEmailSenderScheduler(IScopedTaskRunner scopedTaskRunner, ILogger<ReportsEmailSenderScheduler> logger)
    {
        _scopedTaskRunner = scopedTaskRunner;
        _logger = logger;
        _taskScheduler = new AsyncTaskScheduler(SendMailAsync);
    }

    public Task StopAsync()
    {
        return _taskScheduler.StopAsync();
    }

    public void Schedule(TimeSpan time)
    {
        _taskScheduler.Schedule(time);
    }

    private async Task<TimeSpan?> SendMailAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Minute is 0 to 59, so the pass runs only at :00, :15, :30 and :45 local time.
            // Because the callback is polled each minute, the other ticks do nothing.
            if (Clock.System.DateTimeNow().Minute is var minute && (minute <= 0 || minute % 15 == 0))
            {
                using (Profiler.NewTask($"{nameof(ReportsEmailSenderScheduler)}.{nameof(SendMailAsync)}"))
                {
                    await _scopedTaskRunner.ExecuteAsync<ReportsEmailSender>(m => m.SendMailsAsync(DateTime.UtcNow, cancellationToken), cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
        {
            return null;
        }           
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating primary teams");
        }            
        
        return TimeSpan.FromMinutes(1);
    }
}
