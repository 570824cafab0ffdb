/*
 * Writes a VC-1 registration descriptor (tag 0x05): the ASCII characters "VC-1" followed by a
 * 16-bit subdescriptor chosen from profile and level.
 */
using Muxer.Utils;

namespace Muxer.TransportStream
{
    public class VC_1_registration_descriptor : HDMV_descriptor
    {
        int subdescriptor;
        public VC_1_registration_descriptor(int profile, int level)
        {
            // For profile 3, levels 0, 1, 2 and 4 map to 0x191, 0x192, 0x193 and 0x195. Level 3
            // and every other profile keep 0x194. For example, profile 3 level 2 gives 0x193.
            subdescriptor = 0x194;
            if ((profile == 3) && (level == 0))
                subdescriptor = 0x191;
            if ((profile == 3) && (level == 1))
                subdescriptor = 0x192;
            if ((profile == 3) && (level == 2))
                subdescriptor = 0x193;
            if ((profile == 3) && (level == 4))
                subdescriptor = 0x195;
        }

        public override byte descriptor_tag()
        {
            return (0x05);
        }


        protected override void DoWriteToBitstream(MyBitWriter bw)
        {
            bw.SetBits((uint)'V', 8);
            bw.SetBits((uint)'C', 8);
            bw.SetBits((uint)'-', 8);
            bw.SetBits((uint)'1', 8);
            bw.SetBits((uint)subdescriptor, 16);
        }
    }
}
