/*
 * Handles user-side cleanup inside the partial UserService. Delete marks a user deleted in the
 * user database and then strips that user's references. ForgetPasswordAsync stores a
 * password-reset secret and date on an unlocked user. UpdateCustomWorkTimeAsync removes custom
 * work-time entries naming a user from the global app settings. DeleteUserTimelinesAsync deletes
 * every timeline the user owns.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Extensions;
using Oblatix.CyveTor.Server.Files;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Organizations;
using Oblatix.CyveTor.Server.ReportGenerator;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http.Requests;
using Oblatix.CyveTor.Shared.Login;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Organizations;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task Delete(int userId, CancellationToken cancellationToken = new CancellationToken())
        {
            using var t = Profiler.Task("UserService.Delete");

            // The lookup is by id only. A missing user, or one already marked deleted, returns
            // early, so calling Delete twice does no further work.
            ServerUser[] resultUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            ServerUser user = resultUsers.SingleOrDefault();
            if (user == null || user.Deleted)
            {
                return;
            }

            // References are removed only after the deleted state is saved, and they are removed
            // using the saved root rather than the in-memory copy.
            var root = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

            await RemoveAllUserReferencesAsync(root, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser> ForgetPasswordAsync(Shared.Users.CyveTorUser cyveTorUser, CancellationToken cancellationToken = new CancellationToken())
        {
            using var t = Profiler.Task("UserService.ForgetPasswordAsync");

            // Both the secret and the date are required. If either is missing, the method throws
            // before any database access.
            if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || !cyveTorUser.PasswordResetDate.HasValue)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            // An unknown user, or one with a non-empty LockSecret, yields null rather than an
            // exception, so callers must check for null.
            if (user == null || !string.IsNullOrEmpty(user.LockSecret))
            {
                return null;
            }
            var saved = await _userDatabase.SaveAsync(user.ForgetPassword(cyveTorUser.PasswordResetSecret.Plain(), cyveTorUser.PasswordResetDate.Value), cancellationToken).ConfigureAwait(false);

            return saved;
        }

        public async Task UpdateCustomWorkTimeAsync(int userId, CancellationToken cancellationToken = new CancellationToken())
        {
            // With OpenIdConnect and multitenancy both enabled, the updater comes from
            // GetUpdaterAsync. Otherwise the global-scope updater is used. Both calls ignore the
            // method's token, so only the commit can be cancelled.
            IGlobalAppSettingsSnapshot snapshot = _globalAppSettings.GetSnapshot(notifyMigrationRequired: false);

            using IGlobalAppSettingsUpdater updater =
                snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled()
                    ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                    : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            var customUserWorkTimeSettings = updater.GetWorkTimeCustomWorkTime();
            // ToArray materialises the matches before RemoveRange changes the list they come from.
            // An entry is removed whole, even when it also lists other users.
            var customUserWorkTimeSettingsForUser = customUserWorkTimeSettings
                .Where(it => it.UserIds.Contains(userId))
                .ToArray();
            // Settings are committed only when at least one entry matched.
            if (customUserWorkTimeSettingsForUser.Any())
            {
                customUserWorkTimeSettings.RemoveRange(customUserWorkTimeSettingsForUser);
                updater.SetWorkTimeCustomWorkTime(customUserWorkTimeSettings);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // Every timeline is fetched and filtered here by OwnerId. Matching timelines are then
            // deleted one at a time with reason "DeleteUser".
            Timeline[] timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            foreach (Timeline timeline in timelines.Where(it => it.OwnerId == userId))
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
