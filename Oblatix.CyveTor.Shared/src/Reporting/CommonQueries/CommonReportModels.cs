using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Reporting.CommonQueries;

/// <summary>
/// A user as reports show them.
/// </summary>
public class CommonReportUser
{
    public int UserId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public ServerUserStatus Status { get; init; }
}

/// <summary>
/// A timeline that reports read, with its owner and device.
/// </summary>
public class CommonReportTimeline
{
    public string TimelineKey { get; init; } = string.Empty;
    public string TimelinePublishKey { get; init; } = string.Empty;
    public string SchemaName { get; init; } = string.Empty;
    public string EnvironmentId { get; init; } = string.Empty;
    public string? DeviceName { get; init; }
    public bool IsPrivate { get; init; }
    public CommonReportUser Owner { get; init; } = new();
}

/// <summary>
/// A team as reports group by it.
/// </summary>
public class CommonReportTeam
{
    public int TeamId { get; init; }
    public string Name { get; init; } = string.Empty;
    public TeamMember[] Members { get; init; } = [];
}

/// <summary>
/// A device (environment) with the timelines recorded on it.
/// </summary>
public class CommonReportDevice
{
    public string EnvironmentId { get; init; } = string.Empty;
    public string? DeviceName { get; init; }
    public CommonReportTimeline[] Timelines { get; init; } = [];
}

/// <summary>
/// Limits report timelines to a team or to team members (a user, or a user on one device).
/// </summary>
public record CommonReportTeamQuery(int? TeamId, TeamMember[]? TeamMembers);

/// <summary>
/// The timelines a report reads, for which group types, with the team each timeline counts for,
/// and the day start shift and first day of week to bucket time by.
/// </summary>
public class CommonReportQuery
{
    public CommonReportQuery(
        ReportGroupType[] groupTypes,
        CommonReportTimeline[] timelines,
        Dictionary<CommonReportTeam, CommonReportTimeline[]>? teamsTimelines,
        DayStartShift dayStartShift,
        DayOfWeek firstDayOfWeek)
    {
        GroupTypes = groupTypes;
        Timelines = timelines;
        TeamsTimelines = teamsTimelines;
        DayStartShift = dayStartShift;
        FirstDayOfWeek = firstDayOfWeek;
    }

    public ReportGroupType[] GroupTypes { get; }

    /// <summary>The single group type of the query; null when it is for several.</summary>
    public ReportGroupType? GroupType => GroupTypes.Length == 1 ? GroupTypes[0] : null;

    public CommonReportTimeline[] Timelines { get; }

    public Dictionary<CommonReportTeam, CommonReportTimeline[]>? TeamsTimelines { get; }

    public DayStartShift DayStartShift { get; }

    public DayOfWeek FirstDayOfWeek { get; }

    public string[] PublishKeys => Timelines.Select(t => t.TimelinePublishKey).Distinct().ToArray();
}
