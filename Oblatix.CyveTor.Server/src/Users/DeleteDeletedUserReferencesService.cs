/*
 * Runs the user service's removal of all deleted-user references in the background, one minute
 * after start and then one minute after each run finishes. StartAsync arms a one-shot timer, and
 * Timer_Elapsed runs the removal through the IUserService that the scoped task runner supplies,
 * under a profiler task. It logs cancellation or errors and rearms the timer unless StopAsync has
 * set the disposed flag. Because the timer is restarted only in finally, one run must end before
 * the next can begin.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Users;
using System.Timers;

namespace Oblatix.CyveTor.Server.Users
{
    public class DeleteDeletedUserReferencesService : IStartupService
    {
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private readonly ServerStartupArguments _startupArguments;
        private readonly System.Timers.Timer _timer;
        private bool _disposed;

        public DeleteDeletedUserReferencesService(IScopedTaskRunner scopedTaskRunner,
                                                  ServerStartupArguments startupArguments)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _startupArguments = startupArguments;

            // With AutoReset off, each Start gives exactly one Elapsed, so the one-minute gap is
            // measured from the end of the previous run, not from its start.
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds) { AutoReset = false };
            _timer.Elapsed += Timer_Elapsed;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                // StopAsync disposes the timer, so a stopped instance cannot be started again.
                throw new InvalidOperationException("Object already disposed.");
            }

            _timer.Start();

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (!_disposed)
            {
                _disposed = true;
                _timer.Dispose();
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// The method is async void and the timer does not await it, so every exception is caught
        /// inside rather than left to escape.
        /// </summary>
        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                using (Profiler.NewTask("RemoveUserReferences"))
                {
                    await _scopedTaskRunner.ExecuteAsync<IUserService>(service => service.RemoveAllDeletedUserReferencesAsync(CancellationToken.None), CancellationToken.None);
                }
            }
            catch (OperationCanceledException)
            {
                ApplicationLog.WriteInfo("Delete cancelled.");
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Checked so that a run finishing after StopAsync does not restart a timer that
                // has already been disposed.
                if (!_disposed)
                {
                    _timer.Start();
                }
            }
        }
    }
}
