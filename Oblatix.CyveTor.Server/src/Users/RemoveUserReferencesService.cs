/*
 * Removes all deleted-user references every minute on a repeating timer. The timer keeps firing
 * while a run is in progress, so OnTimerElapsed uses _isRunning, tested and set under _syncRoot,
 * to skip ticks that arrive before the previous run ends. StopAsync disposes the timer and sets
 * the field to null, and the tick handler treats null as stopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using System.Timers;

namespace Oblatix.CyveTor.Server.Users
{
    public class RemoveUserReferencesService : IStartupService
    {
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private readonly ServerStartupArguments _startupArguments;
        private readonly object _syncRoot = new object();
        private System.Timers.Timer _timer;
        private bool _isRunning;

        public RemoveUserReferencesService(IScopedTaskRunner scopedTaskRunner,
                                           ServerStartupArguments startupArguments)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _startupArguments = startupArguments;
            // AutoReset is left at its default of true, so ticks come every minute regardless of
            // how long a run takes.
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _timer.Elapsed += (sender, args) => OnTimerElapsed();
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _timer.Start();

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            return Task.FromResult(true);
        }

        private async void OnTimerElapsed()
        {
            // The stop check and the running flag are tested and set together under the lock, so
            // two overlapping ticks cannot both start a run.
            lock (_syncRoot)
            {
                if (_timer == null || _isRunning)
                {
                    return;
                }

                _isRunning = true;
            }

            try
            {
                using (Profiler.NewTask("RemoveUserReferences"))
                {
                    await _scopedTaskRunner.ExecuteAsync<IUserService>(s => s.RemoveAllDeletedUserReferencesAsync(CancellationToken.None), CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // Cancellation is not handled separately here, so it is logged as an error like
                // any other exception.
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Reset on every outcome, so the next tick after a failure can start a fresh run.
                _isRunning = false;
            }
        }
    }
}
