/*
 * Recomputes every user's primary team from the team memberships that have no environment id. A
 * user keeps the current primary team while it is still eligible; otherwise the lowest eligible
 * team id is chosen, or none. A change is written only if the user, read again from the database,
 * still has the primary team seen at the start, so a change made in the meantime is left alone.
 */
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using IReadOnlySet = System.Collections.Generic.IReadOnlySet<int>;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public class PrimaryTeamUpdater
{
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly UserService _userService;

    public PrimaryTeamUpdater(TeamDatabase teamDatabase, IUserDatabase userDatabase, UserService userService)
    {
        _teamDatabase = teamDatabase;
        _userDatabase = userDatabase;
        _userService = userService;
    }

    public async Task UpdateAllAsync(CancellationToken cancellationToken = default)
    {
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var teamIdsByUserId = teams
            .SelectMany(t => t.Members, (team, member) => (team, member))
            .Where(tm => tm.member.EnvironmentId is null)
            .GroupBy(tm => tm.member.UserId, tm => tm.team.TeamId)
            .ToDictionary(g => g.Key, g => (IReadOnlySet<int>)g.ToHashSet());

        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        foreach (var user in users)
        {
            // Users with no eligible membership get an empty set, which leads to a null primary
            // team.
            var userPrimaryTeams = teamIdsByUserId.GetValueOrDefault(user.UserId, (IReadOnlySet<int>)ImmutableHashSet<int>.Empty);
            await UpdateUserAsync(
                    user: user,
                    teams: userPrimaryTeams,
                    cancellationToken: cancellationToken
                )
                .ConfigureAwait(false);
        }
    }

    private async Task UpdateUserAsync(ServerUser user, IReadOnlySet<int> teams, CancellationToken cancellationToken)
    {
        int? newUserPrimaryTeamId = user.PrimaryTeamId;
        if (user.PrimaryTeamId == null || !teams.Contains(user.PrimaryTeamId.Value))
        {
            // Example: current 5 with eligible {7, 3} gives 3, and an empty set gives null, since
            // the cast to int? keeps FirstOrDefault from returning 0.
            newUserPrimaryTeamId = teams.Order().Cast<int?>().FirstOrDefault();
        }

        // Nothing is written when the choice is unchanged, for example null with no eligible
        // teams.
        if (newUserPrimaryTeamId == user.PrimaryTeamId)
        {
            return;
        }

        var databaseUser = await _userDatabase.GetUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        if (databaseUser == null)
        {
            return;
        }

        if (databaseUser.PrimaryTeamId != user.PrimaryTeamId)
        {
            return;
        }

        await _userService.SetPrimaryTeamAsync(user.UserId, newUserPrimaryTeamId, cancellationToken)
            .ConfigureAwait(false);
    }
}
