/*
 * Removes a user and the data tied to that user id from many stores, deleting the user record
 * itself only at the very end. The first group of deletions runs while a user context scope built
 * for this user is open, including the multitenant-only deletes of tenant-wide leave types, tag
 * lists and assignments. Team membership, work time settings, screenshots, user app settings and
 * single-organisation assignments are handled after that scope is disposed.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService {
    private async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken) {
        using IDisposable profile = Profiler.Task("UserService.RemoveAllUserReferences");
        // The context carries the user, no authorization token and the user's settings scope. The
        // tenant-wide delete calls below take no tenant argument and run while this scope is open.
        using (IDisposable scope = _userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId)))) {
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // Each annual leave whose assigned-quota list contains the user is deleted as a whole,
            // even if other users are in the list. ToArray fills the list before any delete runs,
            // and the deletes pass CancellationToken.None, so the caller's token does not stop
            // this loop once it starts.
            foreach (AnnualLeave annualLeave in (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                         .Where(p => p.UserIdsWithAssignedQuota.Contains(user.UserId)).ToArray())
                await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
            // With multitenancy, leave types, tag lists and all assignments of the user's tenant
            // are cleared here. On single-organisation installs only this user's assignments are
            // removed, further down.
            if (_multitenancySettings.Enabled) {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                using (AssignmentUpdater assignments = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false)) {
                    assignments.DeleteAll();
                    await assignments.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Only teams that list the user as a member are saved again, with that member removed. All
        // other teams are left unchanged.
        foreach (Team team in await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)) {
            if (team.Members.Any(m => m.UserId == user.UserId))
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
        }

        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        // The updater is scoped to ("User", user id). Every root key is deleted and the user's
        // email report entries are collected before a single commit.
        IGlobalAppSettingsUpdater appSettingsUpdater =
            await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], null, cancellationToken).ConfigureAwait(false);
        using (appSettingsUpdater) {
            foreach (string rootKey in appSettingsUpdater.GetAllRootKeys())
                appSettingsUpdater.Delete(rootKey);
            appSettingsUpdater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
            await appSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // This is the other side of the multitenancy branch above, so exactly one of the two
        // assignment deletions runs. Here only the assignments whose UserId matches are removed.
        if (!_multitenancySettings.Enabled) {
            using AssignmentUpdater assignments = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            assignments.DeleteRange(a => a.UserId == user.UserId);
            await assignments.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The user record goes last, so if any earlier step throws, the user still exists.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
