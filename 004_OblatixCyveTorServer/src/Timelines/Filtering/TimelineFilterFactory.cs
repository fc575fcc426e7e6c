/*
 * Builds timeline predicates from two sources: the timelines the current user is authorized for
 * under an operation, and a set of team, user and environment filters. The authorization path
 * loads every timeline, keeps the authorized ones and tests membership by TimelineKey. The filter
 * path resolves each filter into three lookup sets: user ids, environment ids and user–environment
 * pairs. It loads users or teams lazily, at most once per call, and the returned predicate accepts
 * a timeline that matches any set. Both paths return the shared NoTimelines delegate when nothing
 * can match, and callers compare against it by reference.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Timelines.Filtering
{
    public class TimelineFilterFactory
    {
        readonly IUserDatabase _userDatabase;
        readonly TeamDatabase _teamDatabase;
        readonly ITimelineService _timelineService;
        readonly IUserAccessor _userAccessor;
        readonly TimelineServiceHelper _timelineServiceHelper;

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
        /// The key set is captured when the predicate is built, so timelines created afterwards
        /// never match it.
        /// </summary>
        public async Task<Func<Timeline, bool>> CreateForOperationAsync(
            Operation operation = Operation.ViewTimelines,
            CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task($"TimelineFilterFuncFactory.{nameof(CreateForOperationAsync)}");

            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var filteredTimelines = await _timelineServiceHelper.GetAuthorizedTimelinesAsync(timelines, operation,
                cancellationToken).ConfigureAwait(false);

            // Returning the shared NoTimelines instance instead of a new always-false lambda lets
            // CreateAsync detect the empty case by reference and skip combining.
            if (!filteredTimelines.Any())
            {
                return TimelineFilters.NoTimelines;
            }

            var filterTimelineKeys = filteredTimelines.Select(a => a.TimelineKey).ToHashSet();

            return a => filterTimelineKeys.Contains(a.TimelineKey);
        }

        public async Task<Func<Timeline, bool>> CreateForTimelineFiltersAsync(
            IReadOnlySet<TimelineFilter> timelineFilters,
            bool checkPrimaryTeamOnly,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task($"TimelineFilterFuncFactory.{nameof(CreateForTimelineFiltersAsync)}");

            // Each set stays null until a filter adds to it, so the final predicate skips unused
            // sets, and all three being null means nothing can match.
            HashSet<int>? userIds = null;
            HashSet<string>? environmentIds = null;
            HashSet<UserEnvironment>? userEnvironments = null;
            Dictionary<int, Team>? teams = null;
            Dictionary<int, IReadOnlySet<int>>? userIdsByPrimaryTeamId = null;

            // Routes one user/environment pair into exactly one set. With both present, the pair
            // is required; with only a user, that owner matches in any environment; with only an
            // environment, any owner there matches; with both null, nothing is added.
            void AddUser(int? userId, string? environmentId)
            {
                if (userId is not null && environmentId is not null)
                {
                    userEnvironments ??= new HashSet<UserEnvironment>(UserEnvironmentComparer.Instance);
                    userEnvironments.Add(new UserEnvironment(userId.Value, environmentId));
                }
                else if (userId is not null)
                {
                    userIds ??= [];
                    userIds.Add(userId.Value);
                }
                else if (environmentId is not null)
                {
                    environmentIds ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    environmentIds.Add(environmentId);
                }
            }
            
            
            // A UserId of 0 is replaced by the current user's id before any other handling, so a
            // filter with no team and UserId 0 selects the caller's own timelines.
            foreach (var timelineFilter in timelineFilters.Select(a => a.UserId == 0? a with{UserId = _userAccessor.User.UserId}:a))
            {
                if (timelineFilter.TeamId is not null)
                {
                    if (checkPrimaryTeamOnly)
                    {
                        // With checkPrimaryTeamOnly, a team filter that also names an environment
                        // contributes nothing.
                        if (timelineFilter.EnvironmentId is null)
                        {
                            // All users are fetched once per call on first need and grouped by
                            // primary team; users without a primary team are dropped.
                            userIdsByPrimaryTeamId ??= (await _userDatabase.GetAllUsersAsync(cancellationToken)
                                    .ConfigureAwait(false))
                                .Where(a => a.PrimaryTeamId.HasValue)
                                .GroupBy(a => a.PrimaryTeamId.GetValueOrDefault())
                                .ToDictionary(a => a.Key, a => a.Select(c => c.UserId).ToHashSet() as IReadOnlySet<int>);
                                

                            if (userIdsByPrimaryTeamId.TryGetValue(timelineFilter.TeamId.GetValueOrDefault(), out var userIdsByTeam))
                            {
                                // Members are added without an environment, so each matches every
                                // timeline they own; a UserId on the filter narrows this to that
                                // one member.
                                foreach (var userId in userIdsByTeam.Where(a => timelineFilter.UserId == null || a == timelineFilter.UserId.GetValueOrDefault()))
                                {
                                    AddUser(userId, null);
                                }
                                
                            }
                        }
                    }
                    else
                    {
                        // Teams are loaded once per call and keyed by TeamId; an unknown TeamId
                        // contributes nothing.
                        teams ??= (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                            .ToDictionary(a => a.TeamId);

                        if (teams.TryGetValue(timelineFilter.TeamId.GetValueOrDefault(), out var team))
                        {
                            // The filter's user and environment narrow the members, and the
                            // environment comparison ignores case: a filter for team 3 with
                            // environment "Prod" keeps a team 3 member whose EnvironmentId is
                            // "prod".
                            var users = team.Members.Where(a =>
                                (timelineFilter.UserId == null || a.UserId == timelineFilter.UserId)
                                && (timelineFilter.EnvironmentId == null
                                    || timelineFilter.EnvironmentId.Equals(a.EnvironmentId,
                                        StringComparison.OrdinalIgnoreCase)));

                            foreach (var user in users)
                            {
                                // Passing the member's own environment means a member with an
                                // environment matches only timelines in that environment.
                                AddUser(user.UserId, user.EnvironmentId);
                            }
                        }
                    }
                }
                else
                {
                    AddUser(timelineFilter.UserId, timelineFilter.EnvironmentId);
                }
            }

            // Filters that resolved to no users or environments, such as an empty set or teams
            // with no matching members, yield the NoTimelines sentinel.
            if (userIds is null
                && environmentIds is null
                && userEnvironments is null)
            {
                return TimelineFilters.NoTimelines;
            }
            
            // A timeline passes if any populated set matches: with filters for user 5 and for
            // environment "qa", a timeline owned by 5 in any environment and one owned by 9 in
            // "QA" both pass.
            return a => 
                userIds?.Contains(a.OwnerId) == true 
                || environmentIds?.Contains(a.EnvironmentId) == true 
                || userEnvironments?.Contains(new UserEnvironment(a.OwnerId, a.EnvironmentId)) == true;
        }

        record UserEnvironment(int UserId, string EnvironmentId);

        /// <summary>
        /// Compares user ids exactly and environment ids ignoring case, and builds the hash the
        /// same way so equal pairs hash alike; the record's own equality would treat environment
        /// case as significant.
        /// </summary>
        class UserEnvironmentComparer : IEqualityComparer<UserEnvironment>
        {
            public static readonly UserEnvironmentComparer Instance = new();
            
            public bool Equals(UserEnvironment? x, UserEnvironment? y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (ReferenceEquals(x, null))
                {
                    return false;
                }
                
                if (ReferenceEquals(y, null))
                {
                    return false;
                }
                
                if (x.GetType() != y.GetType())
                {
                    return false;
                }
                
                return x.UserId == y.UserId && StringComparer.OrdinalIgnoreCase.Equals(x.EnvironmentId, y.EnvironmentId);
            }

            public int GetHashCode(UserEnvironment obj)
            {
                return HashCode.Combine(obj.UserId, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.EnvironmentId));
            }
        }
    }
}
