using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Oblatix.CyveTor.Shared.Reporting.UserReporting.Sql;

/// <summary>
/// The user group-time tables (time per user and hour, and per user, year, hour of day and weekday).
/// </summary>
public class SqlUserReportDatabaseProvider
{
    private readonly string _tablePrefix;

    public SqlUserReportDatabaseProvider(string tablePrefix)
    {
        _tablePrefix = tablePrefix;
    }

    public ReportGroupType ReportGroupType => ReportGroupType.User;

    public string GetTimeTableName(ActivityReportTimeGrouping timeGrouping) =>
        ActivityReportTables.GetGroupTimeTableName(_tablePrefix, timeGrouping, (byte)ReportGroupType);
}
