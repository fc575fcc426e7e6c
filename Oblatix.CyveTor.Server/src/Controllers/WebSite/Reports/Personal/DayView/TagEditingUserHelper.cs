/*
 * Decides which users the current caller may edit tags for. GetUsersForTagEditingAsync loads
 * non-archived users. With global EditContent rights it returns everyone but the caller; otherwise
 * it returns members of the teams the token authorizes for EditContent. GetUserForTagEditingAsync
 * resolves one requested id against that list, and the extension method calls it purely as an
 * access check.
 */
using System.Security;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

public class TagEditingUserHelper
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly TeamDatabase _teamDatabase;

    public TagEditingUserHelper(IUserAccessor userAccessor, IUserDatabase userDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor, TeamDatabase teamDatabase)
    {
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _teamDatabase = teamDatabase;
    }

    public async Task<ServerUser> GetUserForTagEditingAsync(int? userId, CancellationToken cancellationToken)
    {
        // A null id or the caller's own id returns the caller at once, without any database or
        // team lookup.
        if (userId == null || userId == _userAccessor.User.UserId)
        {
            return _userAccessor.User;
        }

        var users = await GetUsersForTagEditingAsync(cancellationToken).ConfigureAwait(false);
        // An empty editable list means the caller has no rights over others, reported as a
        // SecurityException.
        if (users.Length == 0)
        {
            throw new SecurityException($"Unauthorized operation: {Operation.EditContent}");
        }

        // A non-empty list that lacks the requested id makes Single throw
        // InvalidOperationException, so that refusal surfaces as a different exception type.
        return users.Single(x => x.UserId == userId);
    }

    public async Task<ServerUser[]> GetUsersForTagEditingAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false },
            cancellationToken).ConfigureAwait(false);

        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditContent))
        {
            // The caller is left out here because GetUserForTagEditingAsync already handles the
            // caller's own id before reaching this list.
            return users.Where(u => u.UserId != _userAccessor.User.UserId).ToArray();
        }

        var teamIds = _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(Operation.EditContent);
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var teamMemberIds = teams
            .Where(t => teamIds.Contains(t.TeamId))
            .SelectMany(t => t.Members.Where(tm => tm.EnvironmentId == null).Select(m => m.UserId))
            .ToHashSet();

        return users
            .Where(u => teamMemberIds.Contains(u.UserId))
            .ToArray();
    }
}

public static class TagEditingUserHelperExtensions
{
    public static async Task AssertUserForTagEditingAsync(this TagEditingUserHelper tagEditingUserHelper, int? userId,
        CancellationToken cancellationToken)
    {
        // The returned user is discarded; only the exceptions thrown for refused ids matter.
        await tagEditingUserHelper.GetUserForTagEditingAsync(userId, cancellationToken);
    }
}
