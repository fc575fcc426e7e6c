/*
 * Builds a batched delete for one report's rows: each run removes rows whose key is among up to
 * 1000 selected keys.
 */
namespace Shared.Storage.MsSql.Reporting
{
    public static class MsSqlReportDatabaseProviderHelper
    {
        public static string CollectTableGarbageSql(string tableName, string keyColumnName)
        {
            return $"delete from {tableName} where ReportId = @ReportId and {keyColumnName} in " +
                   $"(select top 1000 {keyColumnName} from {tableName} where ReportId = @ReportId)";
        }
    }
}
