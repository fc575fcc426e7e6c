/*
 * Hands key and IV bytes to Crypto and SecondaryCrypto, and both methods must run before Crypto
 * can encrypt or decrypt. Crypto's strings become bytes by casting each char, which keeps only its
 * low eight bits.
 */
using System;
using System.Linq;

namespace Oblatix.CyveTor.Shared
{
    internal static class CryptoInitializer
    {
        internal static void InitializeKeys()
        {
            var key = "CRYPTO_KEY_PLACEHOLDER";
            Crypto.Initialize(key.Select(c => (byte)c).ToArray());
            SecondaryCrypto.Initialize(Convert.FromBase64String("SECONDARY_KEY_PLACEHOLDER"));
        }

        internal static void InitializeIVs()
        {
            var iv = "CRYPTO_IV_PLACEHOLDER";
            Crypto.InitializeIV(iv.Select(c => (byte)c).ToArray());
            SecondaryCrypto.InitializeIV(Convert.FromBase64String("SECONDARY_IV_PLACEHOLDER"));
        }
    }
}
