/*
 * Builds the AC-3 audio descriptor (tag 0x81), whose body is a single 32-bit word of
 * 3+5+6+2+3+4+1+8 bits.
 */
using Muxer.Utils;

namespace Muxer.TransportStream
{
    public class AC_3_audio_descriptor : HDMV_descriptor
    {
        /// <summary>
        /// The constructor never assigns this field, surround_mode or full_svc, so all three are
        /// always written as zero.
        /// </summary>
        private byte sample_rate_code;
        private byte bsid;
        private byte bit_rate_code;
        private byte surround_mode;
        private byte bsmod;
        private byte num_channels;
        private byte full_svc;
        private byte langcod;

        public override byte descriptor_tag()
        {
            return (0x81);
        }

        public AC_3_audio_descriptor(byte bsid, byte bit_rate_code, byte bsmod, byte num_channels, byte langcod)
        {
            this.bsid = bsid;
            this.bit_rate_code = bit_rate_code;
            this.bsmod = bsmod;
            this.num_channels = num_channels;
            this.langcod = langcod;
        }

        protected override void DoWriteToBitstream(MyBitWriter bw)
        {
            // The order and width of these calls fix the byte layout, so changing any one of them
            // shifts every field after it.
            bw.SetBits((uint)sample_rate_code, 3);
            bw.SetBits(bsid, 5);
            bw.SetBits(bit_rate_code, 6);
            bw.SetBits(surround_mode, 2);
            bw.SetBits(bsmod, 3);
            bw.SetBits(num_channels, 4);
            bw.SetBits(full_svc, 1);
            bw.SetBits(langcod, 8);
        }
    }
}
