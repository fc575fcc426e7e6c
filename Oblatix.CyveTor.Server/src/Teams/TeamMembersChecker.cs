/*
 * Collects the members of every team the current user's authorization token grants the given
 * operation on, reading team data from the team database.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Teams;

public class TeamMembersChecker
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly TeamDatabase _teamDatabase;

    public TeamMembersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        TeamDatabase teamDatabase)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _teamDatabase = teamDatabase;
    }

    /// <summary> Gets team members of teams that current user has Operation authorization for </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(
        Operation operation,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();
        var authorizedTeamIds = _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(operation);
        // With no authorized teams the result is empty and the team database is not read.
        if (authorizedTeamIds.Count == 0)
        {
            return [];
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Authorized ids with no matching team are skipped; Distinct keeps one entry for a member
        // listed in several authorized teams, by TeamMember equality.
        return teams
            .Where(t => authorizedTeamIds.Contains(t.TeamId))
            .SelectMany(t => t.Members)
            .Distinct()
            .ToArray();
    }
}
