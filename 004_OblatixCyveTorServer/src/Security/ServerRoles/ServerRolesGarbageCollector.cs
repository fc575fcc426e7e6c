/*
 * Removes role memberships on teams that are no longer current. It loads every membership and
 * keeps those whose resource is a team whose parsed id is missing from currentTeamIds. It then
 * calls RemoveMembersAsync once per role key, so each group commits separately and may raise its
 * own update event.
 */
namespace Oblatix.CyveTor.Server.Security.ServerRoles {
    public class ServerRolesGarbageCollector {
        private readonly ServerRoleDatabase _serverRoleDatabase;

        public ServerRolesGarbageCollector(ServerRoleDatabase serverRoleDatabase) {
            _serverRoleDatabase = serverRoleDatabase;
        }

        public async Task CollectGarbage(IReadOnlySet<int> currentTeamIds, CancellationToken cancellationToken) {
            var items = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false);
            var toRemove = items.Where(a => a.ResourceRoleKey.ResourceKey.Type == ResourceType.Team && !currentTeamIds.Contains(int.Parse(a.ResourceRoleKey.ResourceKey.Id))).ToArray();

            foreach (var group in toRemove.GroupBy(a => a.ResourceRoleKey)) {
                await _serverRoleDatabase.RemoveMembersAsync(group.Key, cancellationToken, group.Select(a => a.MemberId).ToArray()).ConfigureAwait(false);
            }
        }
    }
}
