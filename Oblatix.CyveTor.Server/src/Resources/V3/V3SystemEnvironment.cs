/*
 * Combines an optional timeline environment id and an optional `SystemEnvironment` into one
 * object.
 */
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3SystemEnvironment
{
    public string? EnvironmentId { get; set; }
    public string? DeviceName { get; set; }

    public static V3SystemEnvironment? Create(string? timelineEnvironmentId, SystemEnvironment? systemEnvironment)
    {
        // Returns null only when both inputs are null. Otherwise the id from `SystemEnvironment`
        // wins, and the timeline id is the fallback. `DeviceName` can be set only from
        // `SystemEnvironment`, so it stays null when that object is missing.
        if (systemEnvironment == null && timelineEnvironmentId == null) return null;
        return new()
        {
            EnvironmentId = systemEnvironment?.EnvironmentId ?? timelineEnvironmentId,
            DeviceName = systemEnvironment?.DeviceName
        };
    }
}
