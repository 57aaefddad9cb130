/*
 * Implements the binary serializer interface with MessagePack: Serialize packs an object into a
 * new byte array, and Deserialize unpacks a value from one. Both take the type's serializer from
 * MessagePackSerializer.Get, so a round trip needs the same type parameter on both sides.
 */
using System.IO;
using Telvevan.Common.QRCoder;
using MsgPack.Serialization;

namespace Telvevan.FibroViewLite.WindowsService
{
    public class MsgPackCliSerializer : IBinarySerializer
    {
        public T Deserialize<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                var context = MessagePackSerializer.Get<T>();
                return context.Unpack(stream);
            }
        }

        public byte[] Serialize<T>(T @object)
        {
            using (var stream = new MemoryStream())
            {
                var context = MessagePackSerializer.Get<T>();
                context.Pack(stream, @object);
                return stream.ToArray();
            }
        }
    }
}
