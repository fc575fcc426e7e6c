/*
 * Renames duplicate usernames once, in the background, fifteen seconds after the service starts.
 * StartAsync launches the async void worker without awaiting it and returns success at once, so
 * startup does not wait for the rename, and any failure is only logged. The worker takes its token
 * from this service's own cancellation token source, not from the token given to StartAsync.
 */
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public class RenameDuplicateUsernamesService : IStartupService
    {
        private readonly IUserService _userService;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public RenameDuplicateUsernamesService(IUserService userService)
        {
            _userService = userService;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Not awaited: the worker is async void, so StartAsync returns before the delay even
            // begins.
            RemoveDuplicateUsernamesAsync(_cancellationTokenSource.Token);

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        private async void RemoveDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Both the delay and the rename receive the token, so cancellation during either
                // lands in the OperationCanceledException branch. ConfigureAwait(false) lets the
                // rest continue on any thread.
                await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);

                using (Profiler.NewTask("RenameDuplicateUsernamesService.RemoveDuplicateUsernames"))
                {
                    await _userService.RenameDuplicateUsernamesAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                ApplicationLog.WriteInfo("Renaming duplicate usernames cancelled.");
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
