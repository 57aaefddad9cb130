/*
 * Encrypts and decrypts whole byte arrays with AES, keyed by the key provider; each call builds a
 * fresh Aes through CreateAes and runs the buffer through a CryptoStream.
 */
using System.IO;
using System.Security.Cryptography;

namespace Telvevan.Core.Messaging
{
	/// <summary>
	/// AES (CBC, PKCS7) with the key provider's key; the IV is the provider's unless one is given.
	/// </summary>
	public class AesEncryptService : IEncryptService
	{
		private readonly IKeyProvider _keyProvider;

		public AesEncryptService(IKeyProvider keyProvider)
		{
			_keyProvider = keyProvider;
		}

		public byte[] Encrypt(byte[] data, byte[] iv = null)
		{
			using (var aes = CreateAes(iv))
			using (var encryptor = aes.CreateEncryptor())
			{
				return Transform(encryptor, data);
			}
		}

		public byte[] Decrypt(byte[] data, byte[] iv = null)
		{
			using (var aes = CreateAes(iv))
			using (var decryptor = aes.CreateDecryptor())
			{
				return Transform(decryptor, data);
			}
		}

		/// <summary>
		/// Returns a new random 16-byte IV; a caller that encrypts with it must pass the same IV to
		/// Decrypt.
		/// </summary>
		public byte[] CreateIV()
		{
			using (var aes = Aes.Create())
			{
				aes.GenerateIV();
				return aes.IV;
			}
		}

		private Aes CreateAes(byte[] iv)
		{
			var aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			aes.Key = _keyProvider.Key;
			// The given IV wins over the provider's; with neither, the call throws.
			aes.IV = iv ?? _keyProvider.IV ?? throw new CryptographicException("No IV: the key provider has none and the content carries none.");
			return aes;
		}

		private static byte[] Transform(ICryptoTransform transform, byte[] data)
		{
			using (var ms = new MemoryStream())
			{
				using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
				{
					cs.Write(data, 0, data.Length);
				}
				// The CryptoStream is disposed first so that the final padded block reaches the
				// buffer.
				return ms.ToArray();
			}
		}
	}
}
