namespace Oblatix.CyveTor.Shared.Teams;

public static class TeamMemberExtensions
{
    /// <summary>
    /// Drops repeats, and device members of users that are also members with all their devices.
    /// </summary>
    public static IEnumerable<TeamMember> RemoveRedundantTeamMembers(this IEnumerable<TeamMember> teamMembers)
    {
        var members = teamMembers.Distinct().ToArray();
        var usersWithAllDevices = members.Where(m => m.EnvironmentId == null).Select(m => m.UserId).ToHashSet();
        return members.Where(m => m.EnvironmentId == null || !usersWithAllDevices.Contains(m.UserId));
    }
}
