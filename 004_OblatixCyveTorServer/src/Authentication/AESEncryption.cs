/*
 * Encrypts an XElement into AES bytes and decrypts such bytes back into an XElement, using a key
 * and IV held in static delegates. SetKey and SetIV must both be called before either method, or
 * the method throws InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Oblatix.CyveTor.Server.Authentication;

internal static class AESEncryption
{
	/// <summary>
	/// Each setter captures the given array in a lambda, so later changes to that array show up in
	/// every following encrypt or decrypt.
	/// </summary>
	private static Func<byte[]> GetKey;
	private static Func<byte[]> GetIV;

	public static void SetKey(byte[] value)
	{
		GetKey = () => value;
	}
	public static void SetIV(byte[] value)
	{
		GetIV = () => value;
	}
	public static byte[] Encrypt(XElement xmlData)
	{
		if (GetKey is null || GetIV is null)
		{
			throw new InvalidOperationException("AES encryption in DataProtectionAutofacXmlRepository is not initialized!");
		}
		byte[] encrypted;
		using Aes algorithm = Aes.Create();
		using ICryptoTransform encryptor = algorithm.CreateEncryptor(GetKey(), GetIV());
		using MemoryStream memoryStream = new MemoryStream();
		using CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

		xmlData.Save(cryptoStream);

		// Writes the final padded block, without which the last partial block would be missing
		// from the output.
		cryptoStream.FlushFinalBlock();
		memoryStream.Position = 0;
		encrypted = memoryStream.ToArray();
		return encrypted;
	}
	public static XElement Decrypt(byte[] cipher)
	{
		if (GetKey is null || GetIV is null)
		{
			throw new InvalidOperationException("AES encryption in DataProtectionAutofacXmlRepository is not initialized!");
		}
		XElement xmlData;
		using Aes algorithm = Aes.Create();
		using ICryptoTransform decryptor = algorithm.CreateDecryptor(GetKey(), GetIV());
		using MemoryStream memoryStream = new MemoryStream();
		using CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);

		cryptoStream.Write(cipher);
		cryptoStream.FlushFinalBlock();
		
		memoryStream.Position = 0;
		xmlData = XElement.Load(memoryStream);

		return xmlData;
	}
}
