using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupReportByHours;

/// <summary>
/// Time in the given groups by hour of day (0 to 23, clock hours).
/// </summary>
public record GetGroupReportByHoursQuery(
    Date From,
    Date To,
    DayOfWeek[]? DaysOfWeek,
    int[]? HoursOfDay,
    GroupByUnit GroupBy,
    string[] Keys,
    CommonReportQuery CommonReportQuery);

/// <summary>Hours per hour of day of one group, index 0 being the first hour shown.</summary>
public record HoursViewModel(string Name, double[] TotalHours);

/// <summary>
/// The hours shown as columns (the day start hour first, counting on past 23) and the rows.
/// </summary>
public record ByHoursViewModel(int[] DisplayHours, HoursViewModel[] ByHours);

public class GroupReportByHoursReports : ReportQueryBase
{
    public GroupReportByHoursReports(IActivityReportDatabase database, CommonReportingQueries commonReportingQueries)
        : base(database, commonReportingQueries)
    {
    }

    /// <summary>
    /// One row with the time of all the given groups together, or one per user, device or team
    /// when grouped by those.
    /// </summary>
    public async Task<HoursViewModel[]> GetAsync(GetGroupReportByHoursQuery query, CancellationToken cancellationToken)
    {
        var commonQuery = query.CommonReportQuery;
        var groupType = GetGroupType(commonQuery);
        var commonIds = await GetCommonIdsAsync(groupType, query.Keys, cancellationToken).ConfigureAwait(false);
        var hourQuery = CommonReportingQueries.GetHourQueryByTable(query.From, query.To, false, commonQuery.DayStartShift);

        var secondsByTimelineAndHour = new Dictionary<string, double[]>();
        if (commonIds.Length > 0 && commonQuery.PublishKeys.Length > 0)
        {
            await foreach (var row in Database.GetTotalSecondsByCommonGroupAndTimelineHourAsync(commonQuery.PublishKeys, commonIds,
                               groupType, hourQuery, cancellationToken).ConfigureAwait(false))
            {
                var hour = (DateTime)row.Hour;
                var day = hour.AddHours(-commonQuery.DayStartShift.Hours).DayOfWeek;
                if (query.DaysOfWeek != null && !query.DaysOfWeek.Contains(day))
                    continue;
                if (query.HoursOfDay != null && !query.HoursOfDay.Contains(hour.Hour))
                    continue;

                if (!secondsByTimelineAndHour.TryGetValue(row.TimelinePublishKey, out var hours))
                    secondsByTimelineAndHour[row.TimelinePublishKey] = hours = new double[24];
                hours[hour.Hour] += row.TotalSeconds;
            }
        }

        var groupBy = query.GroupBy is GroupByUnit.User or GroupByUnit.Device or GroupByUnit.Team ? query.GroupBy : GroupByUnit.None;
        var name = query.Keys.Length == 1 ? query.Keys[0] : string.Join(", ", query.Keys);
        return ReportGrouping.GroupTimelines(commonQuery, groupBy)
            .Select(g =>
            {
                var total = new double[24];
                foreach (var timeline in g.Timelines)
                {
                    if (!secondsByTimelineAndHour.TryGetValue(timeline.TimelinePublishKey, out var hours))
                        continue;
                    for (var i = 0; i < 24; i++)
                        total[i] += hours[i] / 3600;
                }

                return new HoursViewModel(groupBy == GroupByUnit.None ? name : g.Name, total);
            })
            .ToArray();
    }
}
