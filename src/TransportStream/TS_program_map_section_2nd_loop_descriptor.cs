/*
 * Writes one elementary-stream entry of a program map section, made of the stream type, the PID
 * and its descriptors. It returns the length measured between SaveBwLength and
 * GetBwLengthDifferents.
 */
using System;
using Muxer.Utils;

namespace Muxer.TransportStream
{
    public class TS_program_map_section_2nd_loop_descriptor : Transport_stream_member
    {
        private byte stream_type;
        private UInt16 elementary_PID;
        private HDMV_descriptor[] HDMV_descriptors;

        public TS_program_map_section_2nd_loop_descriptor(byte stream_type, UInt16 elementary_PID, HDMV_descriptor[] HDMV_descriptors)
        {
            this.stream_type = stream_type;
            this.elementary_PID = elementary_PID;
            this.HDMV_descriptors = HDMV_descriptors;
        }

        public override UInt32 WriteToBitstream(MyBitWriter bw)
        {
            SaveBwLength(bw);

            bw.SetBits(stream_type, 8); //stream_type
            bw.SetBits((uint)0xff, 3); //reserved_future_use
            bw.SetBits(elementary_PID, 13);
            bw.SetBits((uint)0xff, 4); //reserved_future_use
            // Reserves a placeholder named ES_Info_length, which WriteSize fills once the
            // descriptors are written. The two labels must match, and the descriptors must be
            // written between the two calls.
            bw.ReserveSize("ES_Info_length", 2);

            // A null array throws here, and an empty array writes no descriptors.
            foreach (HDMV_descriptor d in HDMV_descriptors)
                d.WriteToBitstream(bw);

            bw.WriteSize("ES_Info_length");

            return GetBwLengthDifferents(bw);
        }

        public override UInt32 WriteToBitstream(MyBitWriter bw, bool ignore_PES_packet_length)
        {
            return 0; //not used
        }
    }
}
