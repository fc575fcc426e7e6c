/*
 * Passes encryption and decryption straight through to EncryptionHelper and adds DOrNull, which
 * turns a failed decryption into null.
 */
using System.Reflection;
using System.Security.Cryptography;
using Oblatix.CyveTor.Server.Encryption;

namespace Oblatix.CyveTor.Server.Encryption;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal class PluginEncryption : IE
{
    [Obfuscation(Exclude = true, Feature = "renaming")]
    public string E(string value)
    {
        return EncryptionHelper.Encrypt(value)!;
    }

    [Obfuscation(Exclude = true, Feature = "renaming")]
    public string D(string value)
    {
        return EncryptionHelper.Decrypt(value)!;
    }

    [Obfuscation(Exclude = true, Feature = "renaming")]
    public string? DOrNull(string value)
    {
        // Only CryptographicException becomes null, so input that cannot be decrypted gives null,
        // while any other exception still reaches the caller.
        try
        {
            return D(value);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
