namespace Oblatix.CyveTor.Shared.DatabaseVersioning;

/// <summary>
/// The schema version the last server that used the database knew for a database name; a
/// server that knows only older versions must not use it.
/// </summary>
public sealed record DatabaseLastUseRow(string DatabaseName, Version LatestKnownVersion, string Timestamp, DateTime UpdatedUtcTime);
