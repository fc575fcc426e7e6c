namespace Oblatix.CyveTor.Shared.DatabaseVersioning;

/// <summary>
/// The schema version of one database name (e.g. "Document") as stored in its registry.
/// </summary>
public sealed record DatabaseVersionRow(string DatabaseName, Version Version, string Timestamp, DateTime UpdatedUtcTime);
