/*
 * Reads the team IDs that an authorization token grants for an operation, parsing each string
 * resource ID into an int set.
 */
using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Server.Teams;

public static class AuthorizationTokenTeamExtensions
{
    public static IReadOnlySet<int> GetAuthorizedTeamIds(this AuthorizationToken authorizationToken, Operation operation)
    {
        return authorizationToken.GetAuthorizedResourceIds(new ResourceTypeOperation(ResourceType.Team, operation)).Select(int.Parse).ToHashSet();
    }
}
