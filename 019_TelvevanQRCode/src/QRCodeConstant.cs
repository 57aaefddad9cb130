/*
 * Names two binary encodings, MsgPack and Protobuf, as string constants.
 */
namespace Telvevan.QRCode
{
    public static class QRCodeConstant
    {
        public const string BINARY_ENCODING_MSGPACK = "MsgPack";
        public const string BINARY_ENCODING_PROTOBUF = "Protobuf";

    }
}
