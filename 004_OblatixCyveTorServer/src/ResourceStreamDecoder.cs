using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

/// <summary>
/// Unpacks an embedded resource. The layout is a masked header, the IV, then a payload that may be
/// encrypted and/or compressed.
/// </summary>
internal class ResourceStreamDecoder
{
    public static Stream Decode(Stream input)
    {
        var reader = new BinaryReader(input);
        // Length prefixes come first: a UInt16 header length and a one-byte IV length.
        int headerLength = reader.ReadUInt16();
        byte[] header = new byte[headerLength];
        reader.Read(header, 0, headerLength);
        int ivLength = reader.ReadByte();
        byte[] iv = new byte[ivLength];
        reader.Read(iv, 0, iv.Length);
        // The header is unmasked with the IV repeated cyclically; its fields can only be parsed
        // after this.
        for (int i = 0; i < headerLength; i++)
            header[i] = (byte)(header[i] ^ iv[i % ivLength]);

        byte flags;
        SymmetricAlgorithm algorithm;
        using (var headerReader = new BinaryReader(new MemoryStream(header, false)))
        {
            // The leading string is skipped.
            headerReader.ReadString();
            flags = headerReader.ReadByte();
            byte algorithmCode = headerReader.ReadByte();
            byte keyOffset = headerReader.ReadByte();
            int keyLength = headerReader.ReadByte();
            byte[] key = new byte[keyLength];
            headerReader.Read(key, 0, keyLength);
            // A key offset of 64 or more means the key is taken from the assembly's public key,
            // starting at keyOffset + 12.
            if (keyOffset < 64)
            {
                headerReader.Read(key, 0, keyLength);
            }
            else
            {
                byte[]? publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
                if (publicKey == null)
                    throw new InvalidOperationException();
                Buffer.BlockCopy(publicKey, keyOffset + 12, key, 0, keyLength);
            }

            algorithm = CreateAlgorithm(algorithmCode);
            algorithm.IV = iv;
            algorithm.Key = key;
        }

        var output = new MemoryStream();
        // Flag 2 means encrypted and flag 1 means compressed. Decryption runs first, so the
        // decrypted bytes are what gets inflated.
        if ((flags & 2) != 0)
        {
            using (var cryptoStream = new CryptoStream(reader.BaseStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
            {
                CopyStream(cryptoStream, output);
            }

            if ((flags & 1) != 0)
            {
                output.Position = 0L;
                var decompressed = new MemoryStream();
                Inflater.Inflate(output, decompressed);
                output = decompressed;
            }
        }
        else if (flags == 1)
        {
            Inflater.Inflate(reader.BaseStream, output);
        }
        else
        {
            CopyStream(reader.BaseStream, output);
        }

        // The stream is rewound so callers read from the start.
        output.Position = 0L;
        return output;
    }

    /// <summary>
    /// Maps the header's algorithm code to a cipher; an unknown code throws NotSupportedException.
    /// </summary>
    public static SymmetricAlgorithm CreateAlgorithm(byte code)
    {
        switch (code)
        {
            case 1:
                return DES.Create();
            case 2:
                return Aes.Create();
            case 3:
                return TripleDES.Create();
            case 4:
                return Rijndael.Create();
            case 5:
                return RC2.Create();
            case 6:
                return new XorAlgorithm();
            default:
                throw new NotSupportedException(string.Format("Not supported encryption code {0}", code));
        }
    }

    public static void CopyStream(Stream source, Stream destination)
    {
        byte[] buffer = new byte[4096];
        while (true)
        {
            int read = source.Read(buffer, 0, buffer.Length);
            if (read <= 0)
                return;
            destination.Write(buffer, 0, read);
        }
    }
}
