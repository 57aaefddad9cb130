namespace Telvevan.Core.Messaging
{
	/// <summary>
	/// Content services that encrypt with AES under the given key and IV (strings in the given
	/// encoding), write Base32 by default, and know the MsgPack, Protobuf and Json encodings.
	/// </summary>
	public class ContentServiceFactory : IContentServiceFactory
	{
		private readonly IKeyProvider _keyProvider;

		public ContentServiceFactory(string key, string iv = null, BytesToStringEncoding encoding = BytesToStringEncoding.Hex)
		{
			_keyProvider = new StaticKeyProvider(key, iv, encoding);
		}

		public IContentService<T> Create<T>()
		{
			return new ContentService<T>(new AesEncryptService(_keyProvider), new Base32Converter(), BinaryEncoding<T>.Encodings);
		}
	}
}
