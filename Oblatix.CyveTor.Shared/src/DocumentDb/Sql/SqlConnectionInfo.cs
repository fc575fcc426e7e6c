using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Oblatix.CyveTor.Shared.DocumentDb.Sql;

/// <summary>
/// How to reach one database. Key names it among the server's databases (it keys pools, version
/// rows and upgrade records); DatabaseType is one of DatabaseTypes.
/// </summary>
public sealed record SqlConnectionInfo(
    string? Key,
    string? Provider,
    string? ConnectionString,
    string? DatabaseType,
    SqlConnectionPoolInfo ConnectionPool);
