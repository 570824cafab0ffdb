/*
 * Builds three fixed-layout table sections as byte arrays: a program association section, a
 * program map section for one program and a selection information section. Each ToArray writes a
 * zero pointer byte and the table_id, reserves the section length, writes the body, fills the
 * length with 4 extra and then appends the CRC. Version and section numbers are never assigned and
 * stay 0.
 */
using Muxer.Utils;

namespace Muxer.TransportStream
{
    public class program_association_section
    {
        ushort transport_stream_id;
        byte version_number;
        byte current_next_indicator;
        byte section_number;
        byte last_section_number;

        public byte[] ToArray()
        {
            MyBitWriter bw = new MyBitWriter();
            // Zero pointer_field, then table_id 0x00.
            bw.SetBits(0, 16);
            bw.SetBits(1, 1);
            bw.SetBits(0, 1);
            bw.SetBits(0xff, 2);
            bw.ReserveSize("length", 2);
            bw.SetBits(transport_stream_id, 16);
            bw.SetBits(0xff, 2);
            bw.SetBits(version_number, 5);
            bw.SetBits(current_next_indicator, 1);
            bw.SetBits(section_number, 8);
            bw.SetBits(last_section_number, 8);
            // Program 0 maps to network PID 0x1F; program 1 maps to the program map PID 0x100.
            bw.SetBits(0, 16);
            bw.SetBits(0xff, 3);
            bw.SetBits(0x1f, 13);
            bw.SetBits(1, 16);
            bw.SetBits(0xff, 3);
            bw.SetBits(0x100, 13);

            // The extra 4 covers the CRC_32 written next, which section_length must include.
            bw.WriteSize("length",4);
            bw.WriteCRC();
            return bw.GetBuffer();
        }

        public program_association_section()
        {
            this.current_next_indicator = 1;
        }

    }
    public class TS_program_map_section
    {
        ushort program_number = 1;
        byte version_number;
        byte current_next_indicator = 1; //0x01 - 00000001
        byte section_number; //0x00 - 00000000
        byte last_section_number; // номер последней секции - у нас всегда первой

        ushort PCR_PID = 4097;  //0x1001
            //элементарные потоки пересылающие опорный таймер 
            //эл. поток содержащий поле PCR - полей PCR может быть несколько если программа кусочная       

        HDMV_descriptor[] loop1_descriptors;
        TS_program_map_section_2nd_loop_descriptor[] loop2_descriptors;

        /// <summary>
        /// Both descriptor arrays are walked in ToArray, so neither may be null; an empty array
        /// writes an empty loop.
        /// </summary>
        public TS_program_map_section(ushort program_number, HDMV_descriptor[] loop1_descriptors, TS_program_map_section_2nd_loop_descriptor[] loop2_descriptors)
        {
            this.program_number = program_number;
            this.loop1_descriptors = loop1_descriptors;
            this.loop2_descriptors = loop2_descriptors;
        }


        public byte[] ToArray()
        {
            MyBitWriter bw = new MyBitWriter();
            // Zero pointer_field, then table_id 0x02.
            bw.SetBits(2, 16);
            bw.SetBits(1, 1);
            bw.SetBits(0, 1);
            bw.SetBits(0xff, 2);
            bw.ReserveSize("length", 2);
            bw.SetBits(program_number, 16);
            bw.SetBits(0xff, 2);
            bw.SetBits(version_number, 5);
            bw.SetBits(current_next_indicator, 1);
            bw.SetBits(section_number, 8);
            bw.SetBits(last_section_number, 8);
            bw.SetBits(0xff, 3);
            bw.SetBits(PCR_PID, 13);
            bw.SetBits(0xff, 4);
            // program_info_length covers only loop1_descriptors; the second-loop entries that
            // follow are counted only by the section length.
            bw.ReserveSize("line_length1",2);
            foreach(HDMV_descriptor hd in loop1_descriptors)
                hd.WriteToBitstream(bw);
            bw.WriteSize("line_length1");
            foreach (TS_program_map_section_2nd_loop_descriptor hd in loop2_descriptors)
                hd.WriteToBitstream(bw);
            bw.WriteSize("length",4);
            bw.WriteCRC();
            return bw.GetBuffer();
        }

    }

    public class selection_information_section
    {
        byte version_number;
        byte current_next_indicator;
        byte section_number;
        byte last_section_number;

        Partial_transport_stream_descriptor[] loop1_descriptors;

        public selection_information_section(Partial_transport_stream_descriptor[] loop1_descriptors)
        {
            this.current_next_indicator = 1;
            this.loop1_descriptors = loop1_descriptors;
        }

        public byte[] ToArray()
        {
            MyBitWriter bw = new MyBitWriter();
            // Zero pointer_field, then table_id 0x7F.
            bw.SetBits(0x7F, 16);
            bw.SetBits(1, 1);
            bw.SetBits(0xff, 1);
            bw.SetBits(0xff, 2);
            bw.ReserveSize("length", 2);
            bw.SetBits(0xFFFF, 16);
            bw.SetBits(0xff, 2);
            bw.SetBits(version_number, 5);
            bw.SetBits(current_next_indicator, 1);
            bw.SetBits(section_number, 8);
            bw.SetBits(last_section_number, 8);
            bw.SetBits(0xff, 4);
            // transmission_info_loop_length covers the partial transport stream descriptors.
            bw.ReserveSize("line_length", 2);
            foreach (Partial_transport_stream_descriptor hd in loop1_descriptors)
                hd.WriteToBitstream(bw);
            bw.WriteSize("line_length");

            // One service entry: service_id 1, a reserved bit, running_status 0 and a descriptor
            // loop of length 0.
            bw.SetBits(1, 16);
            bw.SetBits(0xff, 1);
            bw.SetBits(0, 3);
            bw.SetBits(0, 12);
            bw.WriteSize("length",4);
            bw.WriteCRC();
            return bw.GetBuffer();
        }
    }
}
