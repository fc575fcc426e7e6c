using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Encrypts the secrets kept with users and plugins (tokens, cookie, lock and reset secrets) with
/// AES-256. The same text always gives the same result (the IV is an HMAC of the text), because users
/// are looked up by their encrypted token or secret. The result is Base64 text.
/// </summary>
public static class EncryptionHelper
{
    private static readonly byte[] EncryptionKey = SHA256.HashData(Encoding.UTF8.GetBytes("Oblatix.CyveTor.Server.EncryptionHelper/encryption"));
    private static readonly byte[] IvKey = SHA256.HashData(Encoding.UTF8.GetBytes("Oblatix.CyveTor.Server.EncryptionHelper/iv"));

    /// <summary>Null stays null.</summary>
    public static string? Encrypt(string? value)
    {
        if (value == null)
            return null;

        var plain = Encoding.UTF8.GetBytes(value);
        var iv = HMACSHA256.HashData(IvKey, plain)[..16];
        using var aes = Aes.Create();
        aes.Key = EncryptionKey;
        var cipher = aes.EncryptCbc(plain, iv);
        return Convert.ToBase64String([.. iv, .. cipher]);
    }

    /// <summary>Null stays null; text that was not made by Encrypt throws CryptographicException.</summary>
    public static string? Decrypt(string? value)
    {
        if (value == null)
            return null;

        byte[] data;
        try
        {
            data = Convert.FromBase64String(value);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("The value is not encrypted text.", ex);
        }

        if (data.Length < 32)
            throw new CryptographicException("The value is not encrypted text.");

        using var aes = Aes.Create();
        aes.Key = EncryptionKey;
        var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        return Encoding.UTF8.GetString(plain);
    }
}
