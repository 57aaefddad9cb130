/*
 * Converts bytes to Base32 text by shifting each byte into an integer bit buffer and writing one
 * character for every five buffered bits. ToBytes runs the same buffer the other way, eight bits
 * per byte, and Base64Converter passes both directions to System.Convert.
 */
using System;
using System.Text;

namespace Telvevan.Core.Messaging
{
	/// <summary>
	/// RFC 4648 Base32 (A-Z, 2-7) without padding, so the text fits a QR code's alphanumeric mode.
	/// Reading ignores case and '=' padding.
	/// </summary>
	public class Base32Converter : IBytesStringConverter
	{
		private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

		public string ToString(byte[] bytes)
		{
			var sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
			int buffer = 0, bits = 0;
			foreach (var b in bytes)
			{
				buffer = (buffer << 8) | b;
				bits += 8;
				while (bits >= 5)
				{
					sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
					bits -= 5;
				}
			}
			if (bits > 0)
			{
				// Leftover bits (1 to 4) are zero-filled on the right into one last character. For
				// one byte, 8 bits give one full character and 3 leftover bits, shifted left by 2,
				// give a second.
				sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
			}
			return sb.ToString();
		}

		public byte[] ToBytes(string text)
		{
			text = text.TrimEnd('=').ToUpperInvariant();
			// Rounds the length down, so the zero fill is dropped: two characters carry 10 bits
			// and give one byte.
			var bytes = new byte[text.Length * 5 / 8];
			int buffer = 0, bits = 0, index = 0;
			foreach (var c in text)
			{
				int value = Alphabet.IndexOf(c);
				if (value < 0) { throw new FormatException($"'{c}' is not a Base32 character."); }
				buffer = (buffer << 5) | value;
				bits += 5;
				if (bits >= 8)
				{
					bytes[index++] = (byte)(buffer >> (bits - 8));
					bits -= 8;
				}
			}
			return bytes;
		}
	}

	public class Base64Converter : IBytesStringConverter
	{
		public string ToString(byte[] bytes) => Convert.ToBase64String(bytes);

		public byte[] ToBytes(string text) => Convert.FromBase64String(text);
	}
}
