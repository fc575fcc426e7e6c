using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupReportByTime;

/// <summary>
/// Time in the given groups per day, week, month or year.
/// </summary>
public record GetGroupReportByTimeQuery(
    Date From,
    Date To,
    DayOfWeek[]? DaysOfWeek,
    int[]? HoursOfDay,
    GroupByTime GroupByTime,
    string[] Keys,
    CommonReportQuery CommonReportQuery);

/// <summary>Hours of one period, Date being its first day.</summary>
public record ByTimeDetailResult(DateTime Date, double TotalHours);

public record GroupByTimeReportResult(string Key, string Name, ByTimeDetailResult[] ByTimeDetails);

public class GroupReportByTimeReports : ReportQueryBase
{
    public GroupReportByTimeReports(IActivityReportDatabase database, CommonReportingQueries commonReportingQueries)
        : base(database, commonReportingQueries)
    {
    }

    /// <summary>
    /// One result per given key that has a common group, with every period of the range (zero
    /// where there is no time).
    /// </summary>
    public async Task<GroupByTimeReportResult[]> GetAsync(GetGroupReportByTimeQuery query, CancellationToken cancellationToken)
    {
        var commonQuery = query.CommonReportQuery;
        var groupType = GetGroupType(commonQuery);
        var idsByKeyHash = await Database.GetCommonGroupIdsAsync(groupType, query.Keys.Select(ReportHelper.CreateKeyHash), cancellationToken)
            .ConfigureAwait(false);
        var commonIds = idsByKeyHash.Values.Distinct().ToArray();
        var periods = CommonReportingQueries.GetStartDates(query.From, query.To, query.GroupByTime, commonQuery.FirstDayOfWeek)
            .Select(d => d.StartDateTime())
            .ToArray();

        var rows = commonIds.Length == 0 || commonQuery.PublishKeys.Length == 0
            ? []
            : await Database.GetTotalSecondsByDateAsync(commonQuery.PublishKeys, commonIds, groupType,
                CommonReportingQueries.GetHourQueryByTable(query.From, query.To, false, commonQuery.DayStartShift),
                query.GroupByTime, commonQuery.FirstDayOfWeek, query.HoursOfDay, commonQuery.DayStartShift, cancellationToken).ConfigureAwait(false);

        return query.Keys
            .Select(key => (Key: key, CommonId: idsByKeyHash.TryGetValue(ReportHelper.CreateKeyHash(key), out var id) ? id : (int?)null))
            .Where(k => k.CommonId != null)
            .Select(k =>
            {
                var byDate = rows.Where(r => r.CommonId == k.CommonId)
                    .GroupBy(r => r.Date.Date)
                    .ToDictionary(g => g.Key, g => g.Sum(r => r.TotalSeconds));
                return new GroupByTimeReportResult(k.Key, k.Key,
                    periods.Select(p => new ByTimeDetailResult(p, byDate.GetValueOrDefault(p.Date) / 3600)).ToArray());
            })
            .ToArray();
    }
}
