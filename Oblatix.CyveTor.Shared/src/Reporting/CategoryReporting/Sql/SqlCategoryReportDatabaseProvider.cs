using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Oblatix.CyveTor.Shared.Reporting.CategoryReporting.Sql;

/// <summary>
/// The category group-time tables (time per category and hour, and per category, year, hour of day and weekday).
/// </summary>
public class SqlCategoryReportDatabaseProvider
{
    private readonly string _tablePrefix;

    public SqlCategoryReportDatabaseProvider(string tablePrefix)
    {
        _tablePrefix = tablePrefix;
    }

    public ReportGroupType ReportGroupType => ReportGroupType.Category;

    public string GetTimeTableName(ActivityReportTimeGrouping timeGrouping) =>
        ActivityReportTables.GetGroupTimeTableName(_tablePrefix, timeGrouping, (byte)ReportGroupType);
}
