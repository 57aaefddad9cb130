using System;

namespace Telvevan.Core.Messaging
{
	/// <summary>
	/// How IContentService.Generate builds a content string. Without Base32 or Base64 the
	/// service's own converter writes the bytes; with both, Base32 is used.
	/// </summary>
	[Flags]
	public enum ContentGenerateOptions
	{
		None = 0,
		Encrypted = 1 << 0,
		/// <summary>A new IV for each content, carried in front of the cipher text.</summary>
		RandomIV = 1 << 1,
		/// <summary>The url is written in front of the payload.</summary>
		UrlIncluded = 1 << 2,
		/// <summary>The payload is escaped for a URL (upper-case %XX).</summary>
		UrlEncoded = 1 << 3,
		Base32 = 1 << 4,
		Base64 = 1 << 5,
		/// <summary>No CRC-32 is appended to the serialized message.</summary>
		WithNoCrc = 1 << 6
	}

	/// <summary>
	/// How IContentService.ParseMessage reads a content string; the counterpart of
	/// ContentGenerateOptions.
	/// </summary>
	[Flags]
	public enum MessageParseSettings
	{
		None = 0,
		Encrypted = 1 << 0,
		/// <summary>A url stands in front of the payload: the payload follows '?' (and a "name=").</summary>
		UrlIncluded = 1 << 1,
		/// <summary>With UrlIncluded: the payload is the last path segment of the url.</summary>
		RestfulStyle = 1 << 2,
		Base32 = 1 << 3,
		Base64 = 1 << 4,
		/// <summary>The payload starts with a one-character version (as in ".../7&lt;payload&gt;").</summary>
		VersionIncluded = 1 << 5,
		/// <summary>The content carries no CRC-32 (it was generated WithNoCrc).</summary>
		NoCrcCheck = 1 << 6
	}

	/// <summary>
	/// How a key or IV string is turned into bytes.
	/// </summary>
	public enum BytesToStringEncoding
	{
		/// <summary>Two hex digits per byte.</summary>
		Hex,
		Base64,
		/// <summary>Eight '0'/'1' digits per byte, most significant bit first.</summary>
		Bits,
		/// <summary>One byte per character (ISO-8859-1).</summary>
		Latin1
	}
}
