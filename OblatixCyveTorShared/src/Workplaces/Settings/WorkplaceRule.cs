using System.Net;

namespace Oblatix.CyveTor.Shared.Workplaces.Settings;

/// <summary>
/// How a rule recognises the network: by the address the server sees (ExternalIp) or by the
/// client computer's own address (LocalIp).
/// </summary>
public enum WorkplaceRuleType
{
    ExternalIp,
    LocalIp,
}

/// <summary>
/// A rule that assigns a workplace to the activities recorded on a network: the address, with the
/// prefix length of the network when the rule covers one.
/// </summary>
public sealed record WorkplaceRule(WorkplaceRuleType RuleType, IPAddress IpAddress, int? SubnetMask, string Workplace)
{
    /// <summary>"10.0.0.0/8", or the address alone.</summary>
    public string FormatIpAddress() => SubnetMask is { } prefix ? $"{IpAddress}/{prefix}" : IpAddress.ToString();
}

/// <summary>
/// A rule as stored in "workplace.rules" and sent to the clients.
/// </summary>
public sealed record WorkplaceRuleSettings(string RuleType, string IpAddress, string Workplace);

/// <summary>
/// The whole "workplace" settings section as the clients get it.
/// </summary>
public sealed record WorkplaceSettings(bool Enabled, string DefaultWorkplace, WorkplaceRuleSettings[] Rules);
