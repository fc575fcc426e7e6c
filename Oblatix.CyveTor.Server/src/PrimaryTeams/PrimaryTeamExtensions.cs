/*
 * A team can be a user's primary team only when the user belongs to it through a membership with
 * no environment id.
 */
using System.Linq;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    public static bool CanBePrimaryTeamForUser(this Team team, int userId)
    {
        return team.Members
            .Any(tm => tm.UserId == userId
                       && tm.EnvironmentId == null);
    }
}
