/*
 * Builds reporting queries for the analytics pages. It works out which activity timelines and
 * teams the caller may see, then packs them with the day-start shift and first-day-of-week
 * settings into a CommonReportQuery. Every CreateReportQueryAsync overload ends in the array-based
 * one, which calls GetTimelinesAndReportTeamsAsync and then files each timeline under the teams
 * whose members include its owner. Active-time and last-active-time queries wrap a
 * CommonReportQuery and add tag filters from the global settings snapshot. Static helpers parse
 * query-string days and hour ranges and add up series index by index.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class AnalyticsService
{
    private readonly IUserAccessor _userAccessor;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly CommonReportingQueries _commonReportingQueries;
    private readonly UsersParsingService _usersParsingService;
    private readonly GlobalAppSettings _globalAppSettings;
    /// <summary>
    /// When Enabled, timelines are narrowed to the tenant's user and the team permission logic is
    /// skipped entirely.
    /// </summary>
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly ITenantAccessor _tenantAccessor;

    public AnalyticsService(
        IUserAccessor userAccessor,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        CommonReportingQueries commonReportingQueries,
        UsersParsingService usersParsingService,
        GlobalAppSettings globalAppSettings,
        IMultitenancySettings multitenancySettings,
        ITenantAccessor tenantAccessor)
    {
        _userAccessor = userAccessor;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _commonReportingQueries = commonReportingQueries;
        _usersParsingService = usersParsingService;
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
        _tenantAccessor = tenantAccessor;
    }

    /// <summary>
    /// Keeps only the timelines from the permission-resolved pair and drops the team grouping.
    /// </summary>
    public async Task<CommonReportTimeline[]> GetTimelinesAsync(
        ReportGroupType[] groupTypes,
        int? teamId,
        string[] teamMembersValues,
        CancellationToken cancellationToken,
        bool ignorePermissions = false)
    {
        var (timelines, _) = await GetTimelinesAndReportTeamsAsync(groupTypes, teamId, teamMembersValues, ignorePermissions, cancellationToken).ConfigureAwait(false);
        return timelines;
    }

    /// <summary>
    /// Casts the integer straight to ReportGroupType, so an undefined number is passed on
    /// unchecked.
    /// </summary>
    public async Task<CommonReportQuery> CreateReportQueryAsync(
        int groupType,
        int? teamId,
        string[] teamMembers,
        CancellationToken cancellationToken,
        bool ignorePermissions = false)
        => await CreateReportQueryAsync((ReportGroupType)groupType, teamId, teamMembers, cancellationToken, false).ConfigureAwait(false);

    public async Task<CommonReportQuery> CreateReportQueryAsync(
        ReportGroupType groupType,
        TimesheetDataSource[] dataSources,
        CancellationToken cancellationToken,
        bool ignorePermissions = false)
    {
        // SingleOrDefault throws if more than one data source carries a TeamId. Every user source
        // contributes a "userId;environmentId" member entry.
        var teamId = dataSources.SingleOrDefault(ds => ds.TeamId != null)?.TeamId;
        // A source with UserId 7 and EnvironmentId 3 gives "7;3". Sources that carry only a TeamId
        // add no member entry.
        var teamMembers = dataSources.Where(ds => ds.UserId != null).Select(ds => $"{ds.UserId};{ds.EnvironmentId}").ToArray();
        return await CreateReportQueryAsync(new[] { groupType }, teamId, teamMembers, cancellationToken, ignorePermissions).ConfigureAwait(false);
    }

    public async Task<CommonReportQuery> CreateReportQueryAsync(
        ReportGroupType groupType,
        int? teamId,
        string[] teamMembersValues,
        CancellationToken cancellationToken,
        bool ignorePermissions = false)
        => await CreateReportQueryAsync(new[] { groupType }, teamId, teamMembersValues, cancellationToken, ignorePermissions).ConfigureAwait(false);

    public async Task<CommonReportQuery> CreateReportQueryAsync(
        ReportGroupType[] groupTypes,
        int? teamId,
        string[] teamMembersValues,
        CancellationToken cancellationToken,
        bool ignorePermissions = false)
    {
        var timelinesAndReportTeams =
            await GetTimelinesAndReportTeamsAsync(groupTypes, teamId, teamMembersValues, ignorePermissions, cancellationToken).ConfigureAwait(false);

        // Both settings passed to the query are read from this one snapshot.
        var snapshot = _globalAppSettings.GetSnapshot();

        // Item2 is null when permissions are ignored, multitenancy is on, or an unrestricted
        // caller gave no team, and then the dictionary is null too. A timeline goes under every
        // team with a member that Includes its owner and environment, so it can appear under
        // several teams. Teams that match no timeline are left out.
        var reportTeamsTimelines =
            timelinesAndReportTeams.Item2
                ?.Select(t => new { Team = t, Timelines = timelinesAndReportTeams.Item1.Where(ti => t.Members.Any(tm => tm.Includes(ti.Owner.UserId, ti.EnvironmentId))).ToArray() })
                .Where(x => x.Timelines.Any())
                .ToDictionary(x => x.Team, x => x.Timelines);

        return new CommonReportQuery(
            groupTypes,
            timelinesAndReportTeams.Item1,
            reportTeamsTimelines,
            snapshot.GetDayStartShift(),
            snapshot.GetGeneralFirstDayOfWeek());
    }

    /// <summary>
    /// No setting, ComputerUsage or ActiveComputerUsage gives ActiveComputerUsage. Tag gives Tag.
    /// Any other source gives both group types.
    /// </summary>
    public ReportGroupType[] GetActiveTimeReportGroupTypes()
    {
        var active = _globalAppSettings.GetSnapshot().GetWorkTimeActiveTime();
        if (active == default || active.Source is ActiveTimeSource.ComputerUsage or ActiveTimeSource.ActiveComputerUsage)
        {
            return new[] { ReportGroupType.ActiveComputerUsage };
        }

        if (active.Source == ActiveTimeSource.Tag)
        {
            return new[] { ReportGroupType.Tag };
        }

        return new[] { ReportGroupType.ActiveComputerUsage, ReportGroupType.Tag };
    }

    public GetActiveTimeQuery CreateGetActiveTimeQuery(DateOnly from, DateOnly to, string daysOfWeek, string hoursOfDay, int groupBy, CommonReportQuery commonReportQuery)
    {
        return CreateGetActiveTimeQuery(from, to, ParseDaysOfWeek(daysOfWeek), ParseHoursOfDay(hoursOfDay), (GroupByUnit)groupBy, commonReportQuery);
    }

    public GetActiveTimeQuery CreateGetActiveTimeQuery(DateOnly from, DateOnly to, DayOfWeek[] daysOfWeek, int[] hoursOfDay, GroupByUnit groupBy, CommonReportQuery commonReportQuery)
    {
        var activeTags = GetActiveTagsFromSettings(_globalAppSettings.GetSnapshot());
        return new GetActiveTimeQuery(from.ToDate(), to.ToDate(), daysOfWeek, hoursOfDay, groupBy, commonReportQuery, activeTags.Item1, activeTags.Item2);
    }

    /// <summary>
    /// Item1 is the tag list to filter on, where null means no tag filter. Item2 is true when that
    /// list names the tags to exclude.
    /// </summary>
    private Tuple<string[], bool> GetActiveTagsFromSettings(IGlobalAppSettingsSnapshot snapshot)
    {
        var active = snapshot.GetWorkTimeActiveTime();
        if (active == default || active.Source is ActiveTimeSource.ActiveComputerUsage or ActiveTimeSource.ComputerUsage)
        {
            return Tuple.Create(default(string[]), false);
        }

        // Type All gives (null, false), AllExceptFollowing gives (tags, true), and any other type
        // gives (tags, false).
        return Tuple.Create(active.Type == ActiveTagsType.All ? default : active.Tags, active.Type == ActiveTagsType.AllExceptFollowing);
    }

    public GetLastActiveTimeQuery CreateGetLastActiveTimeQuery(GroupByUnit groupBy, CommonReportQuery commonReportQuery)
    {
        var activeTags = GetActiveTagsFromSettings(_globalAppSettings.GetSnapshot());
        return new GetLastActiveTimeQuery(groupBy, commonReportQuery, activeTags.Item1, activeTags.Item2);
    }

    /// <summary>
    /// "1,3,5" becomes Monday, Wednesday, Friday, counting from Sunday as 0. Null gives null. Text
    /// that is not a number makes int.Parse throw, and numbers outside 0–6 are cast without a
    /// check.
    /// </summary>
    public static DayOfWeek[] ParseDaysOfWeek(string daysOfWeek)
    {
        DayOfWeek[] daysOfWeekArray = null;
        if (daysOfWeek is not null)
        {
            daysOfWeekArray = daysOfWeek.Split(',').Select(int.Parse).Cast<DayOfWeek>().ToArray();
        }

        return daysOfWeekArray;
    }

    public static int[] ParseHoursOfDay(string hoursOfDay)
    {
        int[] hoursOfDayArray = null;
        if (hoursOfDay is not null)
        {
            // Input has the form "fromxto", for example "22x26". A single value such as "5" has
            // one part and returns null.
            var hours = hoursOfDay.Split('x').Select(int.Parse).ToArray();
            if (hours.Length > 1)
            {
                var (from, to) = (hours[0], hours[1]);
                // The span is worked out in long so that to minus from cannot overflow, and it is
                // capped at 24 hours. A negative span makes Enumerable.Range throw, and one below
                // int.MinValue makes the checked cast throw first.
                var span = Math.Min((long)to - from, 24L);
                // For "22x26" the span is 4 and the range is 22..25, which wraps to 22, 23, 0, 1.
                // Adding 48 keeps starts down to -48 non-negative, so -2 becomes 22.
                hoursOfDayArray = Enumerable.Range(from, checked((int)span)).Select(h => (48 + h) % 24).ToArray();
            }
        }

        return hoursOfDayArray;
    }

    /// <summary>
    /// Returns the raw parsed numbers when there are at least two. Unlike ParseHoursOfDay it
    /// neither expands nor wraps them, and any extra parts are kept.
    /// </summary>
    public static int[] ParseHoursOfDayRange(string hoursOfDay)
    {
        if (hoursOfDay is not null)
        {
            var range = hoursOfDay.Split('x').Select(int.Parse).ToArray();
            if (range.Length > 1)
            {
                return range;
            }
        }

        return null;
    }

    public static TimeOnlyHoursInterval ParseHoursOfDays(string hoursOfDay)
    {
        var range = ParseHoursOfDayRange(hoursOfDay);
        if (range is null)
        {
            return null;
        }

        // Uses the first and last values, so "1x2x3" gives an interval from hour 1 to hour 3.
        var (from, to) = (new TimeOnlyHours().AddHours(range.First()), new TimeOnlyHours().AddHours(range.Last()));
        return new TimeOnlyHoursInterval(from, to);
    }

    /// <summary>
    /// Adds arrays element by element, taking the length from the first array: {1,2} and {3,4} give
    /// {4,6}. A shorter later array throws IndexOutOfRangeException, and extra entries in a longer
    /// one are ignored. The sequence is enumerated again for each index, and an empty sequence
    /// gives an empty array.
    /// </summary>
    public static double[] SumByIndex(IEnumerable<double[]> arrays)
    {
        if (arrays is null)
        {
            return Array.Empty<double>();
        }

        var length = arrays.FirstOrDefault()?.Length ?? 0;
        return Enumerable.Range(0, length).Select(i => arrays.Sum(a => a[i])).ToArray();
    }

    private async Task<Tuple<CommonReportTimeline[], CommonReportTeam[]>> GetTimelinesAndReportTeamsAsync(
        ReportGroupType[] groupTypes,
        int? teamId,
        string[] teamMembersValues,
        bool ignorePermissions,
        CancellationToken cancellationToken)
    {
        // This unfiltered fetch is what gets returned when permissions are ignored or multitenancy
        // is on. Otherwise it is replaced by the narrowed fetch at the end.
        var timelines = await _commonReportingQueries.GetTimelinesAsync(groupTypes, null, cancellationToken).ConfigureAwait(false);

        if (_multitenancySettings.Enabled)
        {
            timelines = timelines.Where(t => t.Owner.UserId == _tenantAccessor.Tenant.UserId).ToArray();
        }

        if (ignorePermissions || _multitenancySettings.Enabled)
        {
            return Tuple.Create(timelines, default(CommonReportTeam[]));
        }

        // With no user, currentUserId is null, which sends the call down the unrestricted branch
        // below.
        var currentUserId = _userAccessor.HasValue ? _userAccessor.User.UserId : default(int?);
        var authorizedTeamIds = _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(Operation.ViewTimelines);
        // A null or empty member list means no member filter is applied.
        var teamMembers = teamMembersValues is null || teamMembersValues.Length == 0 ? null : _usersParsingService.ParseTeamMembers(teamMembersValues).RemoveRedundantTeamMembers().ToArray();

        CommonReportTeam[] reportTeams;
        // There are three cases: no user or global ViewTimelines rights; a restricted caller with
        // no team; a restricted caller with a team.
        if (!currentUserId.HasValue
            || _authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewTimelines))
        {
            if (teamId is null)
            {
                reportTeams = null;
            }
            else
            {
                var teams = await _commonReportingQueries.GetAllTeamsAsync(cancellationToken).ConfigureAwait(false);
                // Holds only the requested team, or an empty array if no team has that id. The
                // member list is left as requested.
                reportTeams = teams.Where(t => t.TeamId == teamId).ToArray();
            }
        }
        else if (teamId is null)
        {
            if (authorizedTeamIds.Any())
            {
                var teams = await _commonReportingQueries.GetAllTeamsAsync(cancellationToken).ConfigureAwait(false);
                // Teams the caller is authorized on are kept whole. In the others only the
                // caller's own member entries remain, and teams left empty are dropped. For
                // example, caller 5 authorized only on team 1: team 2 with members 5 and 9 shrinks
                // to 5, and team 3 without 5 disappears.
                reportTeams = teams
                    .Select(t => authorizedTeamIds.Contains(t.TeamId)
                        ? t
                        : new CommonReportTeam { TeamId = t.TeamId, Name = t.Name, Members = t.Members.Where(tm => tm.UserId == currentUserId).ToArray() })
                    .Where(t => t.Members.Any())
                    .ToArray();

                if (teamMembers is null)
                {
                    // With no requested members, the filter becomes every member of the visible
                    // teams plus the caller.
                    teamMembers = reportTeams.SelectMany(tm => tm.Members).Append(new TeamMember(currentUserId.Value)).RemoveRedundantTeamMembers().ToArray();
                }
                else
                {
                    // Requested members survive only if they are the caller or belong to one of
                    // the visible teams.
                    teamMembers = teamMembers.Where(tm => tm.UserId == currentUserId || reportTeams.Any(t => t.Members.Any(m => m.Includes(tm.UserId, tm.EnvironmentId)))).RemoveRedundantTeamMembers().ToArray();
                }
            }
            else
            {
                reportTeams = null;
                // With no authorized teams the caller sees only themself. A requested list that
                // omits the caller becomes empty.
                teamMembers = teamMembers?.Where(tm => tm.UserId == currentUserId).ToArray() ?? new[] { new TeamMember(currentUserId.Value) };
            }
        }
        else
        {
            // A team the caller is not authorized on still comes back as the report team, but its
            // members are narrowed to the caller.
            if (!authorizedTeamIds.Contains(teamId.Value))
            {
                teamMembers = teamMembers?.Where(tm => tm.UserId == currentUserId).ToArray() ?? new[] { new TeamMember(currentUserId.Value) };
            }

            var teams = await _commonReportingQueries.GetAllTeamsAsync(cancellationToken).ConfigureAwait(false);
            reportTeams = teams.Where(t => t.TeamId == teamId).ToArray();
        }

        // The second fetch applies the team and member filter resolved above.
        timelines = await _commonReportingQueries.GetTimelinesAsync(groupTypes, new CommonReportTeamQuery(teamId, teamMembers), CancellationToken.None).ConfigureAwait(false);

        return Tuple.Create(timelines, reportTeams);
    }
}
