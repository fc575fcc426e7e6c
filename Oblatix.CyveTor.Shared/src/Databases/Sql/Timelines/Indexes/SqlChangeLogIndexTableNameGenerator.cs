namespace Oblatix.CyveTor.Shared.Databases.Sql.Timelines.Indexes;

/// <summary>
/// Table names of one index of one change log, built like the change log's own table names.
/// </summary>
public static class SqlChangeLogIndexTableNameGenerator
{
    public const string TableNamePrefix = "Cli_";

    public static string GetChangeLogIndexTableName(string changeLogKey, string indexName, string? tableNameSuffix = null)
    {
        // PostgreSQL keeps 63 characters of a name: 4 + 20 + 1 + 12 + 1 + 16 at most.
        var indexPart = SqlChangeLogTableNameGenerator.Hash(indexName)[..12];
        var suffix = tableNameSuffix == null ? "" : new string(tableNameSuffix.Where(char.IsLetterOrDigit).Take(16).ToArray());
        return $"{TableNamePrefix}{SqlChangeLogTableNameGenerator.Hash(changeLogKey)[..20]}_{indexPart}" +
               (suffix.Length == 0 ? "" : "_" + suffix);
    }
}
