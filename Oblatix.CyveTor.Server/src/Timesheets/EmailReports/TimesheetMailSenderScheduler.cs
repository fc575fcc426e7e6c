/*
 * Polls once a minute and, at the start of each half-hour by the system clock, sends the scheduled
 * timesheet reports through a scoped TimesheetReportEmailSender. A flag checked under a lock keeps
 * runs from overlapping. The callback returns the delay until the next check.
 */
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public class TimesheetMailSenderScheduler
{
    private readonly ILogger<TimesheetMailSenderScheduler> _logger;
    private readonly AsyncTaskScheduler _taskScheduler;
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly object _syncRoot = new();
    /// <summary>
    /// True while a send is in progress. It is set only inside the lock and cleared in the finally
    /// block.
    /// </summary>
    private bool _isRunning;

    public TimesheetMailSenderScheduler(ILogger<TimesheetMailSenderScheduler> logger, IScopedTaskRunner scopedTaskRunner)
    {
        _logger = logger;
        _taskScheduler = new AsyncTaskScheduler(OnTimerElapsed);
        _scopedTaskRunner = scopedTaskRunner;
    }

    public Task StopAsync() => _taskScheduler.StopAsync();

    public void Schedule(TimeSpan time) => _taskScheduler.Schedule(time);

    private async Task<TimeSpan?> OnTimerElapsed(CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            if (_isRunning)
            {
                return TimeSpan.FromMinutes(1);
            }
            // Uses the local minute. At 10:47 the remainder is 17, so it waits one minute; at
            // 10:30 or 11:00 the remainder is 0 and sending starts.
            var remainder = Clock.System.DateTimeNow().Minute % 30;
            if (remainder > 0)
            {
                // Run only on the first minute of every half-hour.
                return TimeSpan.FromMinutes(1);
            }
            _isRunning = true;
        }

        try
        {
            using (Shared.Profiling.Profiler.NewTask("TimesheetMailSender.SendScheduledReportsAsync"))
            {
                await _scopedTaskRunner
                    .ExecuteAsync<TimesheetReportEmailSender>(m => m.SendScheduledReportsAsync(DateTime.UtcNow, cancellationToken), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException exc) when (exc.CancellationToken == cancellationToken)
        {
            // Cancellation raised by this callback's own token returns null rather than a next
            // delay. Other exceptions are logged, and polling continues after one minute.
            return null;
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, exc.Message);
        }
        finally
        {
            _isRunning = false;
        }

        return TimeSpan.FromMinutes(1);
    }
}
