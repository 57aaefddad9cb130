// Stand-in for the MsgPack.Cli package (not served): MessagePackSerializer.Get<T>() with Pack(Stream, T)
// and Unpack(Stream). The bytes are real MessagePack, written and read by the served MessagePack
// package through MsgPack.MemberIndexResolver, in MsgPack.Cli's default layout.
using System.IO;
using MessagePack;

namespace MsgPack.Serialization
{
    public abstract class MessagePackSerializer
    {
        private static readonly MessagePackSerializerOptions Options =
            MessagePackSerializerOptions.Standard.WithResolver(MemberIndexResolver.Instance);

        public static MessagePackSerializer<T> Get<T>()
        {
            return new MessagePackSerializer<T>(Options);
        }
    }

    public sealed class MessagePackSerializer<T> : MessagePackSerializer
    {
        private readonly MessagePackSerializerOptions _options;

        internal MessagePackSerializer(MessagePackSerializerOptions options)
        {
            _options = options;
        }

        public void Pack(Stream stream, T objectTree)
        {
            MessagePack.MessagePackSerializer.Serialize(stream, objectTree, _options);
        }

        public T Unpack(Stream stream)
        {
            return MessagePack.MessagePackSerializer.Deserialize<T>(stream, _options);
        }
    }
}
