/*
 * Loads one user record from the user database, changes it and saves it back: setting a primary
 * team, unlocking a locked account with submitted credentials, recording a mail error, or
 * refreshing names from directory details. Each public method opens a profiler scope that lasts
 * for the whole call. For the directory refresh, the batch method calls the per-user method, which
 * fetches the user's details and passes the display name to a name-update helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Services;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Hosting;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Returns null when no user has the id; otherwise it returns the record as saved. A null
        /// primaryTeamId is passed straight to SetPrimaryTeamId.
        /// </summary>
        public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.SetPrimaryTeamAsync");

            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (user == null)
            {
                return null;
            }
            user = user.SetPrimaryTeamId(primaryTeamId);
            return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UpdateUserDetailsFromActiveDirectoryAsync");

            // Only users of type "Windows" can be looked up. Any other type, including a null
            // UserType, throws before the directory is contacted.
            if (user.UserType != "Windows")
            {
                throw new ArgumentOutOfRangeException(nameof(user));
            }

            var winUser = new WindowsUser(user.UserKey);
            var details = await winUser.GetUserDetailsFromLdapAsync(cancellationToken);

            // The display name is the only value taken from the fetched details.
            await UpdateNameFromActiveDirectoryAsync(user, details.DisplayName).ConfigureAwait(false);
        }

        public async Task<ServerUser?> UnlockUserAsync(IUserSource? user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UnlockUserAsync");

            // The cast throws if the source is not a CyveTorUser, and a null source fails at the
            // first property access.
            var mtUser = (CyveTorUser)user!;
            if (string.IsNullOrEmpty(mtUser.LockSecret) ||
                string.IsNullOrEmpty(mtUser.Password) ||
                string.IsNullOrEmpty(mtUser.Token) ||
                string.IsNullOrEmpty(mtUser.CookieSecret))
            {
                throw new ArgumentException("UnlockUser arguments are missing.");
            }

            // This lookup uses CancellationToken.None, so only the later save honours the caller's
            // token.
            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey), CancellationToken.None).ConfigureAwait(false)).SingleOrDefault();
            // A user with no stored lock secret is not in a state that can be unlocked, so it gets
            // the same null result as a missing user.
            if (serverUser is null || serverUser.LockSecret is null)
            {
                return null;
            }
            var secret = mtUser.CookieSecret.GetBytes();
            // The stored lock secret is converted to a string and compared with the submitted one.
            // A mismatch returns null rather than throwing, so callers cannot tell it apart from a
            // missing user.
            if (serverUser.LockSecret.GetString() != mtUser.LockSecret)
            {
                return null;
            }
            // The password goes through the password hasher before it is handed to Unlock.
            var hashedPass = _passwordHasher.HashPassword(mtUser.Password);
            var hashedToken = mtUser.Token.GetBytes();
            serverUser = serverUser.Unlock(hashedPass, hashedToken, secret);

            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

            return serverUser;
        }

        public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

            // Users are updated one at a time, in order. The first exception, such as one from a
            // non-Windows user, stops the loop: earlier users stay updated and later ones are left
            // untouched.
            foreach (var user in users)
            {
                await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.SetMailErrorAsync");

            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (user == null)
            {
                // Unlike SetPrimaryTeamAsync, a missing user throws here instead of returning
                // null.
                throw new ArgumentException($"User with id {userId} could not be found.");
            }
            if (user.UserType != "CyveTor")
            {
                throw new InvalidOperationException("Invalid user type");
            }
            // A mail error is recorded only for CyveTor users whose lock secret is set; any
            // other state throws.
            if (user.LockSecret is null || user.LockSecret.Length == 0)
            {
                throw new InvalidOperationException("Invalid user active status.");
            }
            user = user.SetMailError(mailError);
            await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }
}
