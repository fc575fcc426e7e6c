/*
 * Turns the token's authorized team resource ids for one operation into a set of integer team ids;
 * a non-numeric id makes int.Parse throw.
 */
using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Server.Teams;

public static class AuthorizationTokenTeamExtensions
{
    public static IReadOnlySet<int> GetAuthorizedTeamIds(this AuthorizationToken authorizationToken, Operation operation)
    {
        return authorizationToken.
            GetAuthorizedResourceIds(new ResourceTypeOperation(ResourceType.Team, operation))
            .Select(int.Parse)
            .ToHashSet();
    }
}
