/*
 * Unpacks a 33-bit timestamp from five packed bytes, returning 0 when the array is null or shorter
 * than five bytes.
 */
using System.Runtime.CompilerServices;

namespace Muxer.Utils
{
	public static class TimeUtils
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static long BytesToPTS(byte[] Bytes)
		{
			if (Bytes == null) return 0;
			if (Bytes.Length < 5) return 0;
			long res = 0;
			byte temp1 = (byte)((Bytes[0] >> 1) & 0x7);
			byte temp2 = (byte)((Bytes[2] >> 1) & 0x7F);
			byte temp3 = (byte)((Bytes[4] >> 1) & 0x7F);

			// Fields give 3+8+7+8+7 = 33 bits; the shifts above drop the lowest bit of bytes 0, 2
			// and 4.
			res = (((long)temp1) << 30) | (((long)Bytes[1]) << 22) | (((long)temp2) << 15) | (((long)Bytes[3]) << 7) | temp3;
			res &= 0xFFFFFFFF;
			// Bit 32 comes from temp1's top bit, which the 32-bit mask just cleared, so it is set
			// back here.
			if ((temp1 >> 2) == 1)
			{
				res |= 0x0000000100000000; //-V112
			}
			return res;
		}
	}
}
