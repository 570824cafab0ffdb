/*
 * Holds eleven key flags and writes them as one 32-bit word: one bit per flag in declaration
 * order, followed by 21 zero bits. Unlike the other sections, Mux writes no size prefix, so the
 * block is always exactly 4 bytes. BDJO.parseKeyInterestTable reads the bits back in the same
 * order and then restores its read position. Any flag added, removed or reordered here must be
 * changed there too, and the reserved width must shrink or grow so the total stays at 32 bits.
 */
using Muxer.BitStream;
using Muxer.Utils;

namespace Muxer.BDJO
{
    public class KeyInterestTable
    {
        bool m_VK_PLAY;
        bool m_VK_STOP;
        bool m_VK_FAST_FWD;
        bool m_VK_REWIND;
        bool m_VK_TRACK_NEXT;
        bool m_VK_TRACK_PREV;
        bool m_VK_PAUSE;
        bool m_VK_STILL_OFF;
        bool m_VK_SECONDARY_AUDIO_ENABLE_DISABLE;
        bool m_VK_SECONDARY_VIDEO_ENABLE_DISABLE;
        bool m_VK_PG_TEXTST_ENABLE_DISABLE;

        public bool VK_PLAY { get { return m_VK_PLAY; } set { m_VK_PLAY = value; } }
        public bool VK_STOP { get { return m_VK_STOP; } set { m_VK_STOP = value; } }
        public bool VK_FAST_FWD { get { return m_VK_FAST_FWD; } set { m_VK_FAST_FWD = value; } }
        public bool VK_REWIND { get { return m_VK_REWIND; } set { m_VK_REWIND = value; } }
        public bool VK_TRACK_NEXT { get { return m_VK_TRACK_NEXT; } set { m_VK_TRACK_NEXT = value; } }
        public bool VK_TRACK_PREV { get { return m_VK_TRACK_PREV; } set { m_VK_TRACK_PREV = value; } }
        public bool VK_PAUSE { get { return m_VK_PAUSE; } set { m_VK_PAUSE = value; } }
        public bool VK_STILL_OFF { get { return m_VK_STILL_OFF; } set { m_VK_STILL_OFF = value; } }
        public bool VK_SECONDARY_AUDIO_ENABLE_DISABLE { get { return m_VK_SECONDARY_AUDIO_ENABLE_DISABLE; } set { m_VK_SECONDARY_AUDIO_ENABLE_DISABLE = value; } }
        public bool VK_SECONDARY_VIDEO_ENABLE_DISABLE { get { return m_VK_SECONDARY_VIDEO_ENABLE_DISABLE; } set { m_VK_SECONDARY_VIDEO_ENABLE_DISABLE = value; } }
        public bool VK_PG_TEXTST_ENABLE_DISABLE { get { return m_VK_PG_TEXTST_ENABLE_DISABLE; } set { m_VK_PG_TEXTST_ENABLE_DISABLE = value; } }

        /// <summary>
        /// Each true flag is written as 1 and each false flag as 0. VK_PLAY is the first bit
        /// written, and 11 flag bits plus 21 reserved bits keep the block at exactly 4 bytes.
        /// </summary>
        public void Mux(MyBitWriter bw)
        {
            bw.SetBits(m_VK_PLAY ? 1 : 0, 1);
            bw.SetBits(m_VK_STOP ? 1 : 0, 1);
            bw.SetBits(m_VK_FAST_FWD ? 1 : 0, 1);
            bw.SetBits(m_VK_REWIND ? 1 : 0, 1);
            bw.SetBits(m_VK_TRACK_NEXT ? 1 : 0, 1);
            bw.SetBits(m_VK_TRACK_PREV ? 1 : 0, 1);
            bw.SetBits(m_VK_PAUSE ? 1 : 0, 1);
            bw.SetBits(m_VK_STILL_OFF ? 1 : 0, 1);
            bw.SetBits(m_VK_SECONDARY_AUDIO_ENABLE_DISABLE ? 1 : 0, 1);
            bw.SetBits(m_VK_SECONDARY_VIDEO_ENABLE_DISABLE ? 1 : 0, 1);
            bw.SetBits(m_VK_PG_TEXTST_ENABLE_DISABLE ? 1 : 0, 1);
            bw.SetBits(0, 21);
        }
    }
}
