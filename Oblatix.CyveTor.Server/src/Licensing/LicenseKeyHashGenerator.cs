/*
 * Hashes a license key to the Base64 text of the MD5 digest of its UTF-8 bytes; the 16-byte digest
 * always gives 24 characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

    public static string GenerateHash(string licenseKey)
    {
        var bytes = HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey));
        return Convert.ToBase64String(bytes);
    }
}
