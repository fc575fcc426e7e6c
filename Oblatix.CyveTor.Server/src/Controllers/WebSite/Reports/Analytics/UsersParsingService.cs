/*
 * Turns request strings into team members and user IDs. A member without a user ID is taken to be
 * the current user. A user listed without an environment covers that user's environment-specific
 * entries, which are dropped.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class UsersParsingService
{
    private readonly IUserAccessor _userAccessor;

    public UsersParsingService(IUserAccessor userAccessor)
    {
        _userAccessor = userAccessor;
    }

    public TeamMember[] ParseTeamMembers(string[]? teamMembers)
    {
        if (teamMembers == null)
        {
            return Array.Empty<TeamMember>();
        }

        TeamMember[] parsedMembers = teamMembers.Select(ParseTeamMember)
                                                .ToArray();

        HashSet<int> userIdsWithoutDeviceName = parsedMembers.Where(tm => tm.EnvironmentId == null)
                                                             .Select(tm => tm.UserId)
                                                             .ToHashSet();

        // Example: (5, none), (5, A) and (7, B) reduce to (5, none) and (7, B); Distinct then
        // relies on TeamMember's equality.
        return parsedMembers.Where(tm => tm.EnvironmentId == null || !userIdsWithoutDeviceName.Contains(tm.UserId)).Distinct().ToArray();
    }

    private TeamMember ParseTeamMember(string teamMember)
    {
        TeamMember tm = TeamMember.Parse(teamMember);
        // A user ID of 0 counts as none given, so the member is rebuilt with the accessor's
        // current user ID and the same environment.
        if (tm.UserId != default)
        {
            return tm;
        }

        return new TeamMember(_userAccessor.User.UserId, tm.EnvironmentId);
    }

    public static int[] ParseUserIds(string? dataFromIds)
    {
        if (!string.IsNullOrEmpty(dataFromIds))
        {
            // Each comma-separated part must be an integer; an empty part, as in "1,,2", makes
            // Convert.ToInt32 throw FormatException.
            return dataFromIds.Split(',').Select(id => Convert.ToInt32(id)).ToArray();
        }
        return Array.Empty<int>();
    }
}
