using System;
using System.Security.Cryptography;

/// <summary>
/// Byte-wise XOR transform that serves as both encryptor and decryptor, because XOR undoes itself.
/// </summary>
internal sealed class XorAlgorithm : SymmetricAlgorithm, ICryptoTransform, IDisposable
{
    public XorAlgorithm()
    {
        LegalKeySizesValue = new[] { new KeySizes(128, 128, 0) };
        KeySize = 128;
        LegalBlockSizesValue = new[] { new KeySizes(128, 128, 0) };
        BlockSize = 128;
    }

    public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
    {
        // Copies into the existing Key and IV arrays, so key and iv must be no longer than those
        // (16 bytes).
        key.CopyTo(Key, 0);
        iv.CopyTo(IV, 0);
        return this;
    }

    public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
    {
        key.CopyTo(Key, 0);
        iv.CopyTo(IV, 0);
        return this;
    }

    public override void GenerateIV()
    {
        byte[] iv = new byte[16];
        RandomNumberGenerator.Fill(iv);
        IV = iv;
    }

    public override void GenerateKey()
    {
        byte[] key = new byte[16];
        RandomNumberGenerator.Fill(key);
        Key = key;
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        int keyLength = Key.Length;
        int ivLength = IV.Length;
        for (int i = 0; i < inputCount; i++)
        {
            // Each IV byte, taken cyclically, selects the key byte. For example, an IV byte of 20
            // with a 16-byte key uses Key[4].
            int ivByte = IV[i % ivLength];
            outputBuffer[i + outputOffset] = (byte)(inputBuffer[i + inputOffset] ^ Key[ivByte % keyLength]);
        }
        return inputCount;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        byte[] output = new byte[inputCount];
        TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
        return output;
    }

    public bool CanReuseTransform => true;

    public bool CanTransformMultipleBlocks => true;

    public int InputBlockSize => 16;

    public int OutputBlockSize => 16;
}
