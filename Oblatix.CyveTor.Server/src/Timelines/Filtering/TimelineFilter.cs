/*
 * Builds predicates over timelines in two ways. One asks the helper which timelines the current
 * user may reach for an operation and matches their keys. The other resolves a set of filter
 * records, through the user and team databases where a team is given, into owner ids, environment
 * ids or owner-and-environment pairs. A timeline matches if it fits any of these. When nothing is
 * collected, either method returns the shared TimelineFilters.NoTimelines predicate.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Security;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server.Timelines.Filtering;

/// <summary>
/// A null TeamId makes UserId and EnvironmentId match directly; a UserId of 0 is replaced by the
/// current user's id.
/// </summary>
public record TimelineFilter(int? TeamId, int? UserId, string? EnvironmentId);

public class TimelineFilterFactory
{
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly ITimelineService _timelineService;
    private readonly IUserAccessor _userAccessor;
    private readonly TimelineServiceHelper _timelineServiceHelper;

    public TimelineFilterFactory(
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase,
        ITimelineService timelineService,
        IUserAccessor userAccessor,
        TimelineServiceHelper timelineServiceHelper)
    {
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _timelineService = timelineService;
        _userAccessor = userAccessor;
        _timelineServiceHelper = timelineServiceHelper;
    }

    /// <summary>
    /// The predicate holds a snapshot of the authorized keys taken now, so later authorization
    /// changes do not affect it.
    /// </summary>
    public async Task<Func<Timeline, bool>> CreateForOperationAsync(
        Operation operation = Operation.ViewTimelines, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("TimelineFilterFuncFactory.CreateForOperationAsync");

        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var authorizedTimelines = await _timelineServiceHelper
            .GetAuthorizedTimelinesAsync(timelines, operation, cancellationToken).ConfigureAwait(false);

        if (!authorizedTimelines.Any())
        {
            return TimelineFilters.NoTimelines;
        }

        var filterTimelineKeys = authorizedTimelines.Select(t => t.TimelineKey).ToHashSet();
        return t => filterTimelineKeys.Contains(t.TimelineKey);
    }

    public async Task<Func<Timeline, bool>> CreateForTimelineFiltersAsync(
        IReadOnlySet<TimelineFilter> timelineFilters, bool checkPrimaryTeamOnly, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("TimelineFilterFuncFactory.CreateForTimelineFiltersAsync");

        // Each set stays null until AddUser first needs it; a null set means that kind of match is
        // off.
        HashSet<int>? userIds = null;
        HashSet<string>? environmentIds = null;
        HashSet<UserEnvironment>? userEnvironments = null;

        // Loaded at most once per call through ??=, and only if a team filter needs them.
        Dictionary<int, Team>? teams = null;
        Dictionary<int, IReadOnlySet<int>>? userIdsByPrimaryTeamId = null;

        // Decides the kind of match: a user with an environment must match both; a user alone
        // matches any environment; an environment alone matches any owner.
        void AddUser(int? userId, string? environmentId)
        {
            if (userId != null && environmentId != null)
            {
                userEnvironments ??= new HashSet<UserEnvironment>(UserEnvironmentComparer.Instance);
                userEnvironments.Add(new UserEnvironment(userId.Value, environmentId));
            }
            else if (userId != null)
            {
                userIds ??= new HashSet<int>();
                userIds.Add(userId.Value);
            }
            else if (environmentId != null)
            {
                // The case when both are null is not possible because the timelines are owned.
                environmentIds ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                environmentIds.Add(environmentId);
            }
        }

        // The null-forgiving User! assumes a signed-in user whenever some filter has UserId 0.
        foreach (var timelineFilter in timelineFilters.Select(tf =>
            // The user can always view their own timelines, so use the current user ID.
            tf.UserId == 0 ? tf with { UserId = _userAccessor.User!.UserId } : tf))
        {
            if (timelineFilter.TeamId == null)
            {
                AddUser(timelineFilter.UserId, timelineFilter.EnvironmentId);
            }
            else if (checkPrimaryTeamOnly)
            {
                // Shared access is not supported by the DayViewQueryRepository ATM.
                if (timelineFilter.EnvironmentId == null)
                {
                    // In primary-team mode a filter with an environment adds nothing, and users
                    // without a primary team never count. Example: users 1 and 2 with primary team
                    // 5 and filter (5, 2, null) add only user 2, matched in any environment.
                    userIdsByPrimaryTeamId ??= (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                        .Where(u => u.PrimaryTeamId != null)
                        .GroupBy(u => u.PrimaryTeamId!.Value)
                        .ToDictionary(g => g.Key, g => (IReadOnlySet<int>)g.Select(u => u.UserId).ToHashSet());

                    // An unknown team id adds nothing.
                    if (userIdsByPrimaryTeamId.TryGetValue(timelineFilter.TeamId.Value, out var userIds2))
                    {
                        // Include only the specified user if specified.
                        var filteredUserIds = userIds2
                            .Where(userId => timelineFilter.UserId == null || userId == timelineFilter.UserId);

                        foreach (var userId in filteredUserIds)
                        {
                            AddUser(userId, null);
                        }
                    }
                }
            }
            else
            {
                // Otherwise team membership is used, and each matching member's own user and
                // environment go to AddUser.
                teams ??= (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                    .ToDictionary(t => t.TeamId);

                // Environments compare ignoring case, as the sets built in AddUser do.
                if (teams.TryGetValue(timelineFilter.TeamId.Value, out var team))
                {
                    // Include only the specified user and/or environment if specified.
                    var filteredMembers = team.Members.Where(m =>
                        (timelineFilter.UserId == null || m.UserId == timelineFilter.UserId)
                        && (timelineFilter.EnvironmentId == null
                        || timelineFilter.EnvironmentId.Equals(m.EnvironmentId, StringComparison.OrdinalIgnoreCase)));

                    foreach (var teamMember in filteredMembers)
                    {
                        AddUser(teamMember.UserId, teamMember.EnvironmentId);
                    }
                }
            }
        }

        // No filter resolved to anything, so nothing is matched rather than everything.
        if (userIds == null && environmentIds == null && userEnvironments == null)
        {
            return TimelineFilters.NoTimelines;
        }

        // `?.` with `== true` turns a null set into a non-match instead of an error.
        return t => userIds?.Contains(t.OwnerId) == true
            || environmentIds?.Contains(t.EnvironmentId) == true
            || userEnvironments?.Contains(new UserEnvironment(t.OwnerId, t.EnvironmentId)) == true;
    }

    private record UserEnvironment(int UserId, string EnvironmentId);

    /// <summary>
    /// Record equality would compare EnvironmentId case-sensitively; this makes (7, "Prod") and (7,
    /// "prod") the same pair.
    /// </summary>
    private class UserEnvironmentComparer : IEqualityComparer<UserEnvironment>
    {
        public static readonly UserEnvironmentComparer Instance = new();

        public bool Equals(UserEnvironment? x, UserEnvironment? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            if (x.GetType() != y.GetType()) return false;
            return x.UserId == y.UserId && StringComparer.OrdinalIgnoreCase.Equals(x.EnvironmentId, y.EnvironmentId);
        }

        public int GetHashCode(UserEnvironment obj)
        {
            // Hashes the environment with the same ignore-case comparer, so pairs that Equals
            // treats as equal always hash alike.
            return HashCode.Combine(obj.UserId, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.EnvironmentId));
        }
    }
}
