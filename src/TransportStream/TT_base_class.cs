/*
 * Serialises two transport stream building blocks into a MyBitWriter: an adaptation field, either
 * bare stuffing or carrying a PCR, and a PES packet header with PTS, optional DTS and an optional
 * one-byte extension. Each writer reserves size slots by name before writing the body and fills
 * them with WriteSize afterwards, so reserve and fill must stay paired under the same name. Both
 * WriteToBitstream overloads bracket their output with SaveBwLength and GetBwLengthDifferents from
 * the base class.
 */
using Muxer.Utils;

namespace Muxer.TransportStream
{
	public class adaptation_field:Transport_stream_member
	{

        private byte length;                            //размер адаптационного поля (без самого размера) (1..183)
        private bool PCR_flag;                          //есть данные PCR или нет
        private long program_clock_reference_base;      //PCR в 27 Мгц. разделенное на 300
        private long program_clock_reference_extension; //остаток деления PCR на 300 

        public adaptation_field(byte length)                //создание без PCR информации - просто как заполнитель
        {
            this.length=length;
        }

        /// <summary>
        /// Splits a 27 MHz PCR into the 90 kHz base and the remainder, e.g. 27,000,299 gives base
        /// 90000 and extension 299.
        /// </summary>
        public adaptation_field(byte length,long program_clock_reference)    //создание с PCR информацией
        {
            this.length=length;
            this.PCR_flag=true;
            this.program_clock_reference_base=program_clock_reference/300;
            this.program_clock_reference_extension=program_clock_reference%300;
        }

        public override uint WriteToBitstream(MyBitWriter bw)
        {
            SaveBwLength(bw);
            // Taken before the length byte, so the fill below counts that byte as part of length.
            int from = bw.Length;
            bw.ReserveSize("adap_length", 1);
            // length is the whole field's size, its length byte included, as the packet writers
            // expect; a length of 1 or 0 writes only the length byte.
            if (length > 1)
            {
                bw.SetBits(0, 3);   //дискрипторы не используются
                bw.SetBits(PCR_flag ? 1 : 0, 1); //если есть PCR - то устанавливаем флаг - иначе без него 
                bw.SetBits(0, 4);   //дискрипторы не используются
                if (PCR_flag)
                {
                    // Base, six reserved one bits and extension make 48 bits, so with the flags
                    // byte and length byte a PCR field uses 8 bytes.
                    bw.SetBits(program_clock_reference_base, 33);   //PCR в 27 Мгц. разделенное на 300
                    bw.SetBits(0xff, 6);
                    bw.SetBits(program_clock_reference_extension, 9);   //остаток деления PCR на 300
                }
                // Stuffing pads the field to length; e.g. length 8 with a PCR leaves 0, and length
                // 10 without one writes 1 length byte, 1 flags byte and 8 bytes of 0xFF.
                int fill = this.length - (bw.Length - from);
                bw.FillByByte(0xff, fill);
            }
            bw.WriteSize("adap_length");
            return GetBwLengthDifferents(bw);
        }
        public override uint WriteToBitstream(MyBitWriter bw, bool ignore_PES_packet_length)
        {
            // This overload writes nothing and reports 0.
            return 0;
        }

	}
    public class PES_packet : Transport_stream_member
    {
        byte stream_id;
        uint PTS;
        uint DTS;

        bool DTSflag;

        int additionalSize;

        byte PES_extension_flag;

        byte extension_byte;

        public PES_packet(byte stream_id,uint PTS,uint DTS,bool needDTS,int additionalSize,byte extension_byte)
        { 
            this.stream_id=stream_id;
            this.PTS=PTS;
            this.DTS=DTS;
            this.DTSflag=needDTS;
            this.additionalSize=additionalSize;
            // The extension is sent only for a non-zero extension_byte, so a value of 0 cannot be
            // carried.
            this.PES_extension_flag=(byte)(extension_byte>0?1:0);
            this.extension_byte=extension_byte;
        }

        public override uint WriteToBitstream(MyBitWriter bw)
        {
            SaveBwLength(bw);
            bw.SetBits(0x000001, 24);
            bw.SetBits(stream_id, 8);
            // With no size given, a zero PES_packet_length is written, which for video in a
            // transport stream means unbounded; otherwise two bytes are held and filled at the
            // end.
            if(this.additionalSize == 0)
                bw.SetBits(0, 16);
            else
                bw.ReserveSize("PES_length", 2);
            bw.SetBits(2, 2);//10b – ISO 13818
            bw.SetBits(0, 3);
            bw.SetBits(1, 1);
            bw.SetBits(0, 2);
            bw.SetBits(this.DTSflag ? 3 : 2, 2);//11b хотя бы PTS error 
            // ESCR, ES_rate, DSM trick mode, additional copy info and CRC flags are all off.
            bw.SetBits(0, 5);
            bw.SetBits(PES_extension_flag, 1);//флаг наличия доп. инфы
            // PES_header_data_length slot; the bytes written after it are 5 for a PTS, 10 with a
            // DTS, plus 3 with the extension.
            bw.ReserveSize("PES_Flags", 1);
            if (!DTSflag)//если DTS не нужен. - проще объединить потому что неизвестно на какой из позиций 
            {
                bw.SetBits(0x02, 4);                
                bw.SetBits((PTS >> 30) & 0x07, 3);
                bw.SetBits(1, 1);
                bw.SetBits((PTS >> 15) & 0x7fff, 15);
                bw.SetBits(1, 1);
                bw.SetBits((PTS >> 0) & 0x7fff, 15);
                bw.SetBits(1, 1);
            }
            else
            {
                // With a DTS the PTS prefix is 0011 and the DTS that follows uses 0001, each split
                // 3/15/15 with marker bits.
                bw.SetBits(0x03, 4);
                bw.SetBits((PTS >> 30) & 0x07, 3);
                bw.SetBits(1, 1);
                bw.SetBits((PTS >> 15) & 0x7fff, 15);
                bw.SetBits(1, 1);
                bw.SetBits((PTS >> 0) & 0x7fff, 15);
                bw.SetBits(1, 1);
                bw.SetBits(0x01, 4);
                bw.SetBits((DTS >> 30) & 0x07, 3);
                bw.SetBits(1, 1);
                bw.SetBits((DTS >> 15) & 0x7fff, 15);
                bw.SetBits(1, 1);
                bw.SetBits((DTS >> 0) & 0x7fff, 15);
                bw.SetBits(1, 1);
            }
            if (PES_extension_flag == 1)
            {
                // The second byte, 0x81, is a marker bit and an extension field length of 1, which
                // covers the extension_byte written next.
                bw.SetBits(0x0181, 16);//PES_private_data_flag | PES_extension_flag_2
                bw.SetBits(extension_byte, 8);
            }
            bw.WriteSize("PES_Flags");
            // PES_length is filled last, once the header is complete, using additionalSize.
            if (this.additionalSize != 0)
                bw.WriteSize("PES_length", this.additionalSize);
            return GetBwLengthDifferents(bw);
        }

        public override uint WriteToBitstream(MyBitWriter bw, bool ignore_PES_packet_length)
        {
            // Same header as the overload above; only the length filling at the end can be
            // skipped.
            SaveBwLength(bw);
            bw.SetBits(0x000001, 24);
            bw.SetBits(stream_id, 8);
            if (this.additionalSize == 0)
                bw.SetBits(0, 16);
            else
                bw.ReserveSize("PES_length", 2);
            bw.SetBits(2, 2);//10b – ISO 13818
            bw.SetBits(0, 3);
            bw.SetBits(1, 1);
            bw.SetBits(0, 2);
            bw.SetBits(this.DTSflag ? 3 : 2, 2);//11b хотя бы PTS error 
            bw.SetBits(0, 5);
            bw.SetBits(PES_extension_flag, 1);//флаг наличия доп. инфы
            bw.ReserveSize("PES_Flags", 1);
            if (!DTSflag)//если DTS не нужен. - проще объединить потому что неизвестно на какой из позиций 
            {
                bw.SetBits(0x02, 4);
                bw.SetBits((PTS >> 30) & 0x07, 3);
                bw.SetBits(1, 1);
                bw.SetBits((PTS >> 15) & 0x7fff, 15);
                bw.SetBits(1, 1);
                bw.SetBits((PTS >> 0) & 0x7fff, 15);
                bw.SetBits(1, 1);
            }
            else
            {
                bw.SetBits(0x03, 4);
                bw.SetBits((PTS >> 30) & 0x07, 3);
                bw.SetBits(1, 1);
                bw.SetBits((PTS >> 15) & 0x7fff, 15);
                bw.SetBits(1, 1);
                bw.SetBits((PTS >> 0) & 0x7fff, 15);
                bw.SetBits(1, 1);
                bw.SetBits(0x01, 4);
                bw.SetBits((DTS >> 30) & 0x07, 3);
                bw.SetBits(1, 1);
                bw.SetBits((DTS >> 15) & 0x7fff, 15);
                bw.SetBits(1, 1);
                bw.SetBits((DTS >> 0) & 0x7fff, 15);
                bw.SetBits(1, 1);
            }
            if (PES_extension_flag == 1)
            {
                bw.SetBits(0x0181, 16);//PES_private_data_flag | PES_extension_flag_2
                bw.SetBits(extension_byte, 8);
            }
            bw.WriteSize("PES_Flags");
            // With ignore_PES_packet_length set, the two reserved PES_length bytes are not filled
            // here.
            if (!ignore_PES_packet_length)
                if (this.additionalSize != 0)
                    bw.WriteSize("PES_length", this.additionalSize);
            return GetBwLengthDifferents(bw);
        }
    }
}
