namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// This server's own environment: the id its own timelines (server tags, auto tags, plugins)
/// carry, and the device name shown for them.
/// </summary>
public sealed record EnvironmentSettings(string EnvironmentId, string DeviceName);
