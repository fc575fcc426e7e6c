using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Shared.Timelines.Diagnostics;

/// <summary>
/// What the server knows about one device (environment) that timelines come from: the system
/// environment it last reported, its owner, and the display name a user gave it.
/// </summary>
public record TimelineEnvironment(
    SystemEnvironment Environment,
    int? OwnerId,
    string? GivenDisplayName,
    bool IsExternal,
    DateTime UpdatedUtcTime,
    RandomSequence Timestamp)
{
    /// <summary>The name given to the device, or else the name the device reported.</summary>
    public string? DeviceDisplayName => GivenDisplayName ?? Environment?.DeviceName ?? Environment?.DeviceSystemName;
}
