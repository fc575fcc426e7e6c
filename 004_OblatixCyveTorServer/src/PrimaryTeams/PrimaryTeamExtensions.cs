/*
 * A team can be a user's primary team only when that user is a member of it with no EnvironmentId.
 */
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    public static bool CanBePrimaryTeamForUser(this Team team, int userId) =>
        team.Members.Any(a => a.UserId == userId && a.EnvironmentId is null);
}
