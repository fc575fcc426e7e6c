/*
 * Turns Active Directory team source details into an external team. It looks up the group and
 * keeps the server users that are Windows users whose key matches a group member's SID. It throws
 * when no Active Directory API was supplied and returns null when the group is not found.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Users;
using System.Linq;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

public class ActiveDirectoryExternalSourceTeamReader : IExternalSourceTeamReader
{
    private readonly IActiveDirectoryApi? _activeDirectoryApi;

    public ActiveDirectoryExternalSourceTeamReader(
        IActiveDirectoryApi? activeDirectoryApi = null)
    {
        _activeDirectoryApi = activeDirectoryApi;
    }

    public async Task<ExternalSourceTeam?> GetAsync(
        ReadOnlyJsonObject teamSourceDetails, IReadOnlyList<ServerUser> allUsers, CancellationToken cancellationToken)
    {
        if (_activeDirectoryApi is null)
        {
            throw new InvalidOperationException(
                "Active Directory API is not available.");
        }
        await TaskHelper.ForceYielding().ConfigureAwait(false);

        // Throws InvalidOperationException if the domain name or group SID is missing from the
        // details.
        var details = ActiveDirectoryTeamSourceDetails.Create(teamSourceDetails);

        cancellationToken.ThrowIfCancellationRequested();

        var group = _activeDirectoryApi.GetGroup(details.DomainName, details.GroupSid, true);
        if (group is null)
        {
            return null;
        }

        // The group's member SIDs go into a set so each user check below is a hash lookup.
        IReadOnlySet<string> userSids = group
            .Users
            .MustNotBeNull()
            .Select(a => a.Sid)
            .ToHashSet();

        // Both conditions are required, so a user with a matching key but another user type is
        // left out.
        IReadOnlySet<int> userIds = allUsers
            .Where(a => a.UserType == "Windows" && userSids.Contains(a.UserKey))
            .Select(a => a.UserId)
            .ToHashSet();

        // The display name appends the domain, so a group named Sales in domain corp gives "Sales
        // (corp)".
        return new ExternalSourceTeam(group.Name + $" ({details.DomainName})", userIds);
    }
}
