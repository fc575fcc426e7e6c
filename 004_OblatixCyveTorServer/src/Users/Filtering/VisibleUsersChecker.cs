/*
 * Decides which users the current caller may see, either among given ids or, when null is passed,
 * among all users. In multitenant mode, and when the only id requested is the caller's own, the
 * caller is returned without a database query. In other cases, users are loaded and either kept in
 * full, when the token grants ViewUsers, or filtered down to team members the caller may view plus
 * the caller.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users.Filtering;
using Oblatix.CyveTor.Shared.Users;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users.Filtering
{
    public class VisibleUsersChecker
    {
        private readonly IUserAccessor _userAccessor;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly TeamMembersChecker _teamMembersChecker;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public VisibleUsersChecker(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IUserAccessor userAccessor,
            IUserDatabase userDatabase,
            IMultitenancySettings multitenancySettings,
            TeamMembersChecker teamMembersChecker)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userAccessor = userAccessor;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _teamMembersChecker = teamMembersChecker;
        }

        public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            var result = await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
            return result;
        }

        public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck, CancellationToken cancellationToken = default)
        {
            // Null means no filter and is handled differently from an empty array, which returns
            // at once with no users.
            if (userIdsToCheck?.Length == 0)
            {
                return new ServerUser[0];
            }

            if (_multitenancySettings.Enabled)
            {
                // Only the caller can ever be visible here. For example, ids [5, 9] with caller 9
                // yield just the caller, and ids [5] yield an empty array.
                return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId) ? [_userAccessor.User] : [];
            }

            if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
            {
                return [_userAccessor.User];
            }
            var users = userIdsToCheck == null ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false) : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);
            // Token-level ViewUsers permission returns every loaded user, without any team
            // filtering.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            {
                return users;
            }

            var otherTeamMembersCurrentUserCanView = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
            // The caller's own id is always added, so a caller without ViewUsers still sees
            // themselves if they were among the loaded users.
            var returnUserIds = otherTeamMembersCurrentUserCanView.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
            return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
        }
    }
}
