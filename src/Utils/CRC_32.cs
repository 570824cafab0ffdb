namespace Muxer.Utils
{
	/// <summary>
	/// CRC-32 of the MPEG-2 systems: polynomial 0x04C11DB7, initial value 0xFFFFFFFF, no reflection, no final XOR.
	/// </summary>
	public static class CRC_32
	{
		private static readonly uint[] table = CreateTable();

		private static uint[] CreateTable()
		{
			uint[] result = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint crc = i << 24;
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
				result[i] = crc;
			}
			return result;
		}

		/// <summary>
		/// CRC of count bytes of data from start.
		/// </summary>
		public static long compute_crc(byte[] data, int count, int start)
		{
			uint crc = 0xFFFFFFFF;
			for (int i = start; i < start + count; i++)
				crc = (crc << 8) ^ table[(crc >> 24) ^ data[i]];
			return crc;
		}
	}
}
