/*
 * Starts the report-mail scheduler when the application starts, passing a one-minute delay, and
 * awaits the scheduler's stop on shutdown.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Mailing;

public class ReportsEmailSenderStartupService : IStartupService
{
    private readonly ReportsEmailSenderScheduler _reportsEmailSenderScheduler;

    public ReportsEmailSenderStartupService(ReportsEmailSenderScheduler reportsEmailSenderScheduler)
    {
        _reportsEmailSenderScheduler = reportsEmailSenderScheduler;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _reportsEmailSenderScheduler.Schedule(TimeSpan.FromMinutes(1));
        
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return _reportsEmailSenderScheduler.StopAsync();
    }
}
