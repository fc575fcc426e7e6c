/*
 * Builds a report-scoped delete that removes at most 1000 key values per execution, so clearing a
 * large report takes repeated runs.
 */
namespace Shared.Storage.PostgreSql.Reporting;

public static class PostgreSqlReportDatabaseProviderHelper
{
    public static string CollectTableGarbageSql(string tableName, string keyColumnName)
    {
        return $"delete from {tableName} where ReportId = @ReportId and {keyColumnName} in " +
               $"(select {keyColumnName} from {tableName} where ReportId = @ReportId limit 1000)";
    }
}
