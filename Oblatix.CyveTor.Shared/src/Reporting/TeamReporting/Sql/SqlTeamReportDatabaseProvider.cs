using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Oblatix.CyveTor.Shared.Reporting.TeamReporting.Sql;

/// <summary>
/// The team group-time tables (time per team and hour, and per team, year, hour of day and weekday).
/// </summary>
public class SqlTeamReportDatabaseProvider
{
    private readonly string _tablePrefix;

    public SqlTeamReportDatabaseProvider(string tablePrefix)
    {
        _tablePrefix = tablePrefix;
    }

    public ReportGroupType ReportGroupType => ReportGroupType.Team;

    public string GetTimeTableName(ActivityReportTimeGrouping timeGrouping) =>
        ActivityReportTables.GetGroupTimeTableName(_tablePrefix, timeGrouping, (byte)ReportGroupType);
}
