/*
 * Implements IBinarySerializer with MsgPack: each call gets the cached serializer for T and packs
 * to, or unpacks from, an in-memory stream.
 */
using System.IO;
using MsgPack.Serialization;
using Telvevan.Common.QRCoder;

namespace Telvevan.FibroViewLite.Desktop.Command
{
    public class MsgPackCliSerializer : IBinarySerializer
    {
        public T Deserialize<T>(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return MessagePackSerializer.Get<T>().Unpack(stream);
            }
        }

        public byte[] Serialize<T>(T @object)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                MessagePackSerializer.Get<T>().Pack(stream, @object);
                // ToArray copies the whole packed buffer out before the stream is disposed.
                return stream.ToArray();
            }
        }
    }
}
