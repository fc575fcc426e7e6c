using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Reporting.CommonQueries;

/// <summary>
/// Queries every report needs: which timelines, users, teams and devices it covers, and which
/// hours of the group-time tables a date range reads.
/// </summary>
public class CommonReportingQueries
{
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

    public CommonReportingQueries(
        ITimelineService timelineService,
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase)
    {
        _timelineService = timelineService;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
    }

    /// <summary>
    /// The timelines of the schemas of the group types (all timelines with no group types), of
    /// users that are not deleted, limited to the team's members or to the given members when a
    /// query is given.
    /// </summary>
    public async Task<CommonReportTimeline[]> GetTimelinesAsync(ReportGroupType[]? groupTypes, CommonReportTeamQuery? query,
        CancellationToken cancellationToken)
    {
        var schemaNames = groupTypes is { Length: > 0 }
            ? groupTypes.Select(TryGetSchemaName).Where(n => n != null).ToHashSet()
            : null;

        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => schemaNames == null || schemaNames.Contains(t.Schema.Type.Name)
                                            || (t.Schema.Type.BaseType != null && schemaNames.Contains(t.Schema.Type.BaseType.Name)))
            .ToArray();

        TeamMember[]? members = query?.TeamMembers;
        if (members == null && query?.TeamId != null)
        {
            var team = await _teamDatabase.GetAsync(query.TeamId.Value, cancellationToken).ConfigureAwait(false);
            members = team?.Members ?? [];
        }

        if (members != null)
            timelines = timelines.Where(t => members.Any(m => m.Includes(t.OwnerId, t.EnvironmentId))).ToArray();

        return await CreateTimelinesAsync(timelines, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CommonReportTeam[]> GetAllTeamsAsync(CancellationToken cancellationToken)
    {
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return teams
            .Select(t => new CommonReportTeam { TeamId = t.TeamId, Name = t.Name, Members = t.Members })
            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The users that own at least one timeline, deleted ones left out.
    /// </summary>
    public async Task<CommonReportUser[]> GetAllUsersWithActiveTimelinesAsync(CancellationToken cancellationToken)
    {
        var ownerIds = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Select(t => t.OwnerId)
            .ToHashSet();
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        return users
            .Where(u => ownerIds.Contains(u.UserId) && u.ActiveStatus != ServerUserStatus.Deleted)
            .Select(CreateUser)
            .ToArray();
    }

    /// <summary>
    /// The devices (environments) with their timelines; limited like GetTimelinesAsync when a
    /// query is given.
    /// </summary>
    public async Task<CommonReportDevice[]> GetDevicesAsync(CommonReportTeamQuery? query, CancellationToken cancellationToken)
    {
        var timelines = await GetTimelinesAsync(null, query, cancellationToken).ConfigureAwait(false);
        return timelines
            .GroupBy(t => t.EnvironmentId)
            .Select(g => new CommonReportDevice
            {
                EnvironmentId = g.Key,
                DeviceName = g.Select(t => t.DeviceName).FirstOrDefault(n => !string.IsNullOrEmpty(n)),
                Timelines = g.ToArray(),
            })
            .ToArray();
    }

    /// <summary>
    /// The hours of the day tables that a date range reads: from the start of the first day to the
    /// end of the last, both moved by the day start shift. An open bound reads without limit on
    /// that side.
    /// </summary>
    public Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> GetHourQueryByTable(
        Date? from, Date? to, bool overrideFs1, DayStartShift dayStartShift)
    {
        var shift = TimeSpan.FromHours(dayStartShift.Hours);
        var fromHour = from != null ? from.Value.StartDateTime().Add(shift) : new DateTime(1900, 1, 1);
        var toHour = to != null ? to.Value.EndDateTime().Add(shift) : new DateTime(9999, 1, 1);

        return new Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>
        {
            [new TableHourQueryKey(ActivityReportTimeGrouping.Day)] =
            [
                Tuple.Create(DbQueryParameter.Create("FromHour0", fromHour), DbQueryParameter.Create("ToHour0", toHour))
            ],
        };
    }

    /// <summary>
    /// The first day of every period (day, week from firstDayOfWeek, month or year) that meets the
    /// range, in order.
    /// </summary>
    public Date[] GetStartDates(Date from, Date to, GroupByTime groupByTime, DayOfWeek firstDayOfWeek)
    {
        var first = GetPeriodStart(from.ToDateOnly(), groupByTime, firstDayOfWeek);
        var last = to.ToDateOnly();
        var result = new List<Date>();
        for (var date = first; date <= last; date = NextPeriod(date, groupByTime))
            result.Add(date);
        return result.ToArray();
    }

    public static DateOnly GetPeriodStart(DateOnly date, GroupByTime groupByTime, DayOfWeek firstDayOfWeek) => groupByTime switch
    {
        GroupByTime.Day => date,
        GroupByTime.Week => date.AddDays(-(((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7)),
        GroupByTime.Month => new DateOnly(date.Year, date.Month, 1),
        GroupByTime.Year => new DateOnly(date.Year, 1, 1),
        _ => throw new ArgumentOutOfRangeException(nameof(groupByTime), groupByTime, null),
    };

    private static DateOnly NextPeriod(DateOnly date, GroupByTime groupByTime) => groupByTime switch
    {
        GroupByTime.Day => date.AddDays(1),
        GroupByTime.Week => date.AddDays(7),
        GroupByTime.Month => date.AddMonths(1),
        GroupByTime.Year => date.AddYears(1),
        _ => throw new ArgumentOutOfRangeException(nameof(groupByTime), groupByTime, null),
    };

    private async Task<CommonReportTimeline[]> CreateTimelinesAsync(Timeline[] timelines, CancellationToken cancellationToken)
    {
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            .Where(u => u.ActiveStatus != ServerUserStatus.Deleted)
            .ToDictionary(u => u.UserId);
        var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .GroupBy(e => e.Environment.EnvironmentId)
            .ToDictionary(g => g.Key, g => g.First());

        return timelines
            .Where(t => users.ContainsKey(t.OwnerId))
            .Select(t =>
            {
                var user = users[t.OwnerId];
                return new CommonReportTimeline
                {
                    TimelineKey = t.TimelineKey,
                    TimelinePublishKey = t.PublishKey,
                    SchemaName = t.Schema.Type.Name,
                    EnvironmentId = t.EnvironmentId,
                    DeviceName = t.GetDeviceDisplayName(environments.GetValueOrDefault(t.EnvironmentId)),
                    IsPrivate = t.IsTimelinePrivate(),
                    Owner = CreateUser(user),
                };
            })
            .ToArray();
    }

    private static CommonReportUser CreateUser(ServerUser user) => new()
    {
        UserId = user.UserId,
        DisplayName = user.Name,
        Status = user.ActiveStatus,
    };

    private static string? TryGetSchemaName(ReportGroupType groupType)
    {
        try
        {
            return ReportGroupTypeMap.GetSchemaName(groupType);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
