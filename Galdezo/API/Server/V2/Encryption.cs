/*
 * Encrypts and decrypts strings with AES under a key hashed from a key id and a key. Encrypt puts
 * a fresh random IV before the ciphertext, and Decrypt reads the IV back from the first 16 bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galdezo.API.Server.V2
{
	/// <summary>Secrets exchanged with the zone (credential passwords): AES-256-CBC keyed by the device key, IV first, base64.</summary>
	public static class Encryption
	{
		static byte[] Key(string keyId, string key)
		{
			// SHA-256 of "keyId:key" gives 32 bytes, so the cipher is AES-256, and the same pair
			// always yields the same key.
			using (SHA256 sha = SHA256.Create())
				return sha.ComputeHash(Encoding.UTF8.GetBytes(keyId + ":" + key));
		}

		public static string Encrypt(string keyId, string key, string text)
		{
			if (text == null) return null;
			using (Aes aes = Aes.Create())
			{
				aes.Key = Key(keyId, key);
				aes.GenerateIV();
				using (MemoryStream ms = new MemoryStream())
				{
					ms.Write(aes.IV, 0, aes.IV.Length);
					using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
					{
						byte[] data = Encoding.UTF8.GetBytes(text);
						cs.Write(data, 0, data.Length);
					}
					// ToArray runs after the CryptoStream is disposed, which writes the padded
					// final block; a closed MemoryStream still returns its bytes.
					return Convert.ToBase64String(ms.ToArray());
				}
			}
		}

		public static string Decrypt(string keyId, string key, string cipher)
		{
			// Null and empty input pass through unchanged; any other input must hold at least the
			// 16-byte IV.
			if (string.IsNullOrEmpty(cipher)) return cipher;
			byte[] data = Convert.FromBase64String(cipher);
			using (Aes aes = Aes.Create())
			{
				aes.Key = Key(keyId, key);
				byte[] iv = new byte[16];
				Array.Copy(data, iv, 16);
				aes.IV = iv;
				using (ICryptoTransform dec = aes.CreateDecryptor())
					return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 16, data.Length - 16));
			}
		}
	}
}
