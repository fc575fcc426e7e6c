/*
 * Lists the members of an Active Directory group for the team administration UI, with the members
 * who also have a CyveTor user account placed first. The handler loads every CyveTor user, looks
 * up the group, and keys both the users and the group members by SID so that the two lists can be
 * matched.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

public record GetActiveDirectoryUsersForGroupResponse(
    ActiveDirectoryUserModel[] ActiveDirectoryUsers);

public record ActiveDirectoryUserModel(
    string Name,
    string Sid);

public class GetActiveDirectoryUsersForGroupRequestHandler(
    IActiveDirectoryApi activeDirectoryApi,
    IUserDatabase userDatabase)
    : IRequestHandler<GetActiveDirectoryUsersForGroupRequest, GetActiveDirectoryUsersForGroupResponse>
{
    public async Task<GetActiveDirectoryUsersForGroupResponse> Handle(GetActiveDirectoryUsersForGroupRequest request,
        CancellationToken cancellationToken)
    {
        // First get all cyvetor users
        ServerUser[] users = await userDatabase
            .GetAllUsersAsync(cancellationToken)
            .ConfigureAwait(false);

        // Keyed by UserKey, which is compared with AD SIDs below; ToDictionary throws if two users
        // share a key.
        IReadOnlyDictionary<string, ServerUser> allUsers = users.ToDictionary(c => c.UserKey);

        ActiveDirectoryGroup? group = activeDirectoryApi.GetGroup(request.DomainName, request.GroupSid, true);
        ActiveDirectoryUserModel[] adUsers = [];
        // A missing group and a group with no members both give an empty array rather than an
        // error.
        if (group?.Users == null || group.Users.Count == 0)
        {
            return new GetActiveDirectoryUsersForGroupResponse(adUsers);
        }

        var existingAdUsers = group.Users
            .Where(c => allUsers.ContainsKey(c.Sid))
            .OrderBy(u => u.Name)
            .Select(u => u.Sid)
            .ToHashSet();

        // Gives each matched SID a rank so that matched members sort ahead of the rest.
        Dictionary<string, int> indexMap = existingAdUsers
            .Select((sid, index) => new
            {
                sid, index
            })
            .ToDictionary(
                x => x.sid,
                x => x.index);

        // Unmatched members get int.MaxValue and then sort by name. For example, Bob and Cid have
        // accounts but Ann does not, so the order is Bob, Cid, Ann.
        adUsers = group.Users
            .OrderBy(s => indexMap.GetValueOrDefault(s.Sid, int.MaxValue))
            .ThenBy(c => c.Name)
            .Select(u => new ActiveDirectoryUserModel(u.Name, u.Sid))
            .ToArray();

        return new GetActiveDirectoryUsersForGroupResponse(adUsers);
    }
}
