using Telvevan.Common.QRCoder;

using MsgPack.Serialization;

using System.IO;

namespace Telvevan.FSConnect.PPEManagement
{
    /// <summary>
    /// IBinarySerializer extension, based on MessagePack lib.
    /// </summary>
    public class MsgPackCliSerializer : IBinarySerializer
    {
        /// <summary>
        /// Deserializes the specified bytes.
        /// </summary>
        /// <typeparam name="T">The type of object to deserialize</typeparam>
        /// <param name="bytes">The bytes to deserialize from</param>
        /// <returns>the deserialized object</returns>
        public T Deserialize<T>(byte[] bytes)
        {
            // The stream wraps the caller's array without copying it, so the array must not change
            // while unpacking runs.
            using (var ms = new MemoryStream(bytes))
            {
                // The serializer for T comes from the library's shared cache, so building it costs
                // only on the first call per type.
                return MessagePackSerializer.Get<T>().Unpack(ms);
            }
        }

        /// <summary>
        /// Serializes the specified object.
        /// </summary>
        /// <typeparam name="T">The type of object to serialize</typeparam>
        /// <param name="object">The object to serialize</param>
        /// <returns>the serialized bytes</returns>
        public byte[] Serialize<T>(T @object)
        {
            // ToArray copies exactly the written length, not the larger internal buffer capacity.
            using (var ms = new MemoryStream())
            {
                MessagePackSerializer.Get<T>().Pack(ms, @object);
                return ms.ToArray();
            }
        }
    }
}
