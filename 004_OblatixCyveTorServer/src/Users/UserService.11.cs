/*
 * Refreshes a stored user's username, display name and email from Windows directory data when the
 * application uses Windows authentication. It saves only when a value differs.
 */
using Oblatix.CyveTor.Server.Security.Context;
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Environments;
using Oblatix.CyveTor.Shared.Hosting;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Filtering;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(UpdateNameFromActiveDirectory)}");

            // For any other authentication type, no Windows lookup happens and the user is left
            // unchanged.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                : null;

            if (windowsUser == null)
            {
                return;
            }

            // The lookup is limited to 30 seconds. A timeout yields null details instead of an
            // exception, which leaves only the username able to change.
            var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
            // && binds tighter than ||, so a save happens when a non-null directory name differs,
            // the username differs, or a non-null directory email differs.
            if (userDetails?.Name != null && user.DisplayName != userDetails.Name || user.Username != windowsUser.Username || userDetails != null
                && userDetails.Email != null && user.Email != userDetails.Email)
            {
                // Null directory values fall back to the stored name and email, so a missing value
                // never clears them.
                await _userDatabase.SaveAsync(user.Update(windowsUser.Username, userDetails?.Name ?? user.DisplayName, user.UserKey, userDetails?.Email ?? user.Email), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }
}
