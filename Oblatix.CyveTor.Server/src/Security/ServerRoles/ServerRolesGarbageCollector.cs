/*
 * Removes role memberships held on teams that no longer exist. It loads every membership and keeps
 * those on Team resources whose numeric id is missing from currentTeamIds. It then removes them
 * with one RemoveMembersAsync call, and so one transaction, per role and team.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public class ServerRolesGarbageCollector
{
    private readonly ServerRoleDatabase _serverRoleDatabase;

    public ServerRolesGarbageCollector(ServerRoleDatabase serverRoleDatabase)
    {
        _serverRoleDatabase = serverRoleDatabase;
    }

    public async Task CollectGarbage(IReadOnlySet<int> currentTeamIds, CancellationToken cancellationToken)
    {
        var serverRoleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false);
        var members = serverRoleMembers
            .Where(member => member.ResourceRoleKey.ResourceKey.Type == ResourceType.Team)
            .Where(member => !currentTeamIds.Contains(int.Parse(member.ResourceRoleKey.ResourceKey.Id)))
            .ToArray();

        // Example: with currentTeamIds {1, 2}, members 10 and 11 holding role 2 on team 3 form one
        // group and one call removing [10, 11].
        var membersPerResourceRole = members
            .GroupBy(member => member.ResourceRoleKey);

        foreach (var resourceRoleKeyMembers in membersPerResourceRole)
        {
            await _serverRoleDatabase.RemoveMembersAsync(resourceRoleKeyMembers.Key, cancellationToken, resourceRoleKeyMembers.Select(t => t.MemberId).ToArray()).ConfigureAwait(false);
        }
    }
}
