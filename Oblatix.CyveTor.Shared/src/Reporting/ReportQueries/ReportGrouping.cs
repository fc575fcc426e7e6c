using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// Groups the timelines of a report query by user, device or team (per GroupByUnit); any other
/// unit gives one group of all timelines.
/// </summary>
public static class ReportGrouping
{
    public static IEnumerable<(string? Id, string Name, CommonReportTimeline[] Timelines)> GroupTimelines(CommonReportQuery query, GroupByUnit groupBy)
    {
        switch (groupBy)
        {
            case GroupByUnit.User or GroupByUnit.ByUser:
                return query.Timelines
                    .GroupBy(t => t.Owner.UserId)
                    .Select(g => (Id: (string?)g.Key.ToString(), Name: g.First().Owner.DisplayName, Timelines: g.ToArray()));
            case GroupByUnit.Device:
                return query.Timelines
                    .GroupBy(t => (t.Owner.UserId, t.EnvironmentId))
                    .Select(g => (Id: (string?)$"{g.Key.UserId};{g.Key.EnvironmentId}",
                        Name: $"{g.First().Owner.DisplayName} ({g.First().DeviceName ?? g.Key.EnvironmentId})", Timelines: g.ToArray()));
            case GroupByUnit.Team or GroupByUnit.Group or GroupByUnit.ByGroup when query.TeamsTimelines != null:
                return query.TeamsTimelines
                    .Select(kv => (Id: (string?)kv.Key.TeamId.ToString(), Name: kv.Key.Name, Timelines: kv.Value));
            default:
                return [(Id: null, Name: string.Empty, Timelines: query.Timelines)];
        }
    }
}
