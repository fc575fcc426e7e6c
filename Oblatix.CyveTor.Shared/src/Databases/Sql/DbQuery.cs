using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// A SQL text with its parameters.
/// </summary>
public sealed record DbQuery(string Sql, DbQueryParameter[] Parameters)
{
    public static DbQuery Create(string sql, params DbQueryParameter[] parameters) => new(sql, parameters);
}
