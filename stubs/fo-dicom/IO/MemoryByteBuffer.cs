// Stand-in for fo-dicom 4 (Dicom.Core): byte buffers.
namespace Dicom.IO.Buffer
{
    public interface IByteBuffer
    {
        byte[] Data { get; }

        long Size { get; }
    }

    public class MemoryByteBuffer : IByteBuffer
    {
        public MemoryByteBuffer(byte[] data)
        {
            Data = data ?? new byte[0];
        }

        public byte[] Data { get; }

        public long Size => Data.Length;
    }
}
