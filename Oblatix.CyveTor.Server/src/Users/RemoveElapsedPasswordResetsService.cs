/*
 * Removes all expired password resets in the background, one hour after start and then one hour
 * after each run ends, but only when the user service reports that users can be edited. StartAsync
 * checks that flag once and arms a one-shot timer. Timer_Elapsed runs the removal through the
 * IUserService the scoped task runner passes in, under a profiler task. It logs cancellation and
 * other errors, then rearms itself until StopAsync marks the service disposed.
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
    public class RemoveElapsedPasswordResetsService : IStartupService
    {
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private readonly IUserService _userService;
        private readonly System.Timers.Timer _timer;
        private bool _disposed;

        public RemoveElapsedPasswordResetsService(IScopedTaskRunner scopedTaskRunner,
                                                  IUserService userService)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _userService = userService;

            // AutoReset off plus the restart in finally means the next run starts one hour after
            // the previous one finishes, and runs never overlap.
            _timer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds) { AutoReset = false };
            _timer.Elapsed += Timer_Elapsed;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                throw new InvalidOperationException("Object already disposed.");
            }

            // CanEditUsers is read only here; if it is false the timer never starts and no removal
            // ever runs, even if the flag changes later.
            if (_userService.CanEditUsers)
            {
                _timer.Start();
            }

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

        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                using (Profiler.NewTask("RemoveAllExpiredPasswordResets"))
                {
                    // The injected _userService is used only for the CanEditUsers check; the
                    // removal itself runs on the service instance handed to this lambda by the
                    // scoped task runner.
                    await _scopedTaskRunner.ExecuteAsync<IUserService>(service => service.RemoveAllExpiredPasswordResetsAsync(CancellationToken.None), CancellationToken.None);
                }
            }
            catch (OperationCanceledException)
            {
                ApplicationLog.WriteInfo("RemoveAllExpiredPasswordResets cancelled.");
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Skipped after StopAsync so a run that ends late does not restart the disposed
                // timer.
                if (!_disposed)
                {
                    _timer.Start();
                }
            }
        }
    }
}
