using System.Net;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Shared.Workplaces.Settings;

public static class WorkplaceSettingsFormatter
{
    public static string FormatWorkplaceRuleType(WorkplaceRuleType ruleType) =>
        ruleType switch
        {
            WorkplaceRuleType.ExternalIp => "externalIp",
            WorkplaceRuleType.LocalIp => "localIp",
            _ => throw new ArgumentOutOfRangeException(nameof(ruleType), ruleType, null),
        };

    /// <summary>
    /// The rule type of the text (in any case), or null when it names none.
    /// </summary>
    public static WorkplaceRuleType? ParseWorkplaceRuleType(string? text) =>
        Enum.GetValues<WorkplaceRuleType>()
            .Where(t => string.Equals(FormatWorkplaceRuleType(t), text?.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(t => (WorkplaceRuleType?)t)
            .FirstOrDefault();

    /// <summary>
    /// Reads "address" or "address/prefix length" (IPv4 or IPv6); the prefix length must fit the
    /// address family. A failure is logged (when a logger is given) and gives false.
    /// </summary>
    public static bool TryParseIpAddress(string? text, out IPAddress ipAddress, out int? prefixLength, ILogger? logger)
    {
        ipAddress = IPAddress.None;
        prefixLength = null;
        var parts = (text ?? "").Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address))
        {
            logger?.LogInformation("Not an IP address: '{IpAddress}'", text);
            return false;
        }

        if (parts.Length == 2)
        {
            var maxLength = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
            if (!int.TryParse(parts[1], out var length) || length < 0 || length > maxLength)
            {
                logger?.LogInformation("Not an IP network prefix length: '{IpAddress}'", text);
                return false;
            }

            prefixLength = length;
        }

        ipAddress = address;
        return true;
    }
}
