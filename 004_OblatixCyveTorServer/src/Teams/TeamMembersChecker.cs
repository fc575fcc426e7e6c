/*
 * Collects the members of every team that the current authorization token grants for an operation,
 * by matching the token's team IDs against all teams in the team database.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Teams;

public class TeamMembersChecker
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly TeamDatabase _teamDatabase;

    public TeamMembersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, TeamDatabase teamDatabase)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _teamDatabase = teamDatabase;
    }

    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("TeamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync", null);
        
        var authorizedTeamIds = _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(operation);
        // Returns early without reading the team database when the token grants no team.
        if (authorizedTeamIds.Count == 0)
        {
            return Array.Empty<TeamMember>();
        }
        
        var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Distinct drops members shared by several authorized teams, as TeamMember equality
        // decides; granted IDs of teams that no longer exist match nothing.
        return allTeams.Where(a => authorizedTeamIds.Contains(a.TeamId)).SelectMany(a => a.Members).Distinct().ToArray();
    }
}
