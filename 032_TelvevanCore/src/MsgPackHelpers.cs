/*
 * Converts objects to and from MessagePack bytes with the MsgPack serializer for the type T.
 */
using MsgPack.Serialization;
using System;
using System.IO;
using System.Linq;

namespace Telvevan.Core
{
    public static class MsgPackHelpers
    {
        public static T Deserialize<T>(byte[] buffer) {
            var serializer = MessagePackSerializer.Get<T>();
            using (var stream = new MemoryStream(buffer)) {
                return serializer.Unpack(stream);
            }
        }

        public static byte[] SerializeToByteArray<T>(T objToSerialize) {
            Byte[] res = null;
            // Any failure while packing is caught and the method returns null instead of throwing,
            // so callers see null rather than an exception.
            try {
                using (var memoryStream = new MemoryStream()) {
                    var serializer = MessagePackSerializer.Get<T>();
                    serializer.Pack(memoryStream, objToSerialize);
                    memoryStream.Position = 0;
                    res = memoryStream.ToArray();
                }
            }
            catch (Exception) {
            }

            return res;
        }
    }
}
