/*
 * Encrypts UTF-8 text with Triple DES using a process-wide key and IV held in static fields, and
 * returns Base64; Decrypt reverses this. Initialize and InitializeIV must both run before Encrypt
 * or Decrypt, or EnsureIsInitialized throws InvalidOperationException. Each call creates and
 * disposes its own TripleDES instance and transform, so no cipher state is kept between calls.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared
{
    internal static class Crypto
    {
        private static byte[]? Key;
        private static byte[]? IV;

        internal static void Initialize(byte[] key)
        {
            Key = key;
        }

        internal static void InitializeIV(byte[] iv)
        {
            IV = iv;
        }

        internal static string Encrypt(string text)
        {
            EnsureIsInitialized();
            TripleDES des = TripleDES.Create();
            try
            {
                using ICryptoTransform encryptor = des.CreateEncryptor(Key!, IV!);
                var data = Encoding.UTF8.GetBytes(text);
                // TransformFinalBlock processes the whole input at once with the algorithm's
                // default mode and padding, so text of any length works.
                var result = encryptor.TransformFinalBlock(data, 0, data.Length);
                return Convert.ToBase64String(result);
            }
            finally
            {
                if (des != null)
                    des.Dispose();
            }
        }

        internal static string Decrypt(string text)
        {
            EnsureIsInitialized();
            var des = TripleDES.Create();
            try
            {
                using ICryptoTransform decryptor = des.CreateDecryptor(Key!, IV!);
                // Input that is not valid Base64 throws FormatException here, before any
                // decryption.
                var data = Convert.FromBase64String(text);
                var result = decryptor.TransformFinalBlock(data, 0, data.Length);
                return Encoding.UTF8.GetString(result);
            }
            finally
            {
                if (des != null)
                    des.Dispose();
            }
        }

        private static void EnsureIsInitialized()
        {
            if (Key is null || IV is null)
                throw new InvalidOperationException("Crypto class is not initialized");
        }
    }
}
