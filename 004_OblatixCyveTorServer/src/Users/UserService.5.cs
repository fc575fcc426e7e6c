/*
 * Looks up server users from an external user source, creating and saving them on first sight, and
 * works out which operations the current user may perform on each user in a batch.
 * GetOrCreateUserAsync makes calls for the same user type and key wait on a shared keyed lock,
 * re-reads the database while holding it, and then either creates a new record or saves a changed
 * username. The license-count check is used both when creating users and when building operation
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.DependencyInjection.ExplicitInjection;
using Oblatix.CyveTor.Server.Locking;
using Oblatix.CyveTor.Server.Scheduling;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Authentication;
using Oblatix.CyveTor.Shared.Users.Authorization;
using Oblatix.CyveTor.Shared.Users.Licensing;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// One builder serves the whole batch, so the authentication-type setting and the license
        /// check are read once, not once per user. ToDictionary throws if two users share a UserId.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperations(
            int currentUserId,
            IEnumerable<ServerUser> users,
            CancellationToken cancellationToken = default
        )
        {
            var usersOperationBuilder =
                new UsersAllowedOperationsBuilder(
                    new UserAllowedOperationsBuilder(
                        selectedUserAuthenticationType: _globalAppSettings.GetSnapshot().AuthenticationType(),
                        currentUserId: currentUserId,
                        currentUserHasLicenseAvailable: await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false)
                    )
                );

            return users.ToDictionary(
                a => a.UserId,
                usersOperationBuilder.AllowedOperationsForUser
            );
        }

        public async Task<ServerUser?> GetAsync(
            IUserSource userSource,
            CancellationToken cancellationToken = default
        )
        {
            using var _ = Profiler.Task(nameof(UserService) + "." + nameof(GetAsync));

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey)
                    , cancellationToken)
                .ConfigureAwait(false);
            // SingleOrDefault gives null when nothing matches and throws when the query returns
            // more than one row.
            var user = users.SingleOrDefault();
            return user;
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
            IUserSource userSource,
            CancellationToken cancellationToken = default
        )
        {
            using var _ = Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUserAsync));

            // Two concurrent calls for the same source wait in turn here, so only the first
            // creates the record and the second finds it in the re-read below. Calls with
            // different keys do not block each other.
            using var _userLock = await _getOrCreateUserLock
                .LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
                .ConfigureAwait(false);

            // check if user was created meantime
            var existingUsers = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);
            var existingUser = existingUsers.SingleOrDefault();
            if (existingUser == null)
            {
                // An exact type match, not an is-check, so subclasses of CyveTorUser are still
                // created here.
                if (userSource.GetType() == typeof(CyveTorUser))
                {
                    // A missing record for a plain CyveTorUser source is reported as not found
                    // instead of being created.
                    throw new UserNotFoundException();
                }

                using var _profileCreateUser = Profiler.Task("CreateUser");

                // When the details are null, the name becomes empty and the email stays null.
                var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                existingUser = ServerUser.CreateNew(
                    userType: userSource.UserType,
                    userKey: userSource.UserKey,
                    username: userSource.Username ?? string.Empty,
                    name: userDetails?.Name ?? string.Empty,
                    email: userDetails?.Email
                );

                // At the license limit the new user is still saved, but in archived form.
                var userCanBeCreated = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                if (!userCanBeCreated)
                {
                    existingUser = existingUser.Archive();
                }

                // The result uses the instance SaveAsync returns rather than the unsaved one.
                existingUser = await _userDatabase.SaveAsync(existingUser, cancellationToken).ConfigureAwait(false);

                // The second argument is false on this creation path and true for an existing user
                // below.
                return new GetOrCreateUserResult(existingUser, false);
            }

            // A null source username compares as empty, so it matches a stored empty username and
            // no save happens. Only the username changes, while the name and key are passed back
            // as they are.
            if (existingUser.Username != (userSource.Username ?? string.Empty))
            {
                existingUser = await _userDatabase.SaveAsync(
                    existingUser.Update(userSource.Username ?? string.Empty, existingUser.Name, existingUser.UserKey),
                    cancellationToken
                ).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(existingUser, true);
        }
    }
}
