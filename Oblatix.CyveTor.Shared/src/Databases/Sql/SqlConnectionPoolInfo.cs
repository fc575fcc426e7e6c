namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// Limits of a connection pool; unset values take the provider's defaults.
/// </summary>
public sealed record SqlConnectionPoolInfo(
    string? Name,
    int? MaxConnections = null,
    TimeSpan? MaxConnectionIdleTime = null,
    TimeSpan? MaxConnectionAge = null);
