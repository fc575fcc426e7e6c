/*
 * Turns an Active Directory group into a team. It reads the domain name and group SID from the
 * source details, fetches the group, and maps member SIDs to the ids of known Windows users. It
 * returns null when the group is not found and throws when no directory API was supplied.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

public class ActiveDirectoryExternalSourceTeamReader : IExternalSourceTeamReader
{
    private readonly IActiveDirectoryApi? _activeDirectoryApi;
    
    public ActiveDirectoryExternalSourceTeamReader(IActiveDirectoryApi? activeDirectoryApi = null)
    {
        _activeDirectoryApi = activeDirectoryApi;
    }
    
    public async Task<ExternalSourceTeam?> GetAsync(
        ReadOnlyJsonObject teamSourceDetails,
        IReadOnlyList<ServerUser> allUsers,
        CancellationToken cancellationToken)
    {
        if (_activeDirectoryApi == null)
        {
            throw new InvalidOperationException("Active Directory API is not available.");
        }
        
        await TaskHelper.ForceYielding().ConfigureAwait(false);

        var details = ActiveDirectoryTeamSourceDetails.Create(teamSourceDetails);

        cancellationToken.ThrowIfCancellationRequested();
        
        var group = _activeDirectoryApi.GetGroup(details.DomainName, details.GroupSid, true);

        if (group == null)
        {
            return null;
        }
        
        // Collects member SIDs into a set for constant-time lookups below.
        var userSids = group
                .Users.MustNotBeNull(
                    "group\r\n            .Users"
                )
                .Select(user => user.Sid)
                .ToHashSet();

        // Only users of type "Windows" whose UserKey equals a member SID are kept; members the
        // server does not know are dropped.
        var userIds = allUsers
            .Where(u => u.UserType == "Windows" && userSids.Contains(u.UserKey))
            .Select(u => u.UserId)
            .ToHashSet();

        // Names the team by group and domain, for example "Admins (corp)".
        return new ExternalSourceTeam($"{group.Name} ({details.DomainName})", userIds);
    }
}
