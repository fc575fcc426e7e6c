using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Databases.Sql.Timelines;

/// <summary>
/// Table names of one change log. The key is hashed, so any key gives a short name of letters,
/// digits and underscores that is safe to put into SQL text; the same key always gives the same
/// names.
/// </summary>
public static class SqlChangeLogTableNameGenerator
{
    public const string TableNamePrefix = "Cl_";

    public static string GetChangeLogChangeTableName(string changeLogKey) => $"{GetBaseName(changeLogKey)}_Change";

    public static string GetChangeLogContentTableName(string changeLogKey) => $"{GetBaseName(changeLogKey)}_Content";

    public static string GetEntitySourceMapTableName(string changeLogKey) => $"{GetBaseName(changeLogKey)}_SourceMap";

    internal static string GetBaseName(string changeLogKey) => TableNamePrefix + Hash(changeLogKey);

    internal static string Hash(string text)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }
}
