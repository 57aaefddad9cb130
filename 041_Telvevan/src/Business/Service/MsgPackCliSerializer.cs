/*
 * Implements IBinarySerializer with MsgPack-CLI. MessagePackSerializer.Get<T> supplies the
 * serializer for a type, which unpacks from or packs into an in-memory stream, so whole byte
 * arrays go in and come out.
 */
using Telvevan.Common.QRCoder;
using MsgPack.Serialization;

using System.IO;

namespace Telvevan.Business.Service
{
    public class MsgPackCliSerializer : IBinarySerializer
    {
        public T Deserialize<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return MessagePackSerializer.Get<T>().Unpack(stream);
            }
        }

        public byte[] Serialize<T>(T @object)
        {
            using (var stream = new MemoryStream())
            {
                MessagePackSerializer.Get<T>().Pack(stream, @object);
                return stream.ToArray();
            }
        }
    }
}
