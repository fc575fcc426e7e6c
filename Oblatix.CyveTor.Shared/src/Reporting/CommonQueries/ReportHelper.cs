using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Reporting.CommonQueries;

public static class ReportHelper
{
    /// <summary>
    /// The hash a group or group list key is found by: SHA-1 of the upper-cased key, as 40 hex
    /// characters, so keys that differ only in case share one common group.
    /// </summary>
    public static string CreateKeyHash(string key) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes((key ?? string.Empty).ToUpperInvariant())));

    /// <summary>The upper-case form of a key that key-start searches compare with (at most 400 characters).</summary>
    public static string CreateUpperKey(string key)
    {
        var upper = (key ?? string.Empty).ToUpperInvariant();
        return upper.Length > 400 ? upper[..400] : upper;
    }
}
