using System;
using System.Collections.Generic;
using System.IO;

namespace Telvevan.Core.Messaging
{
	/// <summary>
	/// Content layout, built in this order by Generate and read back in reverse by ParseMessage:
	/// 1. the message serialized by the named binary encoding;
	/// 2. its CRC-32, 4 bytes big-endian, appended (not WithNoCrc / NoCrcCheck);
	/// 3. when Encrypted: one IV byte (0: the key provider's IV, 1: a random IV follows),
	///    the random IV if any, then the AES cipher text;
	/// 4. the bytes as text: Base32, Base64, or else the converter given to the service;
	/// 5. the text URL-escaped (UrlEncoded), then the url written in front (UrlIncluded).
	/// </summary>
	public class ContentService<T> : IContentService<T>
	{
		private const byte ProviderIV = 0;
		private const byte RandomIV = 1;

		private readonly IEncryptService _encryptService;
		private readonly IBytesStringConverter _converter;
		private readonly IReadOnlyDictionary<string, BinaryEncoding<T>> _encodings;

		public ContentService(IEncryptService encryptService, IBytesStringConverter converter, IReadOnlyDictionary<string, BinaryEncoding<T>> encodings)
		{
			_encryptService = encryptService;
			_converter = converter;
			_encodings = encodings;
		}

		public string Generate(T message, ContentGenerateOptions options, string url, string binaryEncoding)
		{
			var bytes = GetEncoding(binaryEncoding).GetBytes(message);
			if (!options.HasFlag(ContentGenerateOptions.WithNoCrc))
			{
				bytes = AppendCrc(bytes);
			}
			if (options.HasFlag(ContentGenerateOptions.Encrypted))
			{
				if (options.HasFlag(ContentGenerateOptions.RandomIV))
				{
					var iv = _encryptService.CreateIV();
					bytes = Concat(new[] { RandomIV }, iv, _encryptService.Encrypt(bytes, iv));
				}
				else
				{
					bytes = Concat(new[] { ProviderIV }, _encryptService.Encrypt(bytes));
				}
			}
			var text = GetConverter(options.HasFlag(ContentGenerateOptions.Base32), options.HasFlag(ContentGenerateOptions.Base64)).ToString(bytes);
			if (options.HasFlag(ContentGenerateOptions.UrlEncoded))
			{
				text = Uri.EscapeDataString(text);
			}
			if (options.HasFlag(ContentGenerateOptions.UrlIncluded))
			{
				text = url + text;
			}
			return text;
		}

		public T ParseMessage(string content, MessageParseSettings settings, string binaryEncoding)
		{
			if (content == null) { throw new ArgumentNullException(nameof(content)); }
			var text = content.Trim();
			if (settings.HasFlag(MessageParseSettings.UrlIncluded))
			{
				text = StripUrl(text, settings.HasFlag(MessageParseSettings.RestfulStyle));
			}
			if (settings.HasFlag(MessageParseSettings.VersionIncluded) && text.Length > 0)
			{
				text = text.Substring(1);
			}
			text = Uri.UnescapeDataString(text);
			var bytes = GetConverter(settings.HasFlag(MessageParseSettings.Base32), settings.HasFlag(MessageParseSettings.Base64)).ToBytes(text);
			if (settings.HasFlag(MessageParseSettings.Encrypted))
			{
				if (bytes.Length < 1) { throw new InvalidDataException("The content is empty."); }
				if (bytes[0] == RandomIV)
				{
					var iv = Slice(bytes, 1, 16);
					bytes = _encryptService.Decrypt(Slice(bytes, 17, bytes.Length - 17), iv);
				}
				else if (bytes[0] == ProviderIV)
				{
					bytes = _encryptService.Decrypt(Slice(bytes, 1, bytes.Length - 1));
				}
				else
				{
					throw new InvalidDataException("The content is not encrypted content.");
				}
			}
			if (!settings.HasFlag(MessageParseSettings.NoCrcCheck))
			{
				bytes = CheckAndRemoveCrc(bytes);
			}
			return GetEncoding(binaryEncoding).GetMessage(bytes);
		}

		private BinaryEncoding<T> GetEncoding(string name)
		{
			if (name == null || !_encodings.TryGetValue(name, out var encoding))
			{
				throw new NotSupportedException($"Unknown binary encoding '{name}'.");
			}
			return encoding;
		}

		private IBytesStringConverter GetConverter(bool base32, bool base64)
		{
			if (base32) { return new Base32Converter(); }
			if (base64) { return new Base64Converter(); }
			return _converter;
		}

		/// <summary>
		/// Restful: the last path segment. Otherwise: the query after '?', and within it the value
		/// after "name=" when there is one ('=' at the end is Base64 padding).
		/// </summary>
		private static string StripUrl(string text, bool restful)
		{
			if (restful)
			{
				return text.Substring(text.LastIndexOf('/') + 1);
			}
			var query = text.Substring(text.IndexOf('?') + 1);
			var eq = query.IndexOf('=');
			return eq >= 0 && eq < query.TrimEnd('=').Length ? query.Substring(eq + 1) : query;
		}

		private static byte[] AppendCrc(byte[] bytes)
		{
			var crc = Crc32.Compute(bytes, 0, bytes.Length);
			return Concat(bytes, new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
		}

		private static byte[] CheckAndRemoveCrc(byte[] bytes)
		{
			if (bytes.Length < 4) { throw new InvalidDataException("The content is too short to hold a CRC."); }
			var length = bytes.Length - 4;
			var crc = Crc32.Compute(bytes, 0, length);
			if (bytes[length] != (byte)(crc >> 24) || bytes[length + 1] != (byte)(crc >> 16)
				|| bytes[length + 2] != (byte)(crc >> 8) || bytes[length + 3] != (byte)crc)
			{
				throw new InvalidDataException("The content failed its CRC check.");
			}
			return Slice(bytes, 0, length);
		}

		private static byte[] Slice(byte[] bytes, int offset, int count)
		{
			if (count < 0 || offset + count > bytes.Length) { throw new InvalidDataException("The content is too short."); }
			var result = new byte[count];
			Buffer.BlockCopy(bytes, offset, result, 0, count);
			return result;
		}

		private static byte[] Concat(params byte[][] parts)
		{
			var length = 0;
			foreach (var part in parts) { length += part.Length; }
			var result = new byte[length];
			var offset = 0;
			foreach (var part in parts)
			{
				Buffer.BlockCopy(part, 0, result, offset, part.Length);
				offset += part.Length;
			}
			return result;
		}
	}
}
