using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Shared.Workplaces.Settings;

public static class WorkplaceSettingsFormatter
{
    public static string FormatWorkplaceRuleType(WorkplaceRuleType ruleType) => ruleType switch
    {
        WorkplaceRuleType.ExternalIp => nameof(WorkplaceRuleType.ExternalIp),
        WorkplaceRuleType.LocalIp => nameof(WorkplaceRuleType.LocalIp),
        _ => throw new ArgumentOutOfRangeException(nameof(ruleType), ruleType, null),
    };

    /// <summary>
    /// Null for a text that names no rule type.
    /// </summary>
    public static WorkplaceRuleType? ParseWorkplaceRuleType(string? ruleType) => ruleType switch
    {
        nameof(WorkplaceRuleType.ExternalIp) => WorkplaceRuleType.ExternalIp,
        nameof(WorkplaceRuleType.LocalIp) => WorkplaceRuleType.LocalIp,
        _ => null,
    };

    /// <summary>
    /// Reads an IPv4 or IPv6 address, optionally followed by its network: a prefix length
    /// ("192.168.1.0/24", "fd00::/8") or, for IPv4, a mask ("192.168.1.0/255.255.255.0", which
    /// gives prefix 24). A mask whose bits are not contiguous, a prefix beyond the address's bits
    /// or anything else fails.
    /// </summary>
    public static bool TryParseIpAddress(string? text, out IPAddress ipAddress, out int? subnetMask, ILogger? logger)
    {
        ipAddress = IPAddress.None;
        subnetMask = null;
        var trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return false;

        var slash = trimmed.IndexOf('/');
        var addressText = slash < 0 ? trimmed : trimmed[..slash];
        if (!TryParseAddress(addressText, out var address))
        {
            logger?.LogDebug("Invalid workplace rule address {Address}", text);
            return false;
        }

        int? prefix = null;
        if (slash >= 0)
        {
            var maskText = trimmed[(slash + 1)..];
            var maxBits = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            if (int.TryParse(maskText, NumberStyles.None, CultureInfo.InvariantCulture, out var length) && length <= maxBits)
            {
                prefix = length;
            }
            else if (address.AddressFamily == AddressFamily.InterNetwork && TryParseAddress(maskText, out var mask)
                     && mask.AddressFamily == AddressFamily.InterNetwork && TryGetPrefixLength(mask, out var maskLength))
            {
                prefix = maskLength;
            }
            else
            {
                logger?.LogDebug("Invalid workplace rule network {Address}", text);
                return false;
            }
        }

        ipAddress = address;
        subnetMask = prefix;
        return true;
    }

    /// <summary>
    /// Only dotted IPv4 with four parts or IPv6; IPAddress.TryParse alone would also take "1" or
    /// "1.2".
    /// </summary>
    private static bool TryParseAddress(string text, out IPAddress address)
    {
        address = IPAddress.None;
        if (!IPAddress.TryParse(text, out var parsed))
            return false;
        if (parsed.AddressFamily == AddressFamily.InterNetwork && text.Split('.').Length != 4)
            return false;
        if (parsed.AddressFamily != AddressFamily.InterNetwork && parsed.AddressFamily != AddressFamily.InterNetworkV6)
            return false;
        address = parsed;
        return true;
    }

    private static bool TryGetPrefixLength(IPAddress mask, out int length)
    {
        var bytes = mask.GetAddressBytes();
        var bits = ((uint)bytes[0] << 24) | ((uint)bytes[1] << 16) | ((uint)bytes[2] << 8) | bytes[3];
        length = System.Numerics.BitOperations.PopCount(bits);
        // Contiguous ones from the top: the inverted mask plus one is a power of two.
        var inverted = ~bits;
        return (inverted & (inverted + 1)) == 0;
    }
}
