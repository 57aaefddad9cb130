namespace Telvevan.Common.QRCoder
{
    /// <summary>
    /// Turns an object into bytes and back; a QR code version names the serializer its payload uses.
    /// </summary>
    public interface IBinarySerializer
    {
        byte[] Serialize<T>(T @object);

        T Deserialize<T>(byte[] bytes);
    }
}
