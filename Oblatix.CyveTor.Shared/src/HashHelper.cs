using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared;

/// <summary>Content hashes (SHA-256) for ETags, keys and icons.</summary>
public static class HashHelper
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static byte[] GetHash(byte[] data) => SHA256.HashData(data);

    public static byte[] GetHash(string text) => GetHash(Encoding.UTF8.GetBytes(text));

    /// <summary>The SHA-256 hash of the UTF-8 text, Base64 encoded.</summary>
    public static string GetHashAsBase64String(this string text) => Convert.ToBase64String(GetHash(text));

    public static string GetHashAsBase64String(byte[] data) => Convert.ToBase64String(GetHash(data));

    /// <summary>The SHA-256 hash of the UTF-8 text, Base32 encoded (RFC 4648 alphabet, no padding).</summary>
    public static string GetHashAsBase32String(this string text) => ToBase32(GetHash(text));

    /// <summary>A short key of an icon, the same for the same icon content.</summary>
    public static string GetIconHash(byte[] icon) => GetHashAsBase64String(icon);

    /// <summary>A short key of an icon, the same for the same icon content.</summary>
    public static string GetIconHash(string icon) => GetHashAsBase64String(icon);

    public static string ToBase32(byte[] data)
    {
        var result = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                result.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        if (bits > 0)
        {
            result.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }

        return result.ToString();
    }
}
