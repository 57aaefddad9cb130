namespace Telvevan.Core.Messaging
{
	/// <summary>
	/// Turns a message into a content string (serialize, CRC, encrypt, text-encode, url) and back.
	/// binaryEncoding names the serializer: "MsgPack", "Protobuf" or "Json".
	/// </summary>
	public interface IContentService<T>
	{
		string Generate(T message, ContentGenerateOptions options, string url, string binaryEncoding);

		T ParseMessage(string content, MessageParseSettings settings, string binaryEncoding);
	}

	public interface IContentServiceFactory
	{
		IContentService<T> Create<T>();
	}

	/// <summary>
	/// Converts bytes to text and back.
	/// </summary>
	public interface IBytesStringConverter
	{
		string ToString(byte[] bytes);

		byte[] ToBytes(string text);
	}

	public interface IKeyProvider
	{
		byte[] Key { get; }

		/// <summary>The fixed IV; null when none was given.</summary>
		byte[] IV { get; }
	}

	public interface IEncryptService
	{
		/// <summary>iv null: the key provider's IV.</summary>
		byte[] Encrypt(byte[] data, byte[] iv = null);

		byte[] Decrypt(byte[] data, byte[] iv = null);

		byte[] CreateIV();
	}
}
