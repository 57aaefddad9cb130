using System;
using System.Collections.Generic;
using System.Linq;
using Telvevan.Core.Messaging;

namespace Telvevan.Common.QRCoder
{
    /// <summary>
    /// Reads versioned QR code content: "...FSQR&lt;version&gt;/&lt;payload&gt;", where the version names the
    /// text converter, the crypto provider and the binary serializer of the payload.
    /// </summary>
    public interface IQRCodeService
    {
        /// <summary>
        /// Decodes the payload into T with the pieces of the content's version.
        /// </summary>
        T Parse<T>(string content);

        /// <summary>
        /// The version marker of the content ("FSQR3"), or an empty string when it carries none.
        /// </summary>
        string GetVersion(string content);
    }

    /// <summary>
    /// Builds an IQRCodeService from named serializers, converters and crypto providers, and the
    /// versions that combine them.
    /// </summary>
    public class QRCodeSerivceBuilder
    {
        private readonly QRCodeServiceConfiguration _configuration = new QRCodeServiceConfiguration();

        public QRCodeSerivceBuilder Configure(Action<QRCodeServiceConfiguration> configure)
        {
            configure?.Invoke(_configuration);
            return this;
        }

        public IQRCodeService Build()
        {
            return new QRCodeService(_configuration);
        }
    }

    public class QRCodeServiceConfiguration
    {
        internal Dictionary<string, IBinarySerializer> Serializers { get; } = new Dictionary<string, IBinarySerializer>(StringComparer.OrdinalIgnoreCase);

        internal Dictionary<string, IBytesStringConverter> Converters { get; } = new Dictionary<string, IBytesStringConverter>(StringComparer.OrdinalIgnoreCase);

        internal Dictionary<string, ICryptoProvider> CryptoProviders { get; } = new Dictionary<string, ICryptoProvider>(StringComparer.OrdinalIgnoreCase);

        internal Dictionary<string, QRCodeVersion> Versions { get; } = new Dictionary<string, QRCodeVersion>(StringComparer.OrdinalIgnoreCase);

        public QRCodeServiceConfiguration AddBinarySerializer(string name, IBinarySerializer serializer)
        {
            Serializers[name] = serializer;
            return this;
        }

        public QRCodeServiceConfiguration AddStringBytesConverter(string name, IBytesStringConverter converter)
        {
            Converters[name] = converter;
            return this;
        }

        public QRCodeServiceConfiguration AddCryptoProvider(string name, ICryptoProvider provider)
        {
            CryptoProviders[name] = provider;
            return this;
        }

        /// <summary>
        /// A version without a crypto provider reads its payload unencrypted.
        /// </summary>
        public QRCodeServiceConfiguration AddVersion(string version, string serializer, string converter, string cryptoProvider = null)
        {
            Versions[version] = new QRCodeVersion(version, serializer, converter, cryptoProvider);
            return this;
        }
    }

    internal class QRCodeVersion
    {
        public QRCodeVersion(string version, string serializer, string converter, string cryptoProvider)
        {
            Version = version;
            Serializer = serializer;
            Converter = converter;
            CryptoProvider = cryptoProvider;
        }

        public string Version { get; }
        public string Serializer { get; }
        public string Converter { get; }
        public string CryptoProvider { get; }
    }

    internal class QRCodeService : IQRCodeService
    {
        internal const string VersionPrefix = "FSQR";

        private readonly QRCodeServiceConfiguration _configuration;

        public QRCodeService(QRCodeServiceConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetVersion(string content)
        {
            var version = FindVersion(content, out _);
            return version == null ? string.Empty : VersionPrefix + version;
        }

        public T Parse<T>(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                throw new ArgumentNullException(nameof(content));
            }
            var version = FindVersion(content.Trim(), out var payload);
            if (version == null)
            {
                // Content without a marker (e.g. a key file) is read with the only version configured.
                if (_configuration.Versions.Count != 1)
                {
                    throw new FormatException("The QR code content carries no version marker.");
                }
                version = _configuration.Versions.Keys.First();
                payload = content.Trim().Split('/').Last();
            }
            if (!_configuration.Versions.TryGetValue(version, out var settings))
            {
                throw new NotSupportedException($"QR code version {version} is not configured.");
            }

            var bytes = _configuration.Converters[settings.Converter].ToBytes(payload);
            if (!string.IsNullOrEmpty(settings.CryptoProvider))
            {
                bytes = _configuration.CryptoProviders[settings.CryptoProvider].Decrypt(bytes);
            }
            return _configuration.Serializers[settings.Serializer].Deserialize<T>(bytes);
        }

        /// <summary>
        /// Finds "FSQR&lt;version&gt;/" and returns the version; the payload is the next path segment.
        /// </summary>
        private static string FindVersion(string content, out string payload)
        {
            payload = null;
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }
            var start = content.IndexOf(VersionPrefix, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }
            var rest = content.Substring(start + VersionPrefix.Length);
            var slash = rest.IndexOf('/');
            if (slash <= 0)
            {
                return null;
            }
            payload = rest.Substring(slash + 1).Split('/', '?', '#')[0];
            return rest.Substring(0, slash);
        }
    }
}
