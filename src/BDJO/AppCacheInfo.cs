/*
 * Writes the cache-entry list after a reserved size field: an 8-bit entry count, a zero reserved
 * byte, then each entry's own Mux output in array order. The 8-bit count caps the list at 255
 * entries.
 */
using Muxer.BitStream;
using Muxer.Utils;

namespace Muxer.BDJO
{
    public class AppCacheInfo
    {
        private AppCacheInfoEntry[] m_entrys;

        public AppCacheInfoEntry[] entrys
        {
            get { return m_entrys; }
            set { m_entrys = value; }
        }

        public void Mux(MyBitWriter bw)
        {
            bw.ReserveSize("AppCacheInfo", 4);
            bw.SetBits(m_entrys.Length, 8);
            bw.SetBits(0, 8); // reserved

            foreach (AppCacheInfoEntry entry in m_entrys)
            {
                entry.Mux(bw);
            }

            bw.WriteSize("AppCacheInfo");
        }
    }
}
