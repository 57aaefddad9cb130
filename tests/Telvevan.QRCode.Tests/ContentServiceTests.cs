/*
 * Round-trips a PayloadEx through the content service that ContentServiceFactory builds from a
 * key, an IV and the encoding of their text, over MsgPack, Protobuf and Json and several option
 * sets. Each InlineData row pairs generate options with the parse settings that must match them.
 * Further tests check that a flipped byte or a different key makes parsing fail, and that one key
 * written in four string encodings gives the same service.
 */
using System;
using System.IO;
using ProtoBuf;
using Telvevan.Core.Messaging;
using Xunit;

namespace Telvevan.QRCode.Tests
{
    /// <summary>
    /// The content codec of Telvevan.Core.Messaging, with a key made up for these tests.
    /// </summary>
    public class ContentServiceTests
    {
        /// <summary>
        /// Service reads Key and IV as hex, so 64 digits give 32 key bytes and 32 digits give 16 IV
        /// bytes.
        /// </summary>
        private const string Key = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";
        private const string IV = "f0e0d0c0b0a090807060504030201000";

        [ProtoContract]
        public class Payload
        {
            [ProtoMember(1)] public string Name { get; set; }
            [ProtoMember(2)] public int? Value { get; set; }
        }

        // Derived without [ProtoContract], as MessageEx derives from Message.
        public class PayloadEx : Payload
        {
            /// <summary>
            /// Field 3 sits on a derived class with no ProtoContract; checking Flag after the round
            /// trip shows the derived member survives the Protobuf row.
            /// </summary>
            [ProtoMember(3)] public bool Flag { get; set; }
        }

        private static IContentService<PayloadEx> Service(string key = Key) =>
            new ContentServiceFactory(key, IV, BytesToStringEncoding.Hex).Create<PayloadEx>();

        /// <summary>
        /// Name has non-ASCII characters, so text must survive each encoding; Value and Flag are
        /// non-default, so a lost field shows.
        /// </summary>
        private static readonly PayloadEx Sample = new PayloadEx { Name = "Åsa Ümit", Value = 42, Flag = true };

        /// <summary>
        /// The first row generates with UrlEncoded but parses without a matching setting, and the
        /// RandomIV row parses with Encrypted alone, so neither needs an extra parse setting.
        /// </summary>
        [Theory]
        [InlineData("MsgPack", ContentGenerateOptions.Encrypted | ContentGenerateOptions.Base32 | ContentGenerateOptions.UrlIncluded | ContentGenerateOptions.UrlEncoded,
            MessageParseSettings.Encrypted | MessageParseSettings.Base32 | MessageParseSettings.UrlIncluded)]
        [InlineData("Protobuf", ContentGenerateOptions.Encrypted | ContentGenerateOptions.Base32 | ContentGenerateOptions.UrlIncluded,
            MessageParseSettings.Encrypted | MessageParseSettings.Base32 | MessageParseSettings.UrlIncluded)]
        [InlineData("Json", ContentGenerateOptions.Base64 | ContentGenerateOptions.WithNoCrc, MessageParseSettings.Base64 | MessageParseSettings.NoCrcCheck)]
        [InlineData("Protobuf", ContentGenerateOptions.Encrypted | ContentGenerateOptions.RandomIV, MessageParseSettings.Encrypted)]
        public void GenerateThenParse_GivesTheMessageBack(string encoding, ContentGenerateOptions options, MessageParseSettings settings)
        {
            var service = Service();
            var content = service.Generate(Sample, options, "https://qr.test/scan?c=", encoding);

            // The URL prefix is expected unchanged at the start of the content.
            if (options.HasFlag(ContentGenerateOptions.UrlIncluded))
            {
                Assert.StartsWith("https://qr.test/scan?c=", content);
            }
            if (options.HasFlag(ContentGenerateOptions.RandomIV))
            {
                // A second generation with the same input must give different text, which shows a
                // new IV is drawn each time.
                Assert.NotEqual(content, service.Generate(Sample, options, null, encoding));
            }
            var parsed = service.ParseMessage(content, settings, encoding);
            Assert.Equal(Sample.Name, parsed.Name);
            Assert.Equal(Sample.Value, parsed.Value);
            Assert.True(parsed.Flag);
        }

        [Fact]
        public void TamperedContent_FailsItsCrc_AndAWrongKeyFails()
        {
            var service = Service();
            var bytes = Convert.FromBase64String(service.Generate(Sample, ContentGenerateOptions.Base64, null, "Json"));
            // Flipping the low bit of byte 3 changes the data but keeps valid Base64; the CRC
            // check, on because NoCrcCheck is absent, must raise InvalidDataException.
            bytes[3] ^= 0x01;
            Assert.Throws<InvalidDataException>(() =>
                service.ParseMessage(Convert.ToBase64String(bytes), MessageParseSettings.Base64, "Json"));

            var encrypted = service.Generate(Sample, ContentGenerateOptions.Encrypted, null, "MsgPack");
            var otherKey = Service("1f1e1d1c1b1a191817161514131211100f0e0d0c0b0a09080706050403020100");
            // Any exception type is accepted, so the test fixes only that content encrypted under
            // one key fails to parse under another.
            Assert.ThrowsAny<Exception>(() => otherKey.ParseMessage(encrypted, MessageParseSettings.Encrypted, "MsgPack"));
        }

        [Fact]
        public void KeyStrings_InEachEncoding_GiveTheSameKey()
        {
            // The same sixteen bytes, 0x41 to 0x50, are written below as hex, Base64, eight binary
            // digits per byte, and Latin-1 text; each key string also serves as the IV.
            var key = new byte[16];
            for (int i = 0; i < key.Length; i++) { key[i] = (byte)(0x41 + i); }
            var hex = BitConverter.ToString(key).Replace("-", string.Empty);
            var bits = string.Concat(Array.ConvertAll(key, b => Convert.ToString(b, 2).PadLeft(8, '0')));
            var latin1 = "ABCDEFGHIJKLMNOP";

            var content = new ContentServiceFactory(hex, hex, BytesToStringEncoding.Hex).Create<PayloadEx>()
                .Generate(Sample, ContentGenerateOptions.Encrypted, null, "Json");
            foreach (var factory in new[]
            {
                new ContentServiceFactory(Convert.ToBase64String(key), Convert.ToBase64String(key), BytesToStringEncoding.Base64),
                new ContentServiceFactory(bits, bits, BytesToStringEncoding.Bits),
                new ContentServiceFactory(latin1, latin1, BytesToStringEncoding.Latin1),
            })
            {
                // Content made with the hex factory must parse with each other factory, so every
                // encoding must yield identical key and IV bytes.
                Assert.Equal(Sample.Name, factory.Create<PayloadEx>().ParseMessage(content, MessageParseSettings.Encrypted, "Json").Name);
            }
        }
    }
}
