using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>
/// Active time in a range, grouped by GroupBy. ActiveTags limits the tags that count as active
/// time (null: all); ExcludeActiveTags makes them the tags that don't count.
/// </summary>
public record GetActiveTimeQuery(
    Date From,
    Date To,
    DayOfWeek[]? DaysOfWeek,
    int[]? HoursOfDay,
    GroupByUnit GroupBy,
    CommonReportQuery CommonReportQuery,
    string[]? ActiveTags,
    bool ExcludeActiveTags);
