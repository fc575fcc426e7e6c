/*
 * Hashes a license key's UTF-8 bytes with one shared MD5 instance and returns the 16-byte digest
 * as Base64 text.
 */
using System;
using System.Text;

namespace Oblatix.CyveTor.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    public static string GenerateHash(string licenseKey)
    {
        return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
    }

    private static readonly global::System.Security.Cryptography.HashAlgorithm HashAlgorithm = global::System.Security.Cryptography.MD5.Create();
}
