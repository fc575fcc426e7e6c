/*
 * Narrows users to those the current user may see. Null ids mean all users and an empty array
 * means none. With multitenancy, only the current user is returned. Otherwise users are loaded
 * from the database and kept whole when the token grants ViewUsers, or else narrowed to the
 * current user plus the team members the current user is authorized to view.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;

    public VisibleUsersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker
    )
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(
        CancellationToken cancellationToken = default
    )
    {
        return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(
        int[] userIdsToCheck,
        CancellationToken cancellationToken = default
    )
    {
        // An empty array returns before the multitenancy branch, so it never yields the current
        // user.
        if (userIdsToCheck?.Length == 0) return [];
        if (_multitenancySettings.Enabled)
            return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                ? [_userAccessor.User]
                : [];

        // Asking only for oneself skips the database and the permission checks.
        if ((userIdsToCheck?.Length ?? 0) == 1 && userIdsToCheck?.SingleOrDefault() == _userAccessor.User.UserId)
            return [_userAccessor.User];

        var users = userIdsToCheck == null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            return users;

        var authorizedTeamMembers = await _teamMembersChecker
            .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken)
            .ConfigureAwait(false);

        // Example: requesting ids 3, 7 and 9 as user 3, with authorized team member 7, returns
        // users 3 and 7 if the database found them; 9 is dropped.
        var returnUserIds = authorizedTeamMembers
            .Select(tm => tm.UserId)
            .Append(_userAccessor.User.UserId)
            .ToHashSet();

        return users
            .Where(u => returnUserIds.Contains(u.UserId))
            .ToArray();
    }
}
