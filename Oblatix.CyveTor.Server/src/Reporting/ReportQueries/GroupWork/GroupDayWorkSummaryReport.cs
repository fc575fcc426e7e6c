/*
 * Builds per-day work summaries for a date range and groups them by user, device (user plus
 * environment), team, or one "All" bucket. Day summaries are read keyed by user and environment.
 * Users that the active-user reader does not return for the range are dropped, and the optional
 * day-of-week filter is applied. Two views are then derived: per user-environment summaries, and
 * per-user summaries merged across environments, which can also fold in tagged time that lies
 * outside active time. The requested grouping picks one view and keys the result by group and then
 * by date.
 */
using System.Collections.ObjectModel;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;

public class GroupDayWorkSummaryReport
{
    /// <summary>
    /// All collaborators are injected and only read; the class keeps no per-call state in fields.
    /// </summary>
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly TimelinesViewHelper _timelinesViewHelper;
    private readonly GlobalAppSettings _appSettings;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ActiveUserReader _activeUserReader;

    public GroupDayWorkSummaryReport(
        DayWorkSummaryReader dayWorkSummaryReader,
        TeamDatabase teamDatabase,
        IUserDatabase userDatabase,
        TimelinesViewHelper timelinesViewHelper,
        GlobalAppSettings appSettings,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        ActiveUserReader activeUserReader)
    {
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _teamDatabase = teamDatabase;
        _userDatabase = userDatabase;
        _timelinesViewHelper = timelinesViewHelper;
        _appSettings = appSettings;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _activeUserReader = activeUserReader;
    }

    /// <summary>
    /// Returns group → date → summaries. An empty map comes back for the no-timelines filter, or
    /// when the token authorizes no teams under Team grouping; any GroupBy value that is not
    /// handled throws ArgumentException.
    /// </summary>
    public async Task<Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>> GetAsync(GroupDayWorkSummaryQuery query, CancellationToken cancellationToken = default)
    {
        // Returns before any database or reader call is made.
        if (query.TimelineFilter == TimelineFilters.NoTimelines)
        {
            return [];
        }

        // The reader is asked to key results by user environment, with the caller's timeline
        // filter copied onto the query through the with expression.
        var daySummarizerQuery = DayWorkSummaryQuery.GroupByUserEnvironment(query.From, query.To, query.HoursOfDay) with { Filter = query.TimelineFilter };
        var summaries = await _dayWorkSummaryReader.GetAsync(daySummarizerQuery, cancellationToken).ConfigureAwait(false);

        // Mutates summaries in place, so it must run before both views below are built or inactive
        // users would leak into them.
        await RemoveInactiveArchivedUsersAsync(summaries, query.From, query.To, cancellationToken).ConfigureAwait(false);

        var appSettings = _appSettings.GetSnapshot();
        var dayStartShift = appSettings.GetDayStartShift();
        // A null DaysOfWeek keeps every day.
        var dayOfWeekFilter = query.DaysOfWeek == null ? _ => true : (Func<DayWorkSummary, bool>)(s => query.DaysOfWeek.Contains(s.Date.DayOfWeek));

        // Device and team-member view: the same user-environment keys, one GroupDayWorkSummary per
        // kept day summary.
        var groupSummariesByUserEnvironment = summaries.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Where(dayOfWeekFilter).Select(GroupDayWorkSummary.Create).ToArray());

        var activeTimeSource = appSettings.GetWorkTimeActiveTime().Source;
        var serverEnvironmentId = appSettings.GetEnvironmentEnvironmentId();
        // Inactive tagged time is computed only when the active-time source is neither Tag nor
        // ActiveComputerUsage; for those two sources an empty map is used and nothing extra is
        // merged. Only summaries from the server environment contribute, and only days that have
        // tagged times.
        IReadOnlyDictionary<(int userId, DateOnly day), TimeOnlyInterval[]> inactiveTaggedTimesByUserIdAndDay = activeTimeSource is ActiveTimeSource.Tag or ActiveTimeSource.ActiveComputerUsage
            ? ReadOnlyDictionary<(int userId, DateOnly day), TimeOnlyInterval[]>.Empty
            : summaries.Where(kv => kv.Key.EnvironmentId == serverEnvironmentId).SelectMany(kv => kv.Value.Where(ds => ds.TaggedTimes.Any()), (kv, ds) => new { kv.Key.UserId, DaySummary = ds })
                .GroupBy(x => new { x.UserId, x.DaySummary.Date }, x => x.DaySummary)
                .Select(g => new { g.Key.UserId, g.Key.Date, Summary = g.Single() })
                .ToDictionary(x => (x.UserId, x.Date), x => x.Summary.TaggedTimes.SubtractIntervals(x.Summary.ActiveTimes, dayStartShift).ToArray());

        // Per-user view: all environments of a user are flattened, grouped by user and date,
        // merged with that user-day's inactive tagged intervals (an empty array when the map has
        // none), then regrouped by user. For example, Monday summaries from two environments of
        // one user become a single merged Monday summary.
        var groupSummariesByUser = summaries.SelectMany(kv => kv.Value.Where(dayOfWeekFilter), (ue, s) => new { ue.Key.UserId, ue.Key.EnvironmentId, Summary = s })
            .GroupBy(x => new { x.UserId, x.Summary.Date })
            .Select(g => new { g.Key.UserId, Summary = GroupDayWorkSummary.CreateMerged(g.Select(x => x.Summary), inactiveTaggedTimesByUserIdAndDay.GetValueOrDefault((g.Key.UserId, g.Key.Date), []), dayStartShift, activeTimeSource) })
            .GroupBy(x => x.UserId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Summary).ToArray());

        // The users[...] lookups below throw KeyNotFoundException if a summary's user id is absent
        // from the user database.
        if (query.GroupBy is GroupByUnit.User or GroupByUnit.Device)
        {
            var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);
            if (query.GroupBy == GroupByUnit.Device)
            {
                // Environments are loaded only for Device grouping. The environments[...] lookup
                // sits inside a lambda, so it runs only if GetDeviceName calls it.
                var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(e => e.Environment.EnvironmentId);
                return groupSummariesByUserEnvironment.ToDictionary(
                    kv => new DayWorkSummaryGroup(TimelineDevice.CreateId(kv.Key.UserId, kv.Key.EnvironmentId), TimelineDevice.CreateName(_timelinesViewHelper.GetDeviceName(kv.Key.EnvironmentId, serverEnvironmentId, () => environments[kv.Key.EnvironmentId].DeviceDisplayName), users[kv.Key.UserId].DisplayName)),
                    kv => kv.Value.GroupBy(s => s.Date).ToDictionary(g => g.Key, g => g.ToArray()));
            }

            // The group id is the user id as a string, and the label is the user's display name.
            return groupSummariesByUser.ToDictionary(
                kv => new DayWorkSummaryGroup(kv.Key.ToString(), users[kv.Key].DisplayName),
                kv => kv.Value.GroupBy(x => x.Date).ToDictionary(g1 => g1.Key, g1 => g1.ToArray()));
        }

        if (query.GroupBy == GroupByUnit.Team)
        {
            // Full ViewTimelines authorization gives null, meaning no team restriction; otherwise
            // the token supplies the team ids it allows, and an empty set ends with an empty
            // result.
            var authorizedTeamIds = _authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewTimelines) ? null : _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(Operation.ViewTimelines);
            if (authorizedTeamIds != null && !authorizedTeamIds.Any())
            {
                return [];
            }

            // With TeamId set only that team is fetched, and a missing team yields none. The
            // authorization filter applies in both cases, so asking for a team the token does not
            // allow gives an empty map.
            var teams = (query.TeamId.HasValue ? await GetFilteredTeamsAsync(query.TeamId.Value) : await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(t => authorizedTeamIds == null || authorizedTeamIds.Contains(t.TeamId)).ToDictionary(t => t.TeamId);
            // Maps each distinct member to the teams listing it; only the keys are used below, so
            // a member shared by two teams is resolved once.
            var members = teams.Values.SelectMany(t => t.Members, (t, m) => (team: t, member: m)).GroupBy(x => x.member).ToDictionary(g => g.Key, g => g.Select(x => x.team).ToArray());
            // A member without an environment id uses the merged per-user summaries, while one
            // with an environment id uses only that environment's summaries. Members with no
            // summaries are left out.
            var groupSummariesByTeamMember = members.Keys.Select(tm => new { TeamMember = tm, GroupSummaries = tm.EnvironmentId == null ? groupSummariesByUser.GetValueOrDefault(tm.UserId) : groupSummariesByUserEnvironment.GetValueOrDefault(new UserEnvironment(tm.UserId, tm.EnvironmentId)) }).Where(x => x.GroupSummaries != null).ToDictionary(x => x.TeamMember, x => x.GroupSummaries);
            // Every allowed team appears, even one whose members have no summaries; it then maps
            // to an empty date dictionary.
            return teams.Values.ToDictionary(
                t => new DayWorkSummaryGroup(t.TeamId.ToString(), t.Name),
                t => t.Members.Select(tm => groupSummariesByTeamMember.GetValueOrDefault(tm)).Where(s => s != null).SelectMany(s => s!).GroupBy(s => s.Date).ToDictionary(g => g.Key, g => g.ToArray()));

            // Local function that captures cancellationToken from GetAsync and turns a null team
            // into an empty array.
            async Task<Team[]> GetFilteredTeamsAsync(int teamId)
            {
                var team = await _teamDatabase.GetAsync(teamId, cancellationToken).ConfigureAwait(false);
                return team == null ? [] : [team];
            }
        }

        // One group with a null id, built from the merged per-user view.
        if (query.GroupBy == GroupByUnit.All)
        {
            return new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>
            {
                [new DayWorkSummaryGroup(null, "All")] = groupSummariesByUser.SelectMany(kv => kv.Value).GroupBy(s => s.Date).ToDictionary(g => g.Key, g => g.ToArray())
            };
        }

        // Reached for any GroupBy value not handled above.
        throw new ArgumentException($"Invalid group by: {query.GroupBy}");
    }

    /// <summary>
    /// Removes every user-environment key whose user id the active-user reader does not return for
    /// the range. Keys are copied with ToArray first, because removing entries while enumerating
    /// the dictionary's keys would throw.
    /// </summary>
    private async Task RemoveInactiveArchivedUsersAsync(Dictionary<UserEnvironment, DayWorkSummary[]> summaries, DateOnly activeFrom, DateOnly activeTo, CancellationToken cancellationToken)
    {
        // The active-user query is limited to user ids that actually appear in the summaries.
        var userIds = summaries.Keys.Select(u => u.UserId).ToHashSet();
        var activeUserQuery = new ActiveUserQuery(activeFrom, activeTo, userIds);
        var activeUserIds = await _activeUserReader.GetActiveUsersAsync(activeUserQuery, cancellationToken).Select(u => u.UserId).ToHashSetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        summaries.Keys.Where(k => !activeUserIds.Contains(k.UserId)).ToArray().Each(k => summaries.Remove(k));
    }
}
