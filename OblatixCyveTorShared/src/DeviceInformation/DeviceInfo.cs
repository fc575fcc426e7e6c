namespace Oblatix.CyveTor.Shared.DeviceInformation;

/// <summary>
/// A device as timelines name it: its environment id and the name it reports.
/// </summary>
public record DeviceInfo(string EnvironmentId, string? DeviceName = null);
