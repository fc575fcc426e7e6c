namespace Oblatix.CyveTor.Shared.DatabaseRegistry;

/// <summary>
/// One value of a database's registry; Timestamp changes with each write.
/// </summary>
public sealed record DatabaseRegistryRow(string RegistryKey, string Value, string Timestamp, DateTime UpdatedUtcTime);
