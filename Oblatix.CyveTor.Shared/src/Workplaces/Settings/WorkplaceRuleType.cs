namespace Oblatix.CyveTor.Shared.Workplaces.Settings;

/// <summary>
/// Which address of the device a workplace rule matches.
/// </summary>
public enum WorkplaceRuleType
{
    /// <summary>The address the server sees the device connect from.</summary>
    ExternalIp,

    /// <summary>The device's own address in its network.</summary>
    LocalIp,
}
