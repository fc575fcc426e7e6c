/*
 * Hooks the timesheet mail scheduler into application startup and shutdown: starting schedules its
 * first check, and stopping awaits the scheduler's StopAsync.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public class TimesheetMailStartupService : IStartupService
{
    private readonly TimesheetMailSenderScheduler _timesheetMailSenderScheduler;

    public TimesheetMailStartupService(TimesheetMailSenderScheduler timesheetMailSenderScheduler)
    {
        _timesheetMailSenderScheduler = timesheetMailSenderScheduler;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The first check comes one minute after startup.
        _timesheetMailSenderScheduler.Schedule(TimeSpan.FromMinutes(1));
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _timesheetMailSenderScheduler.StopAsync().ConfigureAwait(false);
    }
}
