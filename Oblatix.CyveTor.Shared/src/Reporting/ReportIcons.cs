using System.Security.Cryptography;

namespace Oblatix.CyveTor.Shared.Reporting;

public static class ReportIcons
{
    /// <summary>
    /// A 16-character hex hash of icon bytes, stable across reports, for icon URLs and caching.
    /// </summary>
    public static string GetHash(byte[] icon) => Convert.ToHexString(SHA256.HashData(icon), 0, 8).ToLowerInvariant();
}
