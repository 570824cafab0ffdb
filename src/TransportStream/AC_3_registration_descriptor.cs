/*
 * Writes a registration descriptor (tag 0x05) whose 32-bit body is the four ASCII characters
 * "AC-3", one per byte.
 */
using Muxer.Utils;

namespace Muxer.TransportStream
{
    public class AC_3_registration_descriptor : HDMV_descriptor
    {
        public override byte descriptor_tag()
        {
            return (0x05);
        }

        protected override void DoWriteToBitstream(MyBitWriter bw)
        {
            bw.SetBits((uint)'A', 8);
            bw.SetBits((uint)'C', 8);
            bw.SetBits((uint)'-', 8);
            bw.SetBits((uint)'3', 8);
        }
    }
}
