/*
 * Groups items by their user's primary team, resolving the team id through a lookup table. Items
 * with no user, no primary team id, or an id missing from the table are dropped rather than
 * grouped under a null key.
 */
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, ServerUser?> getUser,
        IReadOnlyDictionary<int, Team> teamById) =>
        source
            .GroupByPrimaryTeam(a =>
            {
                var user = getUser(a);
                // A PrimaryTeamId absent from teamById yields null too, so that item is filtered
                // out by the overload below.
                return user is { PrimaryTeamId: not null }
                    ? teamById.GetValueOrDefault(user.PrimaryTeamId.Value)
                    : null;
            });

    /// <summary>
    /// Nulls are removed before GroupBy, so the null-forgiving key is always a real team; teams are
    /// compared with their default equality.
    /// </summary>
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, Team?> getPrimaryTeam) =>
        source
            .Select(a => new
            {
                Item = a,
                Team = getPrimaryTeam(a)
            })
            .Where(a => a.Team is not null)
            .GroupBy(a => a.Team!, a => a.Item);
}
