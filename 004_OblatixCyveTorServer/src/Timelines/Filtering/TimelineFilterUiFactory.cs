/*
 * Turns UI team and user selections into a set of timeline filters. Both public overloads reduce
 * their user input to TimelineFilterUser entries, either from raw int IDs or from strings holding
 * a user ID, optionally followed by ';' and an environment ID. They hand these to one private
 * builder. It returns null when nothing is selected, a team-only filter when no users are given,
 * and otherwise one filter per user carrying the team ID.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Timelines.Filtering;

/// <summary> This class translates UI inputs to proper timeline filters </summary>
public static class TimelineFilterUiFactory
{
    public static IReadOnlySet<TimelineFilter>? CreateTimelineFilters(int? teamId = null, int[]? userIds = null)
    {
        return CreateTimelineFilters(teamId, userIds?.Select(x => new TimelineFilterUser(x, null)).ToArray());
    }

    public static IReadOnlySet<TimelineFilter>? CreateTimelineFilters(int? teamId = null, string[]? users = null)
    {
        return CreateTimelineFilters(teamId, TimelineFilterUser.Parse(users)?.ToArray());
    }

    private static IReadOnlySet<TimelineFilter>? CreateTimelineFilters(int? teamId = null, TimelineFilterUser[]? users = null)
    {
        var usersExist = users is not null && users.Any();
        // Null means no filtering. An empty user list counts as no users, also when every string
        // failed to parse.
        if (teamId is null && !usersExist)
        {
            return null;
        }

        IEnumerable<TimelineFilter> FilterEnumerable()
        {
            if (teamId is not null && !usersExist)
            {
                yield return new TimelineFilter(teamId.Value, null, null);
            }
            else
            {
                // users is non-null here, because reaching this branch without users would have
                // returned null above. Example: team 5 with users 7 and 8 gives {(5, 7, null), (5,
                // 8, null)}.
                foreach (var (userId, environmentId) in users!)
                {
                    yield return new TimelineFilter(teamId, userId, environmentId);
                }
            }
        }

        // The hash set collapses duplicate filters as TimelineFilter equality defines them.
        return FilterEnumerable().ToHashSet();
    }

    private record TimelineFilterUser(int UserId, string? EnvironmentId)
        {
            public static IEnumerable<TimelineFilterUser>? Parse(IEnumerable<string>? users)
            {
                if (users is null)
                {
                    return null;
                }
                return users.Select(s =>
                {
                    // Strings that fail to parse are dropped rather than failing the whole
                    // request.
                    if (!TryParse(s, out var filter))
                    {
                        return null;
                    }
                    return (TimelineFilterUser)filter!;
                }).WhereNotNull().ToList();
            }

            private static bool TryParse(string? filterString, out TimelineFilterUser? filter)
            {
                if (string.IsNullOrEmpty(filterString))
                {
                    filter = null;
                    return false;
                }

                if (filterString.Contains(";"))
                {
                    var split = filterString.SplitFirst(";");
                    if (int.TryParse(split.Item1, out var userId))
                    {
                        filter = new TimelineFilterUser(userId, split.Item2.IsNullOrEmpty() ? null : split.Item2);
                        return true;
                    }
                    
                    filter = null;
                    return false;
                }
                
                if (int.TryParse(filterString, out var userId2))
                {
                    filter = new TimelineFilterUser(userId2, null);
                    return true;
                }

                filter = null;
                return false;
            }
        }
    }
