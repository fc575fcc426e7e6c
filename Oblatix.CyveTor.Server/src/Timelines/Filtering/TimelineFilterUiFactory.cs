/*
 * Turns UI team and user selections into a set of TimelineFilter values, or null when nothing
 * usable is selected. Users arrive either as int ids or as strings parsed into a user id and an
 * optional environment id, and unparsable strings are dropped. A team alone yields one team-only
 * filter; otherwise each user yields a filter carrying the team id (possibly null), the user id
 * and the environment id.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Timelines.Filtering;

public static class TimelineFilterUiFactory
{
    public static IReadOnlySet<TimelineFilter>? CreateTimelineFilters(int? teamId = null, int[]? userIds = null)
    {
        return CreateTimelineFilters(teamId, userIds?.Select(userId => new TimelineFilterUser(userId, null)).ToArray());
    }
    
    public static IReadOnlySet<TimelineFilter>? CreateTimelineFilters(int? teamId = null, string[]? users = null)
    {
        return CreateTimelineFilters(teamId, TimelineFilterUser.Parse(users)?.ToArray());
    }

    private static IReadOnlySet<TimelineFilter>? CreateTimelineFilters(int? teamId = null, TimelineFilterUser[]? users = null)
    {
        // An empty or entirely unparsable user list counts as no users, so with no team the result
        // is null rather than an empty set.
        var usersExist = users is { Length: > 0 };
        if (!teamId.HasValue && !usersExist)
        {
            return null;
        }
        
        IEnumerable<TimelineFilter> Yield()
        {
            if (teamId.HasValue && !usersExist)
            {
                yield return new TimelineFilter(teamId.Value, null, null);
                yield break;
            }
            
            // Users are non-empty here: had usersExist been false, teamId must have been set,
            // which was handled above.
            foreach (var user in users!)
            {
                yield return new TimelineFilter(teamId, user.UserId, user.EnvironmentId);
            }
        }

        // The set is built eagerly, so the local iterator runs once and equal filters are kept
        // once.
        return Yield().ToHashSet();
    }
    
    private record TimelineFilterUser(int UserId, string? EnvironmentId)
    {
        public static IEnumerable<TimelineFilterUser>? Parse(IEnumerable<string>? users)
        {
            // Entries that fail TryParse are dropped; a null input stays null, which the caller
            // passes on as no users.
            return users?.Select(u => TryParse(u, out var user) ? user : null).WhereNotNull().ToList();
        }

        private static bool TryParse(string? value, out TimelineFilterUser? user)
        {
            if (string.IsNullOrEmpty(value))
            {
                user = null;
                return false;
            }
            
            // Example: for "7;dev", Item1 "7" becomes user 7 with environment "dev"; an empty
            // Item2 gives a null environment, and a non-int Item1 rejects the entry.
            if (value.Contains(';'))
            {
                var parts = value.SplitFirst(";");
                if (int.TryParse(parts.Item1, out var userId))
                {
                    user = new TimelineFilterUser(userId, parts.Item2.IsNullOrEmpty() ? null : parts.Item2);
                    return true;
                }

                user = null;
                return false;
            }
            else
            {
                // Example: "7" becomes user 7 with no environment, while "abc" is rejected.
                if (int.TryParse(value, out var userId))
                {
                    user = new TimelineFilterUser(userId, null);
                    return true;
                }
                
                user = null;
                return false;

            }
        }
    }
}
