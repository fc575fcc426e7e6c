using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.DeviceInformation;

/// <summary>
/// A device as timelines name it: its environment id and the name it reports.
/// </summary>
public record DeviceInfo(string EnvironmentId, string? DeviceName = null)
{
    /// <summary>
    /// The server's own environment settings name the server's device.
    /// </summary>
    public static implicit operator DeviceInfo(EnvironmentSettings environment) =>
        new(environment.EnvironmentId, environment.DeviceName);
}
