namespace Oblatix.CyveTor.Shared.Reporting.EnvironmentReporting.Sql;

/// <summary>
/// SQL of the Environment report table: the operating system of each environment (device) that
/// has a report.
/// </summary>
public class SqlEnvironmentReportDatabaseProvider
{
    public SqlEnvironmentReportDatabaseProvider(string tablePrefix)
    {
        TableName = tablePrefix + "Environment";
    }

    public string TableName { get; }

    public string DeleteEnvironmentSql() => $"delete from {TableName} where EnvironmentId = @EnvironmentId";

    public string CreateEnvironmentSql() => $"insert into {TableName} (EnvironmentId, OperatingSystem) values (@EnvironmentId, @OperatingSystem)";
}
