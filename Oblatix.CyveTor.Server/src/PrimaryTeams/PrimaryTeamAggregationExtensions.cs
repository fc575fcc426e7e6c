/*
 * Groups items by their user's primary team, dropping items whose user is null, has no primary
 * team id, or has an id missing from teamById. The first overload looks the team up in the
 * dictionary and delegates to the second, which groups lazily using Team's own equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, ServerUser> getUser,
        IReadOnlyDictionary<int, Team> teamById)
    {
        return source.GroupByPrimaryTeam(item =>
        {
            var user = getUser(item);
            if (user?.PrimaryTeamId is not null)
            {
                return teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
            }

            return null;
        });
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, Team?> getPrimaryTeam)
    {
        return source
            .Select(item => new { Item = item, Team = getPrimaryTeam(item) })
            .Where(x => x.Team is not null)
            .GroupBy(x => x.Team!, x => x.Item);
    }
}
