using System.Text;

namespace Oblatix.CyveTor.Server.Licensing;

internal static class LicenseUtilities
{
    /// <summary>
    /// A short checksum of a licence name (0-999, as decimal text), which the key's product info
    /// carries to tie the key to the name. Case and surrounding spaces of the name do not count.
    /// </summary>
    public static string Checksum(string licenseName)
    {
        var bytes = Encoding.UTF8.GetBytes((licenseName ?? "").Trim().ToUpperInvariant());
        var sum = 0;
        for (var i = 0; i < bytes.Length; i++)
            sum = (sum * 31 + bytes[i]) % 1000;
        return sum.ToString();
    }
}
