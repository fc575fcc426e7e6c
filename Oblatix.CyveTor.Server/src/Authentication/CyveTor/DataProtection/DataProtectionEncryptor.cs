/*
 * Holds a process-wide AES key and IV and uses them to turn data protection key XML into bytes and
 * back. InitializeFromFile, or SetKey and SetIv, must run before Encrypt or Decrypt; otherwise
 * both throw. Encrypt serialises the element through a CryptoStream into memory, and Decrypt runs
 * the bytes through the matching decryptor and parses the result as XML. The state is static, so
 * every caller in the process shares one key and IV.
 */
#nullable enable
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.DataProtection;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal static class DataProtectionEncryptor
{
    private static Func<byte[]>? _getKey;
    private static Func<byte[]>? _getIv;

    internal static void SetKey(byte[] key)
    {
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    /// <summary>
    /// Sets the key and IV from the installation's secret file (a 32-byte AES key followed by a
    /// 16-byte IV), which is made with random bytes, readable by its owner only, when it does not
    /// exist yet.
    /// </summary>
    internal static void InitializeFromFile(string path)
    {
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // CreateNew makes the call throw instead of overwriting if the file appeared after the
            // existence check.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var stream = new FileStream(path, options);
            stream.Write(RandomNumberGenerator.GetBytes(48));
        }

        var secret = File.ReadAllBytes(path);
        // A file of any other length, for example 47 bytes from a partial write, is rejected
        // rather than split into a short key.
        if (secret.Length != 48)
            throw new InvalidOperationException($"The data protection secret '{path}' is not 48 bytes long.");
        // Bytes 0..31 become the AES-256 key and bytes 32..47 the 16-byte IV.
        SetKey(secret[..32]);
        SetIv(secret[32..]);
    }

    public static byte[] Encrypt(XElement element)
    {
        if(_getKey == null || _getIv == null)
        {
            throw new InvalidOperationException("Not initialized");
        }

        using var aes = Aes.Create();
        using var encryptor = aes.CreateEncryptor(_getKey(), _getIv());
        using var stream = new MemoryStream();
        using var cryptoStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write);

        element.Save(cryptoStream);
        // Writes the final padded block; without it the memory stream would lack the last block of
        // ciphertext.
        cryptoStream.FlushFinalBlock();

        stream.Position = 0;
        return stream.ToArray();
    }

    public static XElement Decrypt(byte[] content)
    {
        if(_getKey == null || _getIv == null)
        {
            throw new InvalidOperationException("Not initialized");
        }

        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(_getKey(), _getIv());
        using var stream = new MemoryStream();
        using var cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Write);

        cryptoStream.Write(content);
        // Content that does not decrypt to valid padding makes this throw, which the key
        // repository catches when loading files.
        cryptoStream.FlushFinalBlock();

        stream.Position = 0;
        return XElement.Load(stream);
    }
}
