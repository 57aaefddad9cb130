using System;
using System.Text;

namespace Telvevan.Core.Messaging
{
	/// <summary>
	/// A key and IV given by the caller as strings; they are turned into bytes on first use, so a
	/// bad key fails when content is encrypted or decrypted, not when the service is built.
	/// </summary>
	public class StaticKeyProvider : IKeyProvider
	{
		private readonly Lazy<byte[]> _key;
		private readonly Lazy<byte[]> _iv;

		public StaticKeyProvider(string key, string iv = null, BytesToStringEncoding encoding = BytesToStringEncoding.Hex)
		{
			if (key == null) { throw new ArgumentNullException(nameof(key)); }
			_key = new Lazy<byte[]>(() => GetBytes(key, encoding));
			_iv = new Lazy<byte[]>(() => iv == null ? null : GetBytes(iv, encoding));
		}

		public byte[] Key => _key.Value;

		public byte[] IV => _iv.Value;

		public static byte[] GetBytes(string text, BytesToStringEncoding encoding)
		{
			switch (encoding)
			{
				case BytesToStringEncoding.Base64:
					return Convert.FromBase64String(text);
				case BytesToStringEncoding.Latin1:
					return Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
				case BytesToStringEncoding.Bits:
					return FromDigits(text, 8, 2);
				default:
					return FromDigits(text, 2, 16);
			}
		}

		private static byte[] FromDigits(string text, int digitsPerByte, int radix)
		{
			text = text.Replace(" ", string.Empty).Replace("-", string.Empty);
			if (text.Length % digitsPerByte != 0)
			{
				throw new FormatException($"A {radix}-digit key needs {digitsPerByte} digits per byte.");
			}
			var bytes = new byte[text.Length / digitsPerByte];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(text.Substring(i * digitsPerByte, digitsPerByte), radix);
			}
			return bytes;
		}
	}
}
