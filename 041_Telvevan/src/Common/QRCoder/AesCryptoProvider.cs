using Telvevan.Core.Messaging;

namespace Telvevan.Common.QRCoder
{
    /// <summary>
    /// Encrypts and decrypts a QR code payload; a QR code version names the provider it uses.
    /// </summary>
    public interface ICryptoProvider
    {
        byte[] Encrypt(byte[] data);

        byte[] Decrypt(byte[] data);
    }

    /// <summary>
    /// AES with a fixed key and IV (as bytes, or from a key provider), through the content codec's AesEncryptService.
    /// </summary>
    public class AesCryptoProvider : ICryptoProvider
    {
        private readonly AesEncryptService _aes;

        public AesCryptoProvider(byte[] key, byte[] iv) : this(new BytesKeyProvider(key, iv))
        {
        }

        public AesCryptoProvider(IKeyProvider keys)
        {
            _aes = new AesEncryptService(keys);
        }

        public byte[] Encrypt(byte[] data) => _aes.Encrypt(data);

        public byte[] Decrypt(byte[] data) => _aes.Decrypt(data);

        private class BytesKeyProvider : IKeyProvider
        {
            public BytesKeyProvider(byte[] key, byte[] iv)
            {
                Key = key;
                IV = iv;
            }

            public byte[] Key { get; }

            public byte[] IV { get; }
        }
    }

    /// <summary>
    /// The content codec's Base32 text form (A-Z, 2-7), under the name QR code versions use.
    /// </summary>
    public class Base32Converter : Telvevan.Core.Messaging.Base32Converter
    {
    }
}
