/*
 * Computes the standard CRC-32 one byte at a time through a 256-entry table built once from the
 * reflected polynomial.
 */
namespace Telvevan.Core.Messaging
{
	/// <summary>
	/// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320).
	/// </summary>
	internal static class Crc32
	{
		private static readonly uint[] Table = CreateTable();

		public static uint Compute(byte[] data, int offset, int count)
		{
			// Starts at all ones and inverts at the end, so leading zero bytes change the checksum
			// and an empty range gives 0.
			uint crc = 0xFFFFFFFF;
			for (int i = offset; i < offset + count; i++)
			{
				crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
			}
			return ~crc;
		}

		private static uint[] CreateTable()
		{
			var table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				}
				table[n] = c;
			}
			return table;
		}
	}
}
