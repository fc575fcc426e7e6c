/*
 * Part of UserService covering bulk user resolution, license capacity checks, user locking and
 * cleanup of deleted users' references. Bulk resolution awaits GetOrCreateUserAsync for each
 * source in turn. Capacity compares the count of non-archived users with the license user limit.
 * Locking loads the user by type and key and saves it with a SHA-256 Base64 hash of its lock
 * secret. Cleanup loads users, including those marked as deleted, and passes each deleted one to
 * RemoveAllUserReferencesAsync.
 */
using Oblatix.CyveTor.Server.Users.V8.Importing.CsvFiles;
using Oblatix.CyveTor.Server.V2.Users.CsvFiles;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.CodeAnalysis;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.T;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        [CallCountTest(MaxCallCount = 9)]
        public async Task<ServerUser[]> GetOrCreateUsersAsync(
            IEnumerable<IUserSource> userSources,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");

            // Sources are awaited one after another, so the result keeps input order and a
            // duplicate source yields its own entry.
            var result = new List<ServerUser>();
            foreach (var user in userSources)
                result.Add((await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false)).ServerUser);

            return result.ToArray();
        }

        [CallCountTest(MaxCallCount = 3)]
        public async Task<bool> CanAddNewUsersAsync(
            CancellationToken cancellationToken)
        {
            var license = _licenseReader.Read();
            var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All with
                {
                    IncludeArchived = false,
                }, cancellationToken).ConfigureAwait(false);

            // Archived users are excluded from the count. Without a license the limit falls back
            // to 1: zero users gives 0 < 1, true, and one user gives false. With a limit of 10,
            // ten users gives false.
            return users.Length < (license?.Limits.UserCount ?? 1);
        }

        [CallCountTest(MaxCallCount = 4)]
        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.LockUserAsync");


            // The cast throws InvalidCastException for any source that is not a CyveTorUser,
            // before the secret is checked.
            var mtUser = (CyveTorUser)user;
            if (string.IsNullOrEmpty(mtUser.LockSecret))
                throw new ArgumentException("LockUser arguments are missing.");

            var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey), cancellationToken).ConfigureAwait(false);

            // SingleOrDefault throws if more than one stored user shares this type and key.
            var existingUser = users.SingleOrDefault();
            if (existingUser == null)
                return null;


            // Only the hash of the secret is passed to Lock; the null-forgiving operator rests on
            // the emptiness check above.
            var updatedUser = existingUser.Lock(mtUser.LockSecret!.ToSha256Base64());

            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }


        [CallCountTest(MaxCallCount = 5)]
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

            var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All with
                {
                    IncludeMarkedAsDeleted = true,
                }, cancellationToken).ConfigureAwait(false);

            // The query includes users marked as deleted, and this filter keeps only those with
            // Deleted set. Each is awaited in turn.
            foreach (var deletedUser in users.Where(a => a.Deleted))
                await RemoveAllUserReferencesAsync(deletedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
