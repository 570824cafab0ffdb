/*
 * Builds 192-byte source packets, each made of a 32-bit extra header (2 copy-permission bits and a
 * 30-bit arrival timestamp), a 32-bit transport packet header and a payload cut from a byte
 * buffer. Header classes write their fields into a shared MyBitWriter and report how much they
 * wrote by saving the writer length before writing and subtracting it afterwards.
 * BufferToSourcePacketsConverter walks its buffer with an index and returns one packet per GetNext
 * call. Each packet is stamped with the time from an ArrivalTimeStamp the caller passes in, and a
 * caller-owned continuity counter advances modulo 16. The final packet is padded either with an
 * adaptation field or with 0xff bytes.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Muxer.Utils;
using System.IO;


namespace Muxer.TransportStream
{
    public abstract class Transport_stream_member
    {

        /// <summary>
        /// Holds the writer length at the start of the current write; there is one slot per
        /// instance, so SaveBwLength must run before GetBwLengthDifferents within the same write.
        /// </summary>
        private int oldBwLength;

        public abstract UInt32 WriteToBitstream(MyBitWriter bw);
        public abstract UInt32 WriteToBitstream(MyBitWriter bw, bool ignore_PES_packet_length);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SaveBwLength(MyBitWriter bw)
        {
            oldBwLength = bw.Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected UInt32 GetBwLengthDifferents(MyBitWriter bw)
        {
            return (UInt32)(bw.Length - oldBwLength);
        }

        /// <summary>
        /// Serializes through the one-argument WriteToBitstream into a fresh writer, so the result
        /// holds only this member's bits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] ToArray()
        {
            MyBitWriter bw = new MyBitWriter();
            WriteToBitstream(bw);
            return bw.GetBuffer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] ToArray(bool ignore_PES_packet_length)
        {
            MyBitWriter bw = new MyBitWriter();
            WriteToBitstream(bw, ignore_PES_packet_length);
            return bw.GetBuffer();
        }

        /// <summary>
        /// The caller must size buffer to at least startPosition plus the serialized length, or the
        /// copy throws IndexOutOfRangeException; returns the number of bytes copied.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UInt32 WriteToBuffer(byte[] buffer, UInt32 startPosition)
        {
            byte[] tempBuffer = ToArray();
            UInt32 tempBufferLength = (UInt32)tempBuffer.Length;
            for (UInt32 i = 0; i < tempBufferLength; i++)
                buffer[i + startPosition] = tempBuffer[i];
            return tempBufferLength;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UInt32 WriteToBuffer(byte[] buffer)
        {
            return WriteToBuffer(buffer, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UInt32 WriteToStream(Stream stream)
        {
            byte[] tempBuffer = ToArray();
            stream.Write(tempBuffer, 0, tempBuffer.Length);
            return (UInt32)(tempBuffer.Length);
        }

    }

    public class TP_extra_header : Transport_stream_member
    {
        private byte copy_permission_indicator;
        private uint arrival_time_stamp;


        [MethodImpl(MethodImplOptions.NoInlining)]
        public TP_extra_header(byte copy_permission_indicator, uint arrival_time_stamp)
            : base()
        {
            this.copy_permission_indicator = copy_permission_indicator;
            this.arrival_time_stamp = arrival_time_stamp;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override UInt32 WriteToBitstream(MyBitWriter bw)
        {
            SaveBwLength(bw);
            bw.SetBits(copy_permission_indicator,2);
            bw.SetBits(arrival_time_stamp, 30);
            return GetBwLengthDifferents(bw);
        }

        /// <summary>
        /// Writes nothing and reports zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override UInt32 WriteToBitstream(MyBitWriter bw, bool ignore_PES_packet_length)
        {
            return 0;
        }
    }

    /// <summary>
    /// Writes sync byte 0x47, three 1-bit flags, a 13-bit PID, 2 scrambling bits, 2
    /// adaptation_field_control bits and a 4-bit continuity counter, 32 bits in all.
    /// </summary>
    public class Transport_packet_header : Transport_stream_member
    {
        private byte sync_byte = 0x47;
        private byte transport_error_indicator = 0;
        private byte payload_unit_start_indicator = 1;
        private byte transport_priority;
        private UInt16 PID;
        private byte transport_scrambling_control = 0;
        /// <summary>
        /// The converter passes 1 (payload only) or 3 (adaptation field followed by payload),
        /// following the MPEG transport stream header layout.
        /// </summary>
        private byte adaptation_field_control = 1;
        private byte continuity_counter;


       [MethodImpl(MethodImplOptions.NoInlining)]
       public Transport_packet_header(byte payload_unit_start_indicator, byte transport_priority, UInt16 PID, byte continuity_counter, byte adaptation_field_control)
            : base()
        {
            this.payload_unit_start_indicator = payload_unit_start_indicator;
            this.transport_priority = transport_priority;
            this.PID = PID;
            this.continuity_counter = continuity_counter;
            this.adaptation_field_control = adaptation_field_control;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override UInt32 WriteToBitstream(MyBitWriter bw)
        {
            SaveBwLength(bw);
            bw.SetBits(sync_byte, 8);
            bw.SetBits(transport_error_indicator,1);
            bw.SetBits(payload_unit_start_indicator,1);
            bw.SetBits(transport_priority,1);
            bw.SetBits(PID,13);
            bw.SetBits(transport_scrambling_control,2);
            bw.SetBits(adaptation_field_control, 2);
            bw.SetBits(continuity_counter, 4);
            return GetBwLengthDifferents(bw);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override UInt32 WriteToBitstream(MyBitWriter bw, bool ignore_PES_packet_length)
        {
            return 0;
        }

    }

    /// <summary>
    /// Keeps a running offset (arrival_time_stamp) on top of a fixed start value and advances that
    /// offset in whole multiples of delta.
    /// </summary>
    public class ArrivalTimeStamp
    {

        public UInt64 start_arrival_time_stamp;
        public UInt64 arrival_time_stamp;
        private uint delta;
        public UInt64 pcr_delta;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ArrivalTimeStamp(UInt64 start_arrival_time_stamp, uint delta, uint start_pts)
        {
            arrival_time_stamp = 0;
            this.start_arrival_time_stamp = start_arrival_time_stamp;
            this.delta = delta;
            // Example: start_pts 1,800,000 gives 2 shifted left by 28, OR'd with 45, which is
            // 536,870,957.
            pcr_delta = ((UInt64)(start_pts / 900000) << 28) | ((UInt64)45);
        }

        public int TimeStamp
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The sum is masked to 30 bits to fit the TP_extra_header field; for example, a
                // sum of 0x40000005 yields 5.
                return (int)((arrival_time_stamp + start_arrival_time_stamp) & 0x3fffffff);
            }
        }

        public UInt64 LongTimeStamp
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return arrival_time_stamp;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                arrival_time_stamp = value;
            }
        }

        public long Pcr
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Adds pcr_delta to the same sum and keeps the low 42 bits.
                return ((long)(arrival_time_stamp + start_arrival_time_stamp + pcr_delta)&0x3ffffffffff);
            }
        }

        public uint Delta
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return delta;

            }
        }

        /// <summary>
        /// Rounds value up to the next multiple of delta before adding it. Example: with delta 300,
        /// value 301 gives t1 = 1, then 2 because of the remainder, then 600 added. A value of 0
        /// adds nothing, and a delta of 0 throws DivideByZeroException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncTime(UInt64 value)
        {
            UInt64 t1;
            
            t1 = value / delta;
            if (value % delta != 0)
                t1 += 1;
            t1 *= delta;
            arrival_time_stamp += t1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncTime()
        {
            IncTime(delta);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ArrivalTimeStamp Clone()
        {
            // Passes 0 as start_pts, but the initializer then overwrites all four fields, so
            // pcr_delta is copied rather than recomputed.
            return new ArrivalTimeStamp(start_arrival_time_stamp, delta, 0)
            {
                start_arrival_time_stamp = this.start_arrival_time_stamp,
                arrival_time_stamp = this.arrival_time_stamp,
                delta = this.delta,
                pcr_delta = this.pcr_delta
            };
        }

    }

    /// <summary>
    /// Slices one byte buffer into 192-byte packets on a single PID, carrying packet count and
    /// start-indicator state across GetNext calls.
    /// </summary>
    public class BufferToSourcePacketsConverter
    {

        private byte[] buffer;
        private bool fill_by_adaptation;
        private int index;
        private UInt16 PID;
        private byte transport_priority;
        private byte copy_permision_indicator;
        private ArrivalTimeStamp arrival_time_stamp;

        private Int64 arrival_length;
        private Int64 start_arrival;
        private bool correct_arrival;
        /// <summary>
        /// Number of packets produced so far; together with every_packet_add_arrival it sets the
        /// earliest allowed time for each packet.
        /// </summary>
        private int inner_counter;
        private int every_packet_add_arrival;
        /// <summary>
        /// Makes payload_unit_start_indicator 1 on the first packet only.
        /// </summary>
        private bool first_call = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BufferToSourcePacketsConverter(byte[] buffer, bool fill_by_adaptation, byte copy_permision_indicator, UInt16 PID, byte transport_priority, ArrivalTimeStamp arrival_time_stamp, bool correct_arrival, Int64 start_arrival, Int64 arrival_length)
        {
            this.buffer = buffer;
            this.fill_by_adaptation = fill_by_adaptation;
            this.PID = PID;
            this.transport_priority = transport_priority;
            this.copy_permision_indicator = copy_permision_indicator;
            this.arrival_time_stamp = arrival_time_stamp;
            this.correct_arrival = correct_arrival;
            this.start_arrival = start_arrival;
            this.arrival_length = arrival_length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void calc_arrival_add()
        {
            // The per-packet spacing is the timestamp's delta, read once when inner_counter is 0.
            every_packet_add_arrival = (int)arrival_time_stamp.Delta;
        }

              [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetNext(ref byte counter, out bool lastInFrame)
        {
            lastInFrame = false;
            // An exhausted or empty buffer yields null; a null buffer throws here, so callers
            // check IsNext first.
            if (index >= buffer.Length)
                return null;
            if (inner_counter == 0 && correct_arrival == true)
                calc_arrival_add();
            if (correct_arrival == true)
            {
                // Raises the shared timestamp to at least start_arrival + n * spacing for packet n
                // but never lowers it. Example: start 1000 and spacing 300 put a floor of 1600 on
                // the third packet. The ArrivalTimeStamp object is shared, so the caller sees the
                // change.
                Int64 res_time = start_arrival + inner_counter * every_packet_add_arrival;
                if (arrival_time_stamp.LongTimeStamp <= (ulong)res_time)
                    arrival_time_stamp.LongTimeStamp = (ulong)res_time;
            }

            byte[] ret_buffer = new byte[192];
            TP_extra_header tpexthead = new TP_extra_header(copy_permision_indicator, (uint)arrival_time_stamp.TimeStamp);
            byte adapt_cr = 1;
            // 184 is the payload room left after the two 32-bit headers; a short remainder needs
            // adaptation_field_control 3 when padding goes into an adaptation field.
            if (fill_by_adaptation == true && buffer.Length - index < 184)
                adapt_cr = 0x3;
            Transport_packet_header trans_head = new Transport_packet_header((byte)(first_call ? 1 : 0), transport_priority, PID, counter, adapt_cr);

            byte pos_index = 0;
            byte[] temp_buffer = tpexthead.ToArray();
            Array.Copy(temp_buffer, ret_buffer, temp_buffer.Length);
            pos_index = (byte)temp_buffer.Length;
            temp_buffer = trans_head.ToArray();
            Array.Copy(temp_buffer, 0, ret_buffer, pos_index, temp_buffer.Length);
            pos_index += (byte)temp_buffer.Length;

            // Payload bytes available in this packet after both headers.
            byte size = (byte)(192 - pos_index);
            // When the remainder exactly equals size, the packet is full, lastInFrame stays false
            // and the next call returns null.
            if (buffer.Length - index >= size)
            {
                Array.Copy(buffer, index, ret_buffer, pos_index, size);
                index += size;
            }
            else
            {
                lastInFrame = true;
                if (fill_by_adaptation == true)
                {
                    // The field is built to fill the gap between the payload room and the bytes
                    // remaining; for example, 100 bytes left with size 184 gives 84. The next copy
                    // takes 192 - pos_index bytes, which matches the bytes left only when the
                    // field serializes to exactly that count.
                    adaptation_field adf = new adaptation_field((byte)(size - (buffer.Length - index)));
                    temp_buffer = adf.ToArray();
                    Array.Copy(temp_buffer, 0, ret_buffer, pos_index, temp_buffer.Length);
                    pos_index += (byte)temp_buffer.Length;
                    Array.Copy(buffer, index, ret_buffer, pos_index, 192 - pos_index);
                    index = buffer.Length;
                }
                else
                {
                    // Without an adaptation field, the remaining bytes go directly after the
                    // headers and the tail of the packet is filled with 0xff.
                    Array.Copy(buffer, index, ret_buffer, pos_index, buffer.Length - index);
                    pos_index += (byte)(buffer.Length - index);
                    index = buffer.Length;
                    for (int i = pos_index; i < 192; i++)
                        ret_buffer[i] = 0xff;
                }

            }

            // The counter belongs to the caller, through ref, so continuity carries across
            // converters that share it; it wraps from 15 to 0.
            counter = (byte)((counter + 1) % 16);
            first_call = false;
            inner_counter++;
            return ret_buffer;
        }

        /// <summary>
        /// Same as the two-argument GetNext, discarding the lastInFrame flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetNext(ref byte counter)
        {
            Boolean b;
            return GetNext(ref counter, out b);
        }

        /// <summary>
        /// Reports whether GetNext would return a packet, and returns false for a null buffer
        /// instead of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsNext()
        {
            if (buffer == null)
                return false;
            if (index < buffer.Length)
                return true;
            else
                return false;
        }

    }
}
