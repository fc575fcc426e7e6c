using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Tags.Labels;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// The columns of a tag report: one for the whole range (TagCombination, Range and the others),
/// or one per day, week, month or year. Parsed from the name.
/// </summary>
public enum TagReportTotalBy
{
    TagCombination,
    Range,
    Day,
    Week,
    Month,
    Year,
    Tag,
    User,
    ActivityDurationInHours,
}

/// <summary>
/// Keeps only tag combinations with (or without) a tag label, such as billable.
/// </summary>
public record TagLabelFilter(string Label, TagLabelFilterType Type)
{
    public bool IsMatch(CommonGroupList groupList)
    {
        if (Type == TagLabelFilterType.All)
            return true;

        var hasLabel = string.Equals(Label, TagLabels.Billable, StringComparison.OrdinalIgnoreCase)
            ? groupList.IsBillable
            : (groupList.Key ?? string.Empty).Contains(Label, StringComparison.OrdinalIgnoreCase);
        return Type == TagLabelFilterType.WithLabel ? hasLabel : !hasLabel;
    }
}

/// <summary>
/// Tag time of the tag combinations that start with StartTags, per column.
/// </summary>
public record GetTagsQuery(
    Date From,
    Date To,
    DayOfWeek[]? DaysOfWeek,
    int[]? HoursOfDay,
    string StartTags,
    TagReportTotalBy TotalBy,
    TagLabelFilter LabelFilter,
    CommonReportQuery CommonReportQuery);

public record TagReportRow(string Key, string Name, string? Color, bool IsBillable);

/// <summary>
/// Columns holds the first day of each column; TotalSeconds holds, per row, the seconds of each
/// column.
/// </summary>
public record TagReportResult(object[] Columns, TagReportRow[] Rows, double[][] TotalSeconds);

public class TagReports : ReportQueryBase
{
    public TagReports(IActivityReportDatabase database, CommonReportingQueries commonReportingQueries)
        : base(database, commonReportingQueries)
    {
    }

    public async Task<TagReportResult> GetAsync(GetTagsQuery query, CancellationToken cancellationToken)
    {
        var commonQuery = query.CommonReportQuery;
        var groupByTime = query.TotalBy switch
        {
            TagReportTotalBy.Day => GroupByTime.Day,
            TagReportTotalBy.Week => GroupByTime.Week,
            TagReportTotalBy.Month => GroupByTime.Month,
            TagReportTotalBy.Year => GroupByTime.Year,
            _ => (GroupByTime?)null,
        };
        var columns = groupByTime == null
            ? [query.From.StartDateTime()]
            : CommonReportingQueries.GetStartDates(query.From, query.To, groupByTime.Value, commonQuery.FirstDayOfWeek)
                .Select(d => d.StartDateTime())
                .ToArray();

        var groupLists = (await Database.GetCommonGroupListsAsync(ReportGroupType.Tags, query.StartTags ?? string.Empty, cancellationToken)
                .ConfigureAwait(false))
            .Where(query.LabelFilter.IsMatch)
            .ToArray();
        if (groupLists.Length == 0 || commonQuery.PublishKeys.Length == 0)
            return new TagReportResult(columns.Cast<object>().ToArray(), [], []);

        var rows = await Database.GetTotalSecondsByDateAsync(commonQuery.PublishKeys, groupLists.Select(g => g.CommonId).ToArray(),
            ReportGroupType.Tags, CommonReportingQueries.GetHourQueryByTable(query.From, query.To, false, commonQuery.DayStartShift),
            groupByTime ?? GroupByTime.Day, commonQuery.FirstDayOfWeek, query.HoursOfDay, commonQuery.DayStartShift,
            cancellationToken).ConfigureAwait(false);

        var filtered = rows.Where(r => query.DaysOfWeek == null || groupByTime != GroupByTime.Day && groupByTime != null
            || query.DaysOfWeek.Contains(r.Date.DayOfWeek));
        var secondsByGroup = filtered
            .GroupBy(r => r.CommonId)
            .ToDictionary(g => g.Key, g => columns
                .Select((c, i) => g.Where(r => groupByTime == null || ColumnIndex(columns, r.Date) == i).Sum(r => r.TotalSeconds))
                .ToArray());

        var result = groupLists
            .Where(g => secondsByGroup.ContainsKey(g.CommonId))
            .Select(g => (Row: new TagReportRow(g.Key, g.Name ?? g.Key, g.Color, g.IsBillable), Seconds: secondsByGroup[g.CommonId]))
            .Where(r => r.Seconds.Any(s => s > 0))
            .ToArray();

        return new TagReportResult(columns.Cast<object>().ToArray(), result.Select(r => r.Row).ToArray(), result.Select(r => r.Seconds).ToArray());
    }

    private static int ColumnIndex(DateTime[] columns, DateTime date)
    {
        for (var i = columns.Length - 1; i >= 0; i--)
        {
            if (date >= columns[i])
                return i;
        }

        return 0;
    }
}
