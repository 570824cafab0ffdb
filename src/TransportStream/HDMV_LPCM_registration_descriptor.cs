/*
 * Writes the HDMV LPCM registration descriptor, which uses tag 0x05 like the AC-3 and VC-1
 * registration descriptors. Its body is the ASCII text "HDMV", two fixed bytes and then the audio
 * format fields, eight bytes in all.
 */
using Muxer.Utils;

namespace Muxer.TransportStream
{
    public class HDMV_LPCM_registration_descriptor : HDMV_descriptor
    {
        private byte audio_presentation_type;
        private byte sampling_frequency;
        private byte bits_per_sample;

        public override byte descriptor_tag()
        {
            return (0x05);
        }

        public HDMV_LPCM_registration_descriptor(byte audio_presentation_type, byte sampling_frequency, byte bits_per_sample)
        {
            this.audio_presentation_type = audio_presentation_type;
            this.sampling_frequency = sampling_frequency;
            this.bits_per_sample = bits_per_sample;
        }

        protected override void DoWriteToBitstream(MyBitWriter bw)
        {
            bw.SetBits((uint)'H', 8);
            bw.SetBits((uint)'D', 8);
            bw.SetBits((uint)'M', 8);
            bw.SetBits((uint)'V', 8);
            bw.SetBits((uint)0xff, 8);
            bw.SetBits((uint)0x80, 8);
            // Presentation type and sampling frequency share one byte as two 4-bit codes.
            // bits_per_sample takes 2 bits, and the final 6 bits are reserved padding.
            bw.SetBits((uint)audio_presentation_type, 4);
            bw.SetBits((uint)sampling_frequency, 4);
            bw.SetBits((uint)bits_per_sample, 2);
            bw.SetBits((uint)0xff, 6);
        }
    }
}
