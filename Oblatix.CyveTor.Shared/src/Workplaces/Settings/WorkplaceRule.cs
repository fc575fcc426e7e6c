using System.Net;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Workplaces.Settings;

/// <summary>
/// A rule "devices at this address (or network) work at this workplace", stored as text:
/// rule type ("externalIp", "localIp"), address ("10.1.0.0/16" or "10.1.2.3") and workplace.
/// </summary>
public sealed record WorkplaceRule
{
    [JsonConstructor]
    public WorkplaceRule(string ruleType, string ipAddress, string workplace)
    {
        RuleType = ruleType;
        IpAddress = ipAddress;
        Workplace = workplace;
    }

    public WorkplaceRule(WorkplaceRuleType ruleType, IPAddress ipAddress, int? prefixLength, string workplace)
        : this(
            WorkplaceSettingsFormatter.FormatWorkplaceRuleType(ruleType),
            prefixLength is null ? ipAddress.ToString() : ipAddress + "/" + prefixLength,
            workplace)
    {
    }

    public string RuleType { get; }

    public string IpAddress { get; }

    public string Workplace { get; }

    /// <summary>
    /// Whether the address lies in the rule's address or network.
    /// </summary>
    public bool Matches(IPAddress address)
    {
        if (!WorkplaceSettingsFormatter.TryParseIpAddress(IpAddress, out var ruleAddress, out var prefixLength, null))
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (prefixLength is null)
            return ruleAddress.Equals(address);
        return new IPNetwork(ruleAddress, prefixLength.Value).Contains(address);
    }
}
