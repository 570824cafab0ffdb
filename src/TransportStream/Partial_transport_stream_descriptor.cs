/*
 * Fills the partial transport stream descriptor (tag 0x63) from one recording rate. Its 64-bit
 * body holds three value fields, each preceded by 2 reserved bits.
 */
using System;
using Muxer.Utils;

namespace Muxer.TransportStream
{
    public class Partial_transport_stream_descriptor : HDMV_descriptor
    {
        private UInt32 peak_rate;
        private UInt32 minimum_overall_smoothing_rate;
        private UInt16 maximum_overall_smoothing_buffer;

        public override byte descriptor_tag()
        {
            return (0x63);
        }

        public Partial_transport_stream_descriptor(UInt32 TS_recording_rate)
        {
            // These are all ones in their 22-bit and 14-bit fields.
            minimum_overall_smoothing_rate = 0x3fffff;
            maximum_overall_smoothing_buffer = 0x3fff;
            // Integer division truncates. For example, 48,000,000 gives 960,000, so the rate must
            // stay under 209,715,200 for the result to fit in 22 bits.
            peak_rate = TS_recording_rate / 50;
        }

        protected override void DoWriteToBitstream(MyBitWriter bw)
        {
            bw.SetBits(0xff, 2);
            bw.SetBits(peak_rate, 22);
            bw.SetBits(0xff, 2);
            bw.SetBits(minimum_overall_smoothing_rate, 22);
            bw.SetBits(0xff, 2);
            bw.SetBits(maximum_overall_smoothing_buffer, 14);
        }
    }
}
