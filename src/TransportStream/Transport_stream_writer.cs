using System;
using System.IO;
using Muxer.ClipInfo;
using Muxer.Project;
using System.Windows.Forms;
using Muxer.Events;
using Muxer.Buffers;
using Muxer.Utils;
using System.Collections.Generic;
using Muxer.SSIF_Extent;
using System.Reflection;
using System.Globalization;

namespace Muxer.TransportStream
{
    public class Transport_stream_writer
    {
        private Clpi clpi;		//структура с которой мы сравниваем

        public delegate void OnProgressDelegate(int value, out bool abort);
        public OnProgressDelegate progress;
        public OnWriteTSPack OnWriteTSPack;

        private OnStreamReadEvent onStreamRead = null;

        bool abort_flag;

        private static UInt32 TS_Recording_rate = 6000000; //default

        public ArrivalTimeStamp arrival_time_stamp;
        private byte copy_permision_indicator;
        private byte ccPAT = 0;
        private byte ccPMP = 0;
        private byte ccSIT = 0;

        public ulong PATlast_arrival = 0;
        public ulong PMPlast_arrival = 0;
        public ulong SITlast_arrival = 0;
        public ulong PCRlast_arrival = 0;
        //для контрола буфера tb sys
        private long PATPackCount = 0;
        private long PMPPackCount = 0;
        private long SITPackCount = 0;
        private long PCRPackCount = 0;

        private ulong PAT_arrival_delta;
        private ulong PMP_arrival_delta;
        private ulong SIT_arrival_delta;
        private ulong PCR_arrival_delta;

        private UInt64 PATlast_SPN = 0;
        private long tpCount = 0;

        public MediaStreamsController msc;

        private string outFilename = null;
        private FileStream of = null;

        private byte[] program_association_section_buffer = null;
        private byte[] TS_program_map_section_buffer = null;
        private byte[] selection_information_section_buffer = null;

        /// <summary>
        /// The block is 320 source packets, which is ten aligned units of 32 * 192 bytes, so a full
        /// flush always ends on a unit boundary.
        /// </summary>
        private const int writeBufferSize = 192 * 320;
        private byte[] writeBuffer = new byte[writeBufferSize];
        private int writeBufferIndex = 0;
        private int packCount = 0;

        private ulong lastArrivalTimeLong = 0;
        private int SSPackCount = 0;
        private int deltabPM = 0;

        public string hid = "";
        public string ip = "";

        private long PCRCount = 0;
        public int repeatLast32BlockForSeamless = 0;
        private Random randomPCR = new Random();
        private long SPNPCRmark1 = 0;
        private long SPNPCRmark2 = 0;

        public OnStreamReadEvent OnStreamRead
        {
            get
            {
                return onStreamRead;
            }
            set
            {
                onStreamRead = value;
                if (msc != null)
                {
                    msc.OnStreamRead = onStreamRead;
                }
            }
        }


        public void OnProgress(int value)
        {
            if (progress != null)
            {
                bool _abort = false;
                progress(value, out _abort);
                abort_flag = _abort;
            }
        }
        public int GetProgressMax()
        {
            return msc.GetProgressMax();
        }

        public long SourcePacketNumber
        {
            get
            {
                return tpCount;
            }
        }


        

        public Transport_stream_writer(Clip clip, string outFilename, UInt32 TS_recording_rate, OnBufferUnderflow bufferUnderflow, OnUnrecognizedStream unrecognizedStream)
        {
            clpi = new Muxer.ClipInfo.Clpi();
            TS_Recording_rate = TS_recording_rate;

            this.copy_permision_indicator = (byte)clip.copy_permision_indicator;
            this.msc = new MediaStreamsController(clip, TS_Recording_rate, copy_permision_indicator, out arrival_time_stamp, bufferUnderflow, unrecognizedStream);
            
            // Each interval is rounded down to a multiple of Delta, then four Deltas are taken off
            // so the table is due slightly before the limit. Example: Delta 100 gives 2538000 -
            // 400 = 2537600 ticks. The intervals in 27 MHz ticks are 2538000 (94 ms), 2592000 (96
            // ms), 24300000 (900 ms) and 2430000 (90 ms).
            this.PAT_arrival_delta = (2538000 / arrival_time_stamp.Delta) * arrival_time_stamp.Delta - arrival_time_stamp.Delta * 4;
            this.PMP_arrival_delta = (2592000 / arrival_time_stamp.Delta) * arrival_time_stamp.Delta - arrival_time_stamp.Delta * 4;
            this.SIT_arrival_delta = (24300000 / arrival_time_stamp.Delta) * arrival_time_stamp.Delta - arrival_time_stamp.Delta * 4;
            this.PCR_arrival_delta = (2430000 / arrival_time_stamp.Delta) * arrival_time_stamp.Delta - arrival_time_stamp.Delta * 4;

            msc.progress = new MediaStreamsController.OnProgressDelegate(OnProgress);//сообщает о ходе выполнения задачи

            FillTablesBuffers();	//Создает буфера для записи

            this.outFilename = outFilename;
            this.of = new FileStream(this.outFilename, FileMode.Create, FileAccess.Write);
        }

        private void FillTablesBuffers()
        {
            program_association_section pa_s = new program_association_section();
            program_association_section_buffer = pa_s.ToArray();

            HDMV_descriptor[] hdmv_descriptors = new HDMV_descriptor[2];
            hdmv_descriptors[0] = new HDMV_registration_descriptor();
            hdmv_descriptors[1] = new HDMV_copy_control_descriptor();


            TS_program_map_section_2nd_loop_descriptor[] loop_descriptors = msc.GetTS_program_map_section_2nd_loop_descriptor();

            TS_program_map_section pm_s = new TS_program_map_section(1, hdmv_descriptors, loop_descriptors);
            TS_program_map_section_buffer = pm_s.ToArray();

            Partial_transport_stream_descriptor[] tp_stream_descriptors = new Partial_transport_stream_descriptor[1];
            tp_stream_descriptors[0] = new Partial_transport_stream_descriptor(TS_Recording_rate);

            selection_information_section s_i_s = new selection_information_section(tp_stream_descriptors);
            selection_information_section_buffer = s_i_s.ToArray();
        }

        private void IncTime()
        {
            arrival_time_stamp.IncTime();
            tpCount++;
        }

        private void WriteTP(byte[] buffer, int PID, bool fakeMux)
        {
            if (OnWriteTSPack != null)
            {
                OnWriteTSPack(clipID, PID, this.arrival_time_stamp.LongTimeStamp);
            }
            lastArrivalTimeLong = this.arrival_time_stamp.LongTimeStamp;
            // Every packet is a 192-byte source packet: a 4-byte extra header followed by a
            // 188-byte transport packet.
            Array.Copy(buffer, 0, writeBuffer, writeBufferIndex, 192);
            writeBufferIndex += 192;			
            packCount++;
            // With fakeMux set, all counters, times and entry points advance exactly as in a real
            // run, but nothing is written to the file.
            if (writeBufferIndex == writeBufferSize)
            {
                if (!fakeMux)
                {
                    of.Write(writeBuffer, 0, writeBufferSize);
                }
                writeBufferIndex = 0;
                // Window messages are pumped once per block so the UI keeps working during a long
                // mux.
                Application.DoEvents();
            }
            // SSPackCount counts complete 32-packet units, and the extent tables use it as their
            // position.
            if (packCount == 32)
            {
                packCount = 0;
                SSPackCount++;
            } 		
            clpi.clip_info.number_of_source_packets++;
            IncTime();
            SPNCount++;
        }

        private void WriteBufferFinish()
        {
            of.Write(writeBuffer, 0, writeBufferIndex);
        }

        private void Write_program_association_section(bool fakeMux)
        {
            PATPackCount = (long)SPNCount;
            BufferToSourcePacketsConverter converter = new BufferToSourcePacketsConverter(program_association_section_buffer, false, copy_permision_indicator, 0, 0, arrival_time_stamp, false, 0,0);

            byte[] packet;
            while ((packet = converter.GetNext(ref ccPAT)) != null)
            {
                WriteTP(packet, 0, fakeMux);
            }
            PATPackCount = (long)SPNCount - PATPackCount;
        }
        private void Write_program_map_section(bool fakeMux)
        {
            PMPPackCount = (long)SPNCount;

            BufferToSourcePacketsConverter converter = new BufferToSourcePacketsConverter(TS_program_map_section_buffer, false, copy_permision_indicator, 0x100, 0, arrival_time_stamp, false, 0,0);

            byte[] packet;
            while ((packet = converter.GetNext(ref ccPMP)) != null)
            {
                WriteTP(packet, 0x100, fakeMux);
                // When the program map needs more than one packet, the packets after the first are
                // spaced 41472 ticks apart, rounded up to whole Deltas. Example: Delta 100 gives
                // 41472 / 100 + 1 = 415 Deltas.
                if (converter.IsNext())
                {
                    if (deltabPM == 0)
                    {
                        long nP = 41472;
                        deltabPM = (int)(nP / (long)arrival_time_stamp.Delta) + 1;
                    }
                    arrival_time_stamp.LongTimeStamp += arrival_time_stamp.Delta * (ulong)deltabPM;
                }
            }
            PMPPackCount = (long)SPNCount - PMPPackCount;
        }

        private void Write_selection_information_section(bool fakeMux)
        {
            SITPackCount = (long)SPNCount;
            BufferToSourcePacketsConverter converter = new BufferToSourcePacketsConverter(selection_information_section_buffer, false, copy_permision_indicator, 0x1F, 0, arrival_time_stamp, false, 0,0);

            byte[] packet;
            while ((packet = converter.GetNext(ref ccSIT)) != null)
            {
                // The listener receives 0x1F + 0x60 as PID for this table, while the packets
                // themselves are built with PID 0x1F.
                WriteTP(packet, 0x1F + 0x60, fakeMux);
            }
            SITPackCount = (long)SPNCount - SITPackCount;
        }

        private void Write_PCR(bool fakeMux)
        {
            PCRPackCount = (long)SPNCount;

            byte[] packet = new byte[192];

            TP_extra_header tp_extra_header = new TP_extra_header(copy_permision_indicator, (UInt32)arrival_time_stamp.TimeStamp);
            Transport_packet_header tp_header = new Transport_packet_header(0, 0, 0x1001, 0, 2);
            byte index = 0;
            byte[] b = tp_extra_header.ToArray();
            Array.Copy(b, packet, b.Length);
            index = (byte)b.Length;
            b = tp_header.ToArray();
            Array.Copy(b, 0, packet, index, b.Length);
            adaptation_field af = new adaptation_field(0xB8, arrival_time_stamp.Pcr);
            // The extra header and the transport header take 4 bytes each, so the adaptation field
            // fills bytes 8..191.
            Array.Copy(af.ToArray(), 0, packet, 8, 184);
            // Watermark slots count PCR packets. Near the start of the stream they fall within
            // 2..10 PCRs. Later the spacing is 360..639 PCRs, because Random.Next excludes its
            // upper bound.
            if (SPNCount < 10)
            {
                if (SPNPCRmark1 == 0)
                {
                    SPNPCRmark1 = PCRCount + randomPCR.Next(2, 11);
                }
                if (SPNPCRmark2 == 0)
                {
                    SPNPCRmark2 = PCRCount + randomPCR.Next(2, 11);
                }
            }
            else
            {
                if (SPNPCRmark1 == 0)
                {
                    SPNPCRmark1 = PCRCount + randomPCR.Next(360, 640);
                }
                if (SPNPCRmark2 == 0)
                {
                    SPNPCRmark2 = PCRCount + randomPCR.Next(360, 640);
                }
            }
            setWatermark(packet);
            WriteTP(packet, 0x1001, fakeMux);
            PCRPackCount = (long)SPNCount - PCRPackCount;
            PCRCount++;
        }

        private void setWatermark(byte[] array)
        {
            // Only one mark is written per PCR. The second mark is checked only when the first is
            // not due, and each slot is rescheduled by resetting it to zero.
            if (PCRCount >= SPNPCRmark1)
            {
                byte[] cww = new byte[12];
                // Byte 0 is the low byte of the packet count. Every later byte is XORed with it
                // below, so the same payload looks different from packet to packet.
                cww[0] = (byte)SPNCount;
                cww[1] = 0x38;
                cww[2] = 0x22;
                if (ip != "")
                {
                    try
                    {
                        var arr = ip.Split('.');
                        // If ip is empty or does not split into four parts, bytes 3..6 stay zero.
                        // Each part is cast to a byte, so only its low 8 bits are kept.
                        if (arr != null && arr.Length == 4)
                        {
                            for (int i = 0; i < 4; i++)
                            {
                                cww[3 + i] = (byte)int.Parse(arr[i]);
                            }
                        }
                    }
                    catch
                    {
                        cww[3] = (byte)(~cww[0]);
                        cww[4] = (byte)(~cww[0]);
                        cww[5] = (byte)(~cww[0]);
                        cww[6] = (byte)(~cww[0]);
                    }
                }
                var hids = hid.Split('-');
                try
                {
                    cww[7] = (byte)(Convert.ToInt32(hids[hids.Length - 1], 16) >> 8);
                    cww[8] = (byte)(Convert.ToInt32(hids[hids.Length - 1], 16));
                    cww[9] = (byte)(Convert.ToInt32(hids[hids.Length - 2], 16) >> 8);
                    cww[10] = (byte)(Convert.ToInt32(hids[hids.Length - 2], 16));
                }
                catch
                {
                    for (int i = 0; i < 14; i++)
                    {
                        if (i != 4 && i != 5 && i != 6)
                        {
                            array[i] = 0xff;
                        }
                    }
                }
                // The checksum is the byte sum of bytes 0..10 and wraps modulo 256. It is computed
                // before the XOR step.
                byte chs = 0;
                for (int i = 0; i < 8 + 3; i++)
                {
                    chs += cww[i];
                }
                cww[11] = (byte)chs;
                for (int i = 1; i < cww.Length; i++)
                {
                    cww[i] = (byte)((byte)cww[i] ^ (byte)cww[0]);
                }
                SPNPCRmark1 = 0;
                // The payload goes two bytes into the first run of 16 bytes of 0xFF in the packet.
                // If no such run exists, nothing is written, but the slot is still reset. The
                // bound of Length - 20 keeps the scan inside the array.
                for (int i = 0; i < array.Length - 20; i++)
                {
                    bool isWatermark = true;
                    for (int j = i; j < i + 16; j++)
                    {
                        if (array[j] != 0xff)
                        {
                            isWatermark = false;
                            break;
                        }
                    }
                    if (isWatermark)
                    {
                        Array.Copy(cww, 0, array, i + 2, 12);
                        break;
                    }
                }
            }else if (PCRCount >= SPNPCRmark2)
            {
                byte[] cww = new byte[14];
                cww[0] = (byte)SPNCount;
                cww[1] = 0x38;
                cww[2] = 0x56;

                var ofs = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                // The UTC offset is stored in whole hours plus 24. Example: +3 gives 27 and -5
                // gives 19.
                cww[3] = (byte)(ofs.Hours + 24);
                var lang = CultureInfo.CurrentCulture.ThreeLetterISOLanguageName;
                cww[4] = (byte)lang.ToCharArray()[0];
                cww[5] = (byte)lang.ToCharArray()[1];
                cww[6] = (byte)lang.ToCharArray()[2];
                cww[7] = (byte)(DateTime.UtcNow.Year - 2000);
                cww[8] = (byte)(DateTime.UtcNow.Month);
                cww[9] = (byte)(DateTime.UtcNow.Day);
                cww[10] = (byte)(DateTime.UtcNow.Hour);

                var ver = Assembly.GetEntryAssembly().GetName().Version;
                // Version parts are packed as two 4-bit fields per byte. The cast keeps only the
                // low 8 bits.
                cww[11] = (byte)((ver.Major << 4) | ver.Minor);
                cww[12] = (byte)((ver.Build << 4) | ver.Revision);

                byte chs = 0;
                // This checksum covers bytes 0..12 and is stored in byte 13.
                for (int i = 0; i < 11 + 2; i++)
                {
                    chs += cww[i];
                }
                cww[13] = (byte)chs;
                for (int i = 1; i < cww.Length; i++)
                {
                    cww[i] = (byte)((byte)cww[i] ^ (byte)cww[0]);
                }
                SPNPCRmark2 = 0;
                // The second mark needs a run of 18 bytes of 0xFF, because its payload is 14 bytes
                // long.
                for (int i = 0; i < array.Length - 20; i++)
                {
                    bool isWatermark = true;
                    for (int j = i; j < i + 18; j++)
                    {
                        if (array[j] != 0xff)
                        {
                            isWatermark = false;
                            break;
                        }
                    }
                    if (isWatermark)
                    {
                        Array.Copy(cww, 0, array, i + 2, 14);
                        break;
                    }
                }
            }
        }

        private void Write_null_packet(bool fakeMux)
        {
            byte[] packet = new byte[192];

            TP_extra_header tp_extra_header = new TP_extra_header(copy_permision_indicator, (UInt32)arrival_time_stamp.TimeStamp);
            Transport_packet_header tp_header = new Transport_packet_header(0, 0, 0x1FFF, 0, 0x01);
            byte index = 0;
            byte[] b = tp_extra_header.ToArray();
            Array.Copy(b, packet, b.Length);
            index = (byte)b.Length;
            b = tp_header.ToArray();
            Array.Copy(b, 0, packet, (int)index, b.Length);

            // null packet payload
            for (int i = 8; i < 192; packet[i++] = 0xFF) ;

            WriteTP(packet, 0x1FFF, fakeMux);
        }

        private bool TestTime(ulong last_arrival, int max_delta)
        {
            if (((ulong)arrival_time_stamp.LongTimeStamp - last_arrival) >= (ulong)max_delta)
                return true;
            return false;
        }

        private void InitClpi(Clpi clpi)
        {
            this.clpi.clip_info.application_type = clpi.clip_info.application_type;

            this.clpi.clip_info.TS_recording_rate = TS_Recording_rate;
            this.clpi.clip_info.number_of_source_packets = 0;

            this.clpi.sequence_info.ATC_sequences = new ATC_sequence[1];
            this.clpi.sequence_info.ATC_sequences[0] = new ATC_sequence();
            this.clpi.sequence_info.ATC_sequences[0].STC_sequences = new STC_sequence[1];
            this.clpi.sequence_info.ATC_sequences[0].STC_sequences[0] = new STC_sequence();

            this.clpi.program_info.program_sequences = new program_sequence[1];
            this.clpi.program_info.program_sequences[0] = new program_sequence();
            this.clpi.program_info.program_sequences[0].streams = msc.Getstreams_in_ps();

            this.clpi.cpi.ep_map.ep_map_entries = new EP_map_entries[1];
            this.clpi.cpi.ep_map.ep_map_entries[0] = new EP_map_entries();
            this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID = msc.GetMainPID();
            ep_coarse.Clear();
            ep_fine.Clear();
            for (int i = 0; i < 32; i++)
            {
                sec_ep_coarse[i] = new List<EP_coarse>();
                sec_ep_fine[i] = new List<EP_fine>();
            }
        }

        private List<EP_coarse> ep_coarse = new List<EP_coarse>();
        private List<EP_fine> ep_fine = new List<EP_fine>();

        private List<EP_coarse>[] sec_ep_coarse = new List<EP_coarse>[32];
        private List<EP_fine>[] sec_ep_fine = new List<EP_fine>[32];

        int secFinesPID = -1;

        long entryPointCount = -1;

        private ulong SPNCount = 0;
        private ulong inFactArrival = 0;
        private int dataSize = 0;
        private long PES_data_size = 0;
        private int clipID = 0;
        private ulong lastCurrentVideoPTS = 0;

        private EP_fine fine = null;
        private EP_fine[] secFine = new EP_fine[32];
        private long start_packet = 0;
        private long[] sec_start_packet = new long[32];
        private int I_f_counter = 1;
        private int[] sec_I_f_counter = new int[32];

        private int firstCheckCount = 0;

        private EP_fine AddEntryPoint(Int64 PTS, Int64 frameSize)
        {
            if (PTS == -1)
            {
                return null;
            }

            // For application type 4, only every tenth call adds an entry. The counter starts at
            // -1 and is bumped twice on each accepted call, so calls 1, 11, 21 and so on are kept.
            if (clpi.clip_info.application_type == 4)
            {
                entryPointCount++;
                if (entryPointCount % 11 != 0)
                {
                    return null;
                }
                else
                {
                    entryPointCount++;
                }

            }

            if (clpi.clip_info.application_type == 7)
            {
                // For application type 7, an entry whose fine PTS matches the previous fine entry
                // is dropped.
                if (ep_fine.Count > 0 && ep_fine[ep_fine.Count - 1].PTS_EP_fine == (UInt16)((PTS >> 9) & 0x7ff))
                {
                    return null;
                }
            }

            EP_coarse coarse = new EP_coarse();
            EP_fine fine = new EP_fine();

            // The coarse PTS is bits 19..32 of the 33-bit PTS and the fine PTS is bits 9..19. The
            // fine SPN keeps the low 17 bits of the packet number.
            coarse.PTS_EP_coarse = (UInt16)((PTS >> 19) & 0x3fff);
            coarse.SPN_EP_coarse = (UInt32)(tpCount);


            fine.is_angle_change_point = false;
            fine.I_end_position_offset = 0;
            fine.PTS_EP_fine = (UInt16)((PTS >> 9) & 0x7ff);
            fine.SPN_EP_fine = (UInt32)(tpCount & 0x1ffff);

            // A coarse entry is only added when the coarse PTS changes or the SPN crosses into a
            // new 0x20000 block. Each coarse entry points at the index of the fine entry added
            // with it.
            if (ep_coarse.Count == 0 || ep_coarse[ep_coarse.Count - 1].PTS_EP_coarse != coarse.PTS_EP_coarse
                || (ep_coarse[ep_coarse.Count - 1].SPN_EP_coarse & 0xfffe0000) != (coarse.SPN_EP_coarse & 0xfffe0000))
            {
                coarse.ref_to_EP_fine_id = (UInt32)ep_fine.Count;
                ep_coarse.Add(coarse);
            }

            ep_fine.Add(fine);

            return fine;
        }

        private EP_fine secondaryAddEntryPoint(Int64 PTS, Int64 frameSize, int secIndex)
        {
            if (PTS == -1)
            {
                return null;
            }

            EP_coarse coarse = new EP_coarse();
            EP_fine fine = new EP_fine();

            coarse.PTS_EP_coarse = (UInt16)((PTS >> 19) & 0x3fff);
            coarse.SPN_EP_coarse = (UInt32)(tpCount);


            fine.is_angle_change_point = false;
            fine.I_end_position_offset = 0;
            fine.PTS_EP_fine = (UInt16)((PTS >> 9) & 0x7ff);
            fine.SPN_EP_fine = (UInt32)(tpCount & 0x1ffff);

            if (sec_ep_coarse[secIndex].Count == 0 || sec_ep_coarse[secIndex][sec_ep_coarse[secIndex].Count - 1].PTS_EP_coarse != coarse.PTS_EP_coarse
                || (sec_ep_coarse[secIndex][sec_ep_coarse[secIndex].Count - 1].SPN_EP_coarse & 0xfffe0000) != (coarse.SPN_EP_coarse & 0xfffe0000))
            {
                coarse.ref_to_EP_fine_id = (UInt32)(sec_ep_fine[secIndex].Count);
                sec_ep_coarse[secIndex].Add(coarse);
            }

            sec_ep_fine[secIndex].Add(fine);

            return fine;
        }
        /// <summary>
        /// Each pass writes the one table that falls due earliest among PCR, PAT, PMT and SIT. On a
        /// tie the lower index wins, so the PCR goes first. A table is written when it is due by
        /// the next media arrival or by the current clock. The loop repeats until nothing is due,
        /// and the return value is the number of tables written.
        /// </summary>
        private int writePAT_PMP_SIT_PCR(Int64 nextArrival, bool fakeMux)
        {
            int res = 0;
            ulong min_arrival;
            bool HasWrite = true;
            while (HasWrite)
            {
                HasWrite = false;
                ulong[] wptarr = new ulong[] { PCRlast_arrival + PCR_arrival_delta, PATlast_arrival + PAT_arrival_delta, PMPlast_arrival + PMP_arrival_delta, SITlast_arrival + SIT_arrival_delta };
                int minIdx = 0;
                for (int d = 1; d < 4; d++)

                {
                    if (wptarr[minIdx] > wptarr[d])
                    {

                        minIdx = d;
                    }
                }
                switch (minIdx)
                {
                    case 0:
                        min_arrival = wptarr[0];
                        if (min_arrival <= (ulong)nextArrival || min_arrival <= arrival_time_stamp.LongTimeStamp)
                        {
                            HasWrite = true;
                            // The clock is moved forward to the due time, never back, so the table
                            // keeps its spacing from the previous copy.
                            if (arrival_time_stamp.LongTimeStamp < min_arrival)
                            {
                                arrival_time_stamp.LongTimeStamp = min_arrival;
                            }

                            PCRlast_arrival = arrival_time_stamp.LongTimeStamp;
                            reCalcBuffers((long)PCRlast_arrival);
                            Write_PCR(fakeMux);
                            msc.CalcVerificationBuffers(-1, false, 0, 0, 0, 0, PCRlast_arrival, SPNCount);
                            res++;
                        }
                        break;
                    case 1:
                        min_arrival = wptarr[1];
                        if (min_arrival <= (ulong)nextArrival || min_arrival <= arrival_time_stamp.LongTimeStamp)
                        {
                            HasWrite = true;
                            if (arrival_time_stamp.LongTimeStamp < min_arrival)
                            {
                                arrival_time_stamp.LongTimeStamp = min_arrival;
                            }
                            PATlast_SPN = SPNCount;
                            PATlast_arrival = arrival_time_stamp.LongTimeStamp;
                            reCalcBuffers((long)PATlast_arrival);
                            Write_program_association_section(fakeMux);
                            msc.CalcVerificationBuffers(-1, false, 0, 0, 0, 0, PATlast_arrival, SPNCount);
                            res++;
                        }
                        break;
                    case 2:
                        min_arrival = wptarr[2];
                        if (min_arrival <= (ulong)nextArrival || min_arrival <= arrival_time_stamp.LongTimeStamp)
                        {
                            HasWrite = true;
                            if (arrival_time_stamp.LongTimeStamp < min_arrival)
                            {
                                arrival_time_stamp.LongTimeStamp = min_arrival;
                            }
                            PMPlast_arrival = arrival_time_stamp.LongTimeStamp;
                            reCalcBuffers((long)PMPlast_arrival);
                            Write_program_map_section(fakeMux);
                            // PMT data enters the verification buffers with a decode time 131070
                            // ticks of 90 kHz after its arrival (27 MHz / 300).
                            msc.CalcVerificationBuffers(0x100, true, arrival_time_stamp.LongTimeStamp/300+131070, arrival_time_stamp.LongTimeStamp / 300 + 131070, 188, 0, PMPlast_arrival, SPNCount);
                            res++;
                        }
                        break;
                    case 3:
                        min_arrival = wptarr[3];
                        if (min_arrival <= (ulong)nextArrival || min_arrival <= arrival_time_stamp.LongTimeStamp)
                        {
                            HasWrite = true;
                            if (arrival_time_stamp.LongTimeStamp < min_arrival)
                            {
                                arrival_time_stamp.LongTimeStamp = min_arrival;
                            }
                            SITlast_arrival = arrival_time_stamp.LongTimeStamp;
                            reCalcBuffers((long)SITlast_arrival);
                            Write_selection_information_section(fakeMux);
                            msc.CalcVerificationBuffers(-1, false, 0, 0, 0, 0, SITlast_arrival, SPNCount);
                            res++;
                        }
                        break;
                }
            }
            return res;
        }



        /// <summary>
        /// The clock is advanced one Delta past the verification buffers' last arrival and stepped
        /// forward to nextArrival, so buffer underflow is checked over the whole interval. The
        /// clock is then restored to its previous value.
        /// </summary>
        private void reCalcBuffers(long nextArrival)
        {
            ulong lastArrv= arrival_time_stamp.LongTimeStamp;
            long nowArrv = (long)msc.prevArrival2+arrival_time_stamp.Delta;
            long endArrv = (long)nextArrival;
            while (nowArrv < endArrv)
            {
                arrival_time_stamp.LongTimeStamp = (ulong)nowArrv;
                msc.CalcVerificationBuffers(-1, false, 0, 0, 0, 0, (ulong)nowArrv, SPNCount);
                nowArrv += arrival_time_stamp.Delta;
            }
            if (arrival_time_stamp.LongTimeStamp != lastArrv)
            {
                arrival_time_stamp.LongTimeStamp = lastArrv;
            }
        }

        public StreamBuffer[] GetBuffers()
        {
            StreamBuffer[] res = new StreamBuffer[0];
            for (int i = 0; i < msc.mediaStreams.Count;i++ )
            {
                if (msc.mediaStreams[i].StreamBuffer != null)
                {
                    Array.Resize<StreamBuffer>(ref res, res.Length + 1);
                    res[res.Length - 1] = msc.mediaStreams[i].StreamBuffer;
                }
            }
            return res;
        }
        /// <summary>
        /// The system transport buffer drains 1 byte per 216 ticks, which is 125000 bytes/s at 27
        /// MHz. Each table or PCR packet adds 188 bytes. Example: one PAT packet written 21600
        /// ticks ago still holds 188 - 100 = 88 bytes.
        /// </summary>
        public long GetTBsysBytes()
        {
            ulong tmp22;
            tmp22 = arrival_time_stamp.LongTimeStamp;
            double bytesPerTick = 1 / 216.0;
            long p = (long)((tmp22 - PATlast_arrival) * bytesPerTick);
            long m = (long)((tmp22 - PMPlast_arrival) * bytesPerTick);
            long s = (long)((tmp22 - SITlast_arrival) * bytesPerTick);
            long c = (long)((tmp22 - PCRlast_arrival) * bytesPerTick);
            return Math.Max(0,188 * PATPackCount-p) + Math.Max(0,188 * PMPPackCount - m) + Math.Max(0,188 * SITPackCount - s) + Math.Max(0,188 * PCRPackCount - c);
        }

        public long GetTBsysTimeToEmpty()
        {
            long tbsysBytes = GetTBsysBytes();
            double bytesPerTick = 1 / 216.0;
            // The remaining bytes are turned back into ticks at 216 ticks per byte, and one Delta
            // is added.
            return (long)(tbsysBytes / bytesPerTick) + arrival_time_stamp.Delta;
        }
 

        public long GetTBsysTimeToEmpty2()
        {
            long tbsysTimeToEmpty = 0;
            // A fixed 7460 ticks is added for each table sent within the last 0.004 s. This
            // applies only when Delta is at most 498.
            if (arrival_time_stamp.Delta <= 498)
            {
                double p = (arrival_time_stamp.LongTimeStamp - PATlast_arrival) / 2.7e+7;
                double m = (arrival_time_stamp.LongTimeStamp - PMPlast_arrival) / 2.7e+7;
                double s = (arrival_time_stamp.LongTimeStamp - SITlast_arrival) / 2.7e+7;
                if (p < 0.004)
                {
                    tbsysTimeToEmpty += 7460;
                }
                if (m < 0.004)
                {
                    tbsysTimeToEmpty += 7460;
                }
                if (s < 0.004)
                {
                    tbsysTimeToEmpty += 7460;
                }
            }
            else
            {
                tbsysTimeToEmpty = 0;
            }
            return tbsysTimeToEmpty;
        }


        public void SetBuffers(StreamBuffer[] buffers)
        {
            if (buffers == null)
            {
                return;
            }
            for (int i = 0; i < msc.converters.Count; i++)
            {
                for (int j = 0; j < buffers.Length; j++)
                {
                    // A buffer is matched to a converter by PID, and only the first match is used.
                    if (buffers[j] != null && msc.converters[i].GetPID() == buffers[j].PID)
                    {
                        if (buffers[j] is AudioBuffer)
                        {
                            msc.converters[i].audioBuffer = (AudioBuffer)buffers[j];
                            if (buffers[j].BufferExt != null)
                            {
                                msc.converters[i].audioBufferExt = (AudioBuffer)buffers[j].BufferExt;
                            }
                        }
                        if (buffers[j] is VideoBuffer)
                        {
                            msc.converters[i].videoBuffer = (VideoBuffer)buffers[j];
                        }
                        if (buffers[j] is IGBuffer)
                        {
                            msc.converters[i].igBuffer = (IGBuffer)buffers[j];
                        }
                        if (buffers[j] is PGBuffer)
                        {
                            msc.converters[i].pgBuffer = (PGBuffer)buffers[j];
                        }
                        break;
                    }
                }
            }
        }

        public MediaStreamToSourcePacketsConverter[] GetConverters()
        {
            return msc.deletedConverters.ToArray();
        }

        public void SetConverters(MediaStreamToSourcePacketsConverter[] conv)
        {
            for (int i = 0; i < conv.Length; i++)
            {
                for (int j = 0; j < msc.converters.Count; j++)
                {
                    if (conv[i].GetPID() == msc.converters[j].GetPID())
                    {
                        msc.converters[j].arrival_time_stamp = conv[i].arrival_time_stamp;
                        msc.converters[j].start_arrival = conv[i].start_arrival;
                        msc.converters[j].prev_arrival = conv[i].prev_arrival;
                        break;
                    }
                }
            }
        }

        public ArrivalTimeStamp GetCurrentArrival()
        {
            return arrival_time_stamp;
        }

        public void SetCurrentArrival(ArrivalTimeStamp time)
        {
            arrival_time_stamp = time;
        }

        /// <summary>
        /// Table writing and next-arrival lookup alternate up to four times, so that after a burst
        /// of tables the next media arrival is read again from the current packet count.
        /// </summary>
        private long writePAT_PMP_SIT_PCR_Set(long nextArrival, bool fakeMux)
        {
            int writedPackets = writePAT_PMP_SIT_PCR(nextArrival,fakeMux);
            if (writedPackets > 0)
            {
                nextArrival = msc.GetNextArrival(SPNCount);
                writedPackets = writePAT_PMP_SIT_PCR(nextArrival, fakeMux);
                if (writedPackets > 0)
                {
                    nextArrival = msc.GetNextArrival(SPNCount);
                    writedPackets = writePAT_PMP_SIT_PCR(nextArrival, fakeMux);
                    if (writedPackets > 0)
                    {
                        nextArrival = msc.GetNextArrival(SPNCount);
                        writedPackets = writePAT_PMP_SIT_PCR(nextArrival, fakeMux);
                        if (writedPackets > 0)
                        {
                            nextArrival = msc.GetNextArrival(SPNCount);
                        }
                    }
                }
            }
            return nextArrival;
        }

        public string MuxOneTransportStream(Clpi clpi, Clpi mainEye, Clpi secEye, bool forSSIF, bool fakeMux)
        {
            string result = "";

            clipID = (int)clpi.file_index;

            Int64[] twoDstart = new Int64[0];
            Int64[] twoDend = new Int64[0];

            UInt64[] startArrivalPrev = new UInt64[0]; 
            UInt64[] endArrivalPrev = new UInt64[0];
            UInt64[] endArrivalBeginBeginPrev = new UInt64[0];
            UInt64[] endArrivalEndEndPrev = new UInt64[0];
            double[] timeDiffs = new double[0];
          
            Int64[] videoFrames2d = new Int64[0];

            ulong arrivalTimeBeforeMuxing = this.arrival_time_stamp.LongTimeStamp;

            if (clipID == 111)
            {
                FuckDebug.FuckCount++;
            }

            const int eacTPCount = 32;
            const int packetSize = 192;

            Int64 i;
            byte[] buffer;

            ulong nextPacketArrival = 0;
            Int64 startEyeBegin = 0;
            Int64 startEyeEnd= 0;
            Int64 extentStartIndex = 0;

            fine = null;
            secFine = new EP_fine[32];
            start_packet = 0;
            sec_start_packet = new long[32];
            for (int z = 0; z < 32; z++)
            {
                sec_start_packet[z] = 0;
            }

            I_f_counter = 1;
            sec_I_f_counter= new int[32];
            for (int z = 0; z < 32; z++)
            {
                sec_I_f_counter[z] = 1;
            }
            InitClpi(clpi);

            // The clip always opens with PAT, PMT, SIT and a PCR, in that order. The verification
            // buffers are created only after these packets, so they start at the current packet
            // count and clock.
            PATlast_arrival = arrival_time_stamp.LongTimeStamp;
            Write_program_association_section(fakeMux);

            PMPlast_arrival = arrival_time_stamp.LongTimeStamp;
            Write_program_map_section(fakeMux);

            SITlast_arrival = arrival_time_stamp.LongTimeStamp;
            Write_selection_information_section(fakeMux);

            PCRlast_arrival = arrival_time_stamp.LongTimeStamp;
            Write_PCR(fakeMux);
            msc.CreateVerificationBuffers(SPNCount,arrival_time_stamp.LongTimeStamp,arrivalTimeBeforeMuxing);

            while ((i = msc.GetNextArrival(SPNCount)) > -1)
            {
                i = writePAT_PMP_SIT_PCR_Set(i,fakeMux);

				// On abort the file is closed without flushing the packets still in the write
				// buffer.
				if (abort_flag)
				{
					abort_flag = false;
					of.Close();
					return "Program was aborted for " + clpi.file_index.ToString() + ".clpi";   
				}

                Int64 frameSize;
                Int64 frameLength;
                bool end_of_frame;
                int I_fields_count;
                bool ccWasIncremented = false;
                int current_PID = 0;
                long DTS = 0;
                long PTS = 0;
                try
                {
                    reCalcBuffers(i);//for buffer underflow checking if buffer lasts some time
                    i = msc.GetNextArrival(SPNCount);
                    i = writePAT_PMP_SIT_PCR_Set(i,fakeMux);

                    reCalcBuffers(i);//for buffer underflow checking if buffer lasts some time
                    i = msc.GetNextArrival(SPNCount);
                    i = writePAT_PMP_SIT_PCR_Set(i, fakeMux);

                    buffer = msc.GetNextBuffer(out frameSize, out frameLength, out end_of_frame, out I_fields_count, SPNCount, out current_PID, out DTS, out PTS, out inFactArrival, out dataSize, out PES_data_size, clipID, ref nextPacketArrival, out ccWasIncremented, false);
                    // For a 3D stream the expected arrival of the next extent is taken from the
                    // paired eye's records. The lookup matches on DTS and starts from the last
                    // matched index.
                    if (forSSIF)
                    {
                        if (mainEye != null) 
                        {
                            if (frameSize > 0)
                            {
                                if (nextPacketArrival == 0)
                                {
                                    for (Int64 current123 = startEyeBegin; current123 < mainEye.SSPackPTS.Length-1; current123++)
                                    {
                                        if ((Int64)mainEye.SSPackPTS[current123] == DTS)
                                        {
                                            nextPacketArrival = mainEye.SSPackArr[current123 + 1];
                                            startEyeBegin = current123;
                                            break;
                                        }
                                    }

                                }
                            }

                        }
                        else if (secEye != null)
                        {
                            if (frameSize > 0)
                            {
                                if (nextPacketArrival == 0)
                                {
                                    for (Int64 current123 = startEyeBegin; current123 < secEye.SSPackPTS.Length-1; current123++)
                                    {
                                        if ((Int64)secEye.SSPackPTS[current123] == DTS)
                                        {
                                            nextPacketArrival = secEye.SSPackArr[current123 + 1];
                                            startEyeBegin = current123;
                                            break;
                                        }
                                    }

                                }
                            }
                        }
                    }

                    // The last DTS is kept only for the 0x1011 stream, and only when it is
                    // positive.
                    if (current_PID == 0x1011 && DTS > 0)
                    {
                        lastCurrentVideoPTS = (UInt64)DTS;
                    }
                }
                catch (Exception ex)
                {
                    result = "Ex for " + clpi.file_index.ToString() + ".clpi with " + current_PID.ToString() + " busy packets of TS " + this.SPNCount.ToString() + ": " + ex.Message;
                    break;
                }

                if (forSSIF && buffer.Length == packetSize)
                {
                    ulong unchangedExtent = 0;
                    if (current_PID == 0x1011 || current_PID == 0x1012)
                    {
                        if (frameSize > 0)
                        {
                            if (twoDstart.Length == 0)
                            {
                                Array.Resize<Int64>(ref twoDstart, twoDstart.Length + 1);
                                twoDstart[twoDstart.Length - 1] = SSPackCount;
                                Array.Resize<UInt64>(ref startArrivalPrev, startArrivalPrev.Length + 1);
                                startArrivalPrev[startArrivalPrev.Length - 1] = (UInt64)DTS;
                                Array.Resize<UInt64>(ref endArrivalPrev, endArrivalPrev.Length + 1);
                                endArrivalPrev[endArrivalPrev.Length - 1] = this.arrival_time_stamp.LongTimeStamp;
                                Array.Resize<UInt64>(ref endArrivalBeginBeginPrev, endArrivalBeginBeginPrev.Length + 1);
                                endArrivalBeginBeginPrev[endArrivalBeginBeginPrev.Length - 1] = this.lastArrivalTimeLong;

                                Array.Resize<double>(ref timeDiffs, timeDiffs.Length + 1);
                                timeDiffs[timeDiffs.Length - 1] = 0;

                                Array.Resize<Int64>(ref twoDend, twoDend.Length + 1);
                                twoDend[twoDend.Length - 1] = SSPackCount;
                                Array.Resize<UInt64>(ref endArrivalEndEndPrev, endArrivalEndEndPrev.Length + 1);
                                endArrivalEndEndPrev[endArrivalEndEndPrev.Length - 1] = this.arrival_time_stamp.LongTimeStamp;
                            }
                            else
                            {  
                                Array.Resize<Int64>(ref twoDend, twoDend.Length + 1);
                                twoDend[twoDend.Length - 1] = SSPackCount;
                                Array.Resize<UInt64>(ref endArrivalEndEndPrev, endArrivalEndEndPrev.Length + 1);
                                endArrivalEndEndPrev[endArrivalEndEndPrev.Length - 1] = this.arrival_time_stamp.LongTimeStamp;

                                UInt64 realArrival = this.arrival_time_stamp.LongTimeStamp;
                                if ((mainEye != null|| secEye!=null))
                                {
                                    this.arrival_time_stamp.LongTimeStamp = lastArrivalTimeLong + this.arrival_time_stamp.Delta;
                                }
                                try
                                {
                                    if (mainEye == null)
                                    {
                                        if (secEye != null && twoDstart.Length < secEye.SSPackArrPrev.Length)
                                        {
                                            unchangedExtent = _3D_getArrivalEndOfExtent(secEye, twoDstart, DTS, ref startEyeEnd);
                                            if (!fakeMux)
                                            {
                                                try
                                                {
                                                    if (videoFrames2d.Length < clpi.SSIndexMux.Length)
                                                    {
                                                        Int64 newEnd = clpi.SSIndexMux[videoFrames2d.Length];
                                                        // A padding run is only inserted when the recorded
                                                        // time difference for the next 2D extent boundary
                                                        // exceeds 0.3 seconds.
                                                        if ((newEnd < clpi.timeDif.Length) && (clpi.timeDif[newEnd] > 0.3))
                                                        {
                                                            Clpi FuckerClip = clpi;
                                                            int startFine = (int)clpi.SSIndexMux[videoFrames2d.Length - 1];
                                                            Int64 current2d = newEnd;
                                                            Int64 totalExtent = 0;
                                                            Int64 extentsCount = 0;
                                                            Int64 currentExtent = 0;
                                                            Int64 cnt = 0;
                                                            for (Int64 so2d = startFine + 1; so2d <= current2d; so2d++)
                                                            {
                                                                cnt++;
                                                                // Extent sizes are counted in aligned units of 32
                                                                // source packets, which is 32 * 192 = 6144 bytes.
                                                                totalExtent = (FuckerClip.SSPacksStart[so2d] - FuckerClip.SSPacksStart[startFine]) * 32 * 192;
                                                                double clipTime = ((double)(FuckerClip.SSPackArrStart[so2d] - FuckerClip.SSPackArrStart[startFine] + this.arrival_time_stamp.Delta) / 2.7e+7);
                                                                // The bit count uses the 188-byte transport packet
                                                                // without the 4-byte extra header. Example: 10 units
                                                                // give 10 * 32 * 188 * 8 = 481280 bits.
                                                                long bitsToWrite1 = (FuckerClip.SSPacksStart[so2d] - FuckerClip.SSPacksStart[startFine]) * 32 * 188 * 8;
                                                                if ((clipTime) != 0 && (bitsToWrite1) != 0)
                                                                {
                                                                    bitsToWrite1 = (long)Math.Ceiling(bitsToWrite1 / clipTime);
                                                                }
                                                                else
                                                                {
                                                                    bitsToWrite1 = 0;
                                                                }

                                                                // The minimum extent size from the table is in
                                                                // bytes. Two 6144-byte aligned units are added as
                                                                // margin, then the total is capped at 19398656
                                                                // bytes.
                                                                extentsCount = SSIF_Extent_Table.GetMinExtentSize(bitsToWrite1) + 6144 + 6144;
                                                                extentsCount = Math.Min(extentsCount, 19398656);
                                                            }
                                                            // The gap is shared across the cnt boundaries that
                                                            // were walked, in whole source packets (bytes /
                                                            // 192). Half of it is written below as non-video
                                                            // packets.
                                                            currentExtent = (extentsCount - totalExtent) / 192 / cnt;

                                                            if (twoDstart.Length != current2d)
                                                            {
                                                                for (int wtf = 0; wtf < currentExtent / 2; wtf++)
                                                                {
                                                                    this._3D_writeTPPacketExceptVideo(fakeMux);
                                                                }

                                                            }
                                                        }

                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                }

                                            }

                                            _3D_checkAverageBitrateExtent(fakeMux, unchangedExtent, realArrival, secEye, startEyeEnd, twoDstart, endArrivalPrev);


                                            bool b123 = true;
                                            bool lastBool = true;
                                            string lastDebugString = "";
                                            while (b123)
                                            {
                                                int wasError12 = 0;
                                                Clpi clip123 = new Clpi();
                                                clip123.file_index = (uint)clipID;
                                                clip123.SSPacks = (long[])twoDstart.Clone();
                                                clip123.SSPackPTS = (UInt64[])startArrivalPrev.Clone();
                                                clip123.SSPackArr = (UInt64[])endArrivalPrev.Clone();
                                                clip123.SSPackArrPrev = (UInt64[])endArrivalBeginBeginPrev.Clone();
                                                clip123.SSIndexMux = clpi.SSIndexMux;
                                                // The trial record must not carry a time earlier
                                                // than the packet's real arrival, or the extent
                                                // check would see a shorter interval than will be
                                                // written.
                                                if (this.arrival_time_stamp.LongTimeStamp < realArrival)
                                                {
                                                    this.arrival_time_stamp.LongTimeStamp = realArrival;
                                                }
                                                Array.Resize<long>(ref clip123.SSPacks, clip123.SSPacks.Length + 1);
                                                clip123.SSPacks[clip123.SSPacks.Length - 1] = SSPackCount;
                                                Array.Resize<UInt64>(ref clip123.SSPackPTS, clip123.SSPackPTS.Length + 1);
                                                clip123.SSPackPTS[clip123.SSPackPTS.Length - 1] = (UInt64)DTS;
                                                Array.Resize<UInt64>(ref clip123.SSPackArr, clip123.SSPackArr.Length + 1);
                                                clip123.SSPackArr[clip123.SSPackArr.Length - 1] = arrival_time_stamp.LongTimeStamp;
                                                Array.Resize<UInt64>(ref clip123.SSPackArrPrev, clip123.SSPackArrPrev.Length + 1);
                                                clip123.SSPackArrPrev[clip123.SSPackArrPrev.Length - 1] = this.lastArrivalTimeLong;
                                                b123 = false;
                                                // 0 means no decision was reached. 1 means an extent
                                                // boundary was found at the returned index. 2 means
                                                // the extent must be pushed later: a full 32-packet
                                                // unit of non-video packets is written, spaced 32
                                                // Deltas apart, and the check repeats.
                                                Int64 sdfsdf = _3D_getNextBufferIndex(clip123, secEye, (int)extentStartIndex, ref wasError12, false, lastBool, ref lastDebugString);
                                                lastBool = false;
                                                if (wasError12 != 0)
                                                {
                                                    if (wasError12 == 1)
                                                    {
                                                        extentStartIndex = sdfsdf;
                                                        Array.Resize<long>(ref videoFrames2d, videoFrames2d.Length + 1);
                                                        videoFrames2d[videoFrames2d.Length - 1] = sdfsdf;
                                                    }
                                                    if (wasError12 == 2)
                                                    {
                                                        b123 = true;
                                                        reCalcBuffers((long)this.arrival_time_stamp.LongTimeStamp);
                                                        for (int xxx = 0; xxx < eacTPCount; xxx++)
                                                        {
                                                            for (int tick = 0; tick < eacTPCount; tick++)
                                                            {
                                                                this.arrival_time_stamp.IncTime();
                                                            }
                                                            this._3D_writeTPPacketExceptVideo(fakeMux);
                                                        }
                                                        //move full extent forward
                                                        reCalcBuffers((long)this.arrival_time_stamp.LongTimeStamp);
                                                    }
                                                }
                                            }
                                            if (videoFrames2d.Length != 0)
                                            {
                                                Int64 last2ndIndex = 0;
                                                if (videoFrames2d.Length > 1)
                                                {
                                                    last2ndIndex = videoFrames2d[videoFrames2d.Length - 2];
                                                }
                                                else
                                                {
                                                    last2ndIndex = 0;
                                                }
                                                Int64 indOfNew = videoFrames2d[videoFrames2d.Length - 1];
                                                UInt64 diff1 = (UInt64)(this.lastArrivalTimeLong - endArrivalPrev[last2ndIndex]);
                                                UInt64 diff2 = (UInt64)(secEye.SSPackArrPrev[startEyeEnd] - secEye.SSPackArr[startEyeEnd - 1]);
                                                UInt64 currentTimeInterval = Math.Max(diff1, diff2);
                                                // 98304 is the bit count of two full 32-packet
                                                // units, 2 * 32 * 192 * 8, added as the remaining
                                                // data still to be written.
                                                Int64 bitRate1 = _3D_getBitRate((SSPackCount - twoDstart[last2ndIndex]), 98304, currentTimeInterval);
                                                Int64 bitRate2 = _3D_getBitRate((secEye.SSPacks[indOfNew] - secEye.SSPacks[last2ndIndex]), 98304, currentTimeInterval);
                                                // The combined rate of both eyes over the current
                                                // extent is limited to 63995952 bit/s. The end time
                                                // is moved forward one Delta per pass until the sum
                                                // falls below the limit. The block is then padded
                                                // out to that time.
                                                if (bitRate1 + bitRate2 > 63995952)
                                                {
                                                    while ((bitRate1 + bitRate2) > 63995952)
                                                    {
                                                        currentTimeInterval = Math.Max((UInt64)(this.lastArrivalTimeLong - endArrivalPrev[last2ndIndex]), (UInt64)(secEye.SSPackArrPrev[startEyeEnd] - secEye.SSPackArr[startEyeEnd - 1]));
                                                        bitRate1 = _3D_getBitRate((SSPackCount - twoDstart[last2ndIndex]), 98304, currentTimeInterval);
                                                        bitRate2 = _3D_getBitRate((secEye.SSPacks[indOfNew] - secEye.SSPacks[last2ndIndex]), 98304, currentTimeInterval);
                                                        this.lastArrivalTimeLong += this.arrival_time_stamp.Delta;
                                                    }
                                                    _3D_moveTimeAndAlingPackets(fakeMux, this.lastArrivalTimeLong, realArrival);

                                                }

                                            }
                                        }
                                        // On a dry run of a clip that is not part of a 3D pair,
                                        // every extent is still closed on a 32-packet boundary.
                                        // The clock is restored afterwards to at least one Delta
                                        // past the last packet.
                                        if (fakeMux && secEye == null && mainEye == null)
                                        {
                                            ulong savedLastArrivalTime = this.arrival_time_stamp.LongTimeStamp;
                                            this.arrival_time_stamp.LongTimeStamp = lastArrivalTimeLong;
                                            // The count is 32 minus the position inside the
                                            // current 32-packet unit. When tpCount is already on a
                                            // boundary this gives 32, so a whole unit of null
                                            // packets is written.
                                            int countNulls = (int)(32 - (tpCount % 32));
                                            for (int nulCtr = 0; nulCtr < countNulls; nulCtr++)
                                            {
                                                this.Write_null_packet(fakeMux);
                                            }
                                            if (lastArrivalTimeLong < savedLastArrivalTime)
                                            {
                                                if ((savedLastArrivalTime - lastArrivalTimeLong) < this.arrival_time_stamp.Delta)
                                                {
                                                    savedLastArrivalTime += this.arrival_time_stamp.Delta - (savedLastArrivalTime - lastArrivalTimeLong);
                                                }
                                                this.arrival_time_stamp.LongTimeStamp = savedLastArrivalTime;
                                            }
                                        }
                                    }
                                    else if (twoDstart.Length < mainEye.SSPackArrPrev.Length)
                                    {
                                        #region FILLING NULLS
                                        // Only countNulls - 1 nulls are written here. The final
                                        // packet of the unit is written below, after the clock may
                                        // have jumped forward to the extent's expected end time,
                                        // so that last packet carries the adjusted arrival time
                                        // and the unit still closes on a 32-packet boundary.
                                        int countNulls = (int)(32 - (tpCount % 32));
                                        for (int nulCtr = 0; nulCtr < countNulls - 1; nulCtr++)
                                        {
                                            this.Write_null_packet(fakeMux);
                                        }
                                        #endregion FILLING NULLS

                                        // These are the defaults, taken by extent position, for
                                        // when no main-eye record with the same DTS is found in
                                        // the search below.
                                        unchangedExtent = mainEye.SSPackArrPrev[twoDstart.Length];
                                        UInt64 sourceArrival = mainEye.SSPackArr[twoDstart.Length];
                                        // The search starts at startEyeEnd and stores the match
                                        // there, so each extent lookup resumes where the previous
                                        // one stopped. The DTS values are expected to appear in
                                        // increasing order.
                                        for (Int64 so3d = startEyeEnd; so3d < mainEye.SSPackPTS.Length; so3d++)
                                        {
                                            if ((Int64)mainEye.SSPackPTS[so3d] == DTS)
                                            {
                                                unchangedExtent= mainEye.SSPackArrPrev[so3d];
                                                sourceArrival = mainEye.SSPackArr[so3d];
                                                startEyeEnd = so3d;
                                                break;
                                            }
                                        }
                                        if (lastArrivalTimeLong < unchangedExtent)
                                        {
                                            // Consecutive packets must be at least one Delta
                                            // apart. If the target time is less than one Delta
                                            // past the last written packet, it is pushed to
                                            // lastArrivalTimeLong + Delta. Example: with Delta
                                            // 100, last 5000 and target 5040, the target becomes
                                            // 5100.
                                            if ((unchangedExtent - lastArrivalTimeLong) < this.arrival_time_stamp.Delta)
                                            {
                                                unchangedExtent += this.arrival_time_stamp.Delta - (unchangedExtent - lastArrivalTimeLong);
                                            }
                                            this.arrival_time_stamp.LongTimeStamp = unchangedExtent;
                                            this.Write_null_packet(fakeMux);
                                        }
                                        else
                                        {
                                            this.Write_null_packet(fakeMux);
                                        }
                                        // The clock only jumps to the recorded source arrival when
                                        // that is at least one Delta ahead. Otherwise it keeps the
                                        // current value, so time never moves backwards.
                                        if ((arrival_time_stamp.LongTimeStamp + arrival_time_stamp.Delta <= sourceArrival))
                                        {
                                            arrival_time_stamp.LongTimeStamp = sourceArrival;
                                            realArrival = sourceArrival;
                                        }
                                    }
                                    if ((mainEye!=null|| secEye != null) )
                                    {
                                        
                                        if (this.arrival_time_stamp.LongTimeStamp < realArrival)
                                        {
                                            this.arrival_time_stamp.LongTimeStamp = realArrival;
                                        }
                                        // The packet already built for the video frame gets a new
                                        // extra header, so its arrival stamp matches the clock
                                        // after the extent adjustment.
                                        this.inFactArrival = this.arrival_time_stamp.LongTimeStamp;
                                        TP_extra_header header = new TP_extra_header(copy_permision_indicator, (UInt32)this.arrival_time_stamp.TimeStamp);
                                        byte[] headerBuffer = header.ToArray();
                                        Array.Copy(headerBuffer, 0, buffer, 0, headerBuffer.Length);
                                        if (mainEye == null)
                                        {
                                            double writeDiff = 0;
                                            if (this.lastArrivalTimeLong > realArrival)
                                            {
                                                writeDiff = (double)(this.lastArrivalTimeLong - realArrival) / (double)2.7e+7;
                                            }
                                            else
                                            {
                                                writeDiff = -1 * (double)((double)(realArrival - this.lastArrivalTimeLong) / (double)2.7e+7);
                                            }
                                            // The difference is in seconds (27 MHz ticks / 2.7e7),
                                            // rounded to microseconds. It is positive when the
                                            // last written packet is later than the real arrival.
                                            writeDiff = Math.Round(writeDiff, 6, MidpointRounding.ToEven);
                                            Array.Resize<double>(ref timeDiffs, timeDiffs.Length + 1);
                                            timeDiffs[timeDiffs.Length - 1] = writeDiff;

                                        }
                                    }
                                    Array.Resize<Int64>(ref twoDstart, twoDstart.Length + 1);
                                    twoDstart[twoDstart.Length - 1] = SSPackCount;
                                    Array.Resize<UInt64>(ref startArrivalPrev, startArrivalPrev.Length + 1);
                                    startArrivalPrev[startArrivalPrev.Length - 1] = (UInt64)DTS;
                                    Array.Resize<UInt64>(ref endArrivalPrev, endArrivalPrev.Length + 1);
                                    endArrivalPrev[endArrivalPrev.Length - 1] = this.arrival_time_stamp.LongTimeStamp;
                                    Array.Resize<UInt64>(ref endArrivalBeginBeginPrev, endArrivalBeginBeginPrev.Length + 1);
                                    endArrivalBeginBeginPrev[endArrivalBeginBeginPrev.Length - 1] = this.lastArrivalTimeLong;
                                    if (clpi != null)
                                    {
                                        if (clpi.SSPackArrStart != null)
                                        {
                                            // The start arrivals recorded on the clip are only
                                            // overwritten while this pass has not produced more
                                            // extents than the clip already holds.
                                            if (endArrivalEndEndPrev.Length <= clpi.SSPackArrStart.Length)
                                            {
                                                endArrivalEndEndPrev[endArrivalEndEndPrev.Length - 1] = this.arrival_time_stamp.LongTimeStamp;
                                                clpi.SSPackArrStart[endArrivalEndEndPrev.Length - 1] = this.arrival_time_stamp.LongTimeStamp;
                                            }
                                        }
                                    }
                                    
                                }
                                catch(Exception ex)
                                {
                                    result = "Ex2 for " + clpi.file_index.ToString() + ".clpi with " + current_PID.ToString() + " busy packets of TS " + this.SPNCount.ToString() + ": " + ex.Message;
                                    break;
                                }
                            }
                        }
                    }
                }


                setFinesAndCoarses(frameSize, current_PID, end_of_frame, frameLength, I_fields_count, clpi);

                WriteTP(buffer, current_PID, fakeMux);//необходимо переписать для того чтобы могло выделять 3D точно так же как и в предыдущем
                reCalcBuffers((long)inFactArrival);
                // Table packets are checked before each media packet. The same call here also
                // ticks the verification buffers for every Delta step up to the media packet's
                // arrival, so buffer levels are evaluated at every clock step, not only when a
                // packet lands.
                msc.CalcVerificationBuffers(current_PID, DTS > 0, (ulong)DTS,(ulong)PTS, dataSize, PES_data_size, inFactArrival, SPNCount);
            }

            // When the whole clip formed a single extent, the combined bit rate of both eyes is
            // checked once more against the same 63995952 bit/s limit before the clip is closed.
            if (forSSIF && twoDstart.Length == 1 && secEye != null)
            {
                ulong savedLastArrivalTime = this.arrival_time_stamp.LongTimeStamp;

                Int64 last2ndIndex = 0;
                if (videoFrames2d.Length > 1)
                {
                    last2ndIndex = videoFrames2d[videoFrames2d.Length - 2];
                }
                else
                {
                    last2ndIndex = 0;
                }
                Int64 indOfNew = 1;
                Int64 bitRate1 = _3D_getBitRate((SSPackCount - twoDstart[last2ndIndex]), 98304, savedLastArrivalTime - endArrivalPrev[last2ndIndex]);
                Int64 bitRate2= _3D_getBitRate((secEye.SSPacks[indOfNew] - secEye.SSPacks[last2ndIndex]), 98304, savedLastArrivalTime - secEye.SSPackArr[last2ndIndex]);
                if ((bitRate1 + bitRate2) > 63995952)
                {
                    while ((bitRate1 + bitRate2) > 63995952)
                    {
                        bitRate1 = _3D_getBitRate((SSPackCount - twoDstart[last2ndIndex]), 98304, savedLastArrivalTime - endArrivalPrev[last2ndIndex]);
                        bitRate2 = _3D_getBitRate((secEye.SSPacks[indOfNew] - secEye.SSPacks[last2ndIndex]), 98304, savedLastArrivalTime - secEye.SSPackArr[last2ndIndex]);
                        savedLastArrivalTime += this.arrival_time_stamp.Delta;
                    }
                    _3D_moveTimeAndAlingPackets(fakeMux, savedLastArrivalTime, savedLastArrivalTime);
                }
            }
            // The clip ends with a PCR, then nulls up to the next 32-packet boundary, so the file
            // length is a whole number of 6144-byte units.
            PCRlast_arrival = arrival_time_stamp.LongTimeStamp;
            Write_PCR(fakeMux);

            while ((tpCount & 0x1f) != 0)
            {
                Write_null_packet(fakeMux);
            }
            // Each repetition adds a further PCR and a full padding unit after the last one.
            for (int it = 0; it < repeatLast32BlockForSeamless; it++)
            {
                PCRlast_arrival = arrival_time_stamp.LongTimeStamp;
                Write_PCR(fakeMux);
                while ((tpCount & 0x1f) != 0)
                {
                    Write_null_packet(fakeMux);
                }
            }

            // The stream buffers are drained to the end time in Delta steps, then the clock is put
            // back. Only the buffers are advanced by this loop.
            ulong backup = arrival_time_stamp.LongTimeStamp;
            Int64 nowTicked = (long)msc.prevArrival2 + arrival_time_stamp.Delta;
            Int64 endTicking = (long)arrival_time_stamp.LongTimeStamp;
            StreamBuffer[] streamBuffers = GetBuffers();
            while (nowTicked < endTicking)
            {
                arrival_time_stamp.LongTimeStamp = (ulong)nowTicked;
                for (int buff = 0; buff < streamBuffers.Length; buff++)
                {
                    // The PCR is divided by 300, which turns the 27 MHz value into the 90 kHz base
                    // used for PTS and DTS.
                    streamBuffers[buff].Tick(arrival_time_stamp.LongTimeStamp, (ulong)((double)arrival_time_stamp.Pcr / (double)300),0);
                    if (streamBuffers[buff].BufferExt != null)
                    {
                        streamBuffers[buff].BufferExt.Tick(arrival_time_stamp.LongTimeStamp, (ulong)((double)arrival_time_stamp.Pcr / (double)300), 0);
                    }
                }
                nowTicked+=this.arrival_time_stamp.Delta;
            }
            if (arrival_time_stamp.LongTimeStamp != backup)
            {
                arrival_time_stamp.LongTimeStamp = backup;
            }

            for (int buffCount = 0; buffCount < streamBuffers.Length; buffCount++)
            {
                if (streamBuffers[buffCount] is VideoBuffer)
                {
                    VideoBuffer video = (VideoBuffer)streamBuffers[buffCount];
                    // This rewrites emptyArrival as the time between that stored arrival and the
                    // end of the clip.
                    video.MB1.emptyArrival = arrival_time_stamp.LongTimeStamp - video.MB1.emptyArrival;
                }
            }

            // Packets still in writeBuffer that never filled a whole block are flushed here. When
            // the loop ends through abort, the file is closed earlier and this step is skipped.
            WriteBufferFinish();

            of.Close();

            if (OnWriteTSPack != null)
            {
                // Int32.MaxValue as PID signals the end of this clip to the listener.
                OnWriteTSPack(clipID, Int32.MaxValue, this.arrival_time_stamp.LongTimeStamp);
            }

            if (clpi != null && clpi.cpi != null && this.clpi != null && this.clpi.cpi != null)
            {
                if (this.clpi.cpi.ep_map != null
                    && this.clpi.cpi.ep_map.ep_map_entries != null
                    && this.clpi.cpi.ep_map.ep_map_entries.Length > 0
                    && this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries != null)
                {
                    // The entry-point map is copied to the caller's clip only when the main PID is
                    // one of the listed video PIDs or lies in 0x1B00..0x1B1F.
                    if (this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID == 0x1011 ||
                        this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID == 0x1012 ||
                        this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID == 0x1100 ||
                        (this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID >= 0x1B00 &&
                        this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID <= 0x1B1F))
                    {
                        clpi.cpi.ep_map = this.clpi.cpi.ep_map;
                        if (this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID == 0x1012)
                        {
                            clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.ep_stream_type = Stream_PID_entries.EP_stream_type.epst1;
                        }
                        clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.ep_stream_type = this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID == 0x1011 ||
                        this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID == 0x1012 ? Stream_PID_entries.EP_stream_type.epst1 : Stream_PID_entries.EP_stream_type.epst3;
                        if(this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID >= 0x1B00 &&
                        this.clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.stream_PID <= 0x1B1F)
                        {
                            clpi.cpi.ep_map.ep_map_entries[0].stream_PID_entries.ep_stream_type = Stream_PID_entries.EP_stream_type.epst1;
                        }
                        clpi.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_coarses = ep_coarse.ToArray();
                        clpi.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine = ep_fine.ToArray();

                        // Secondary maps are appended in slot order and stop at the first empty
                        // slot, so a gap ends the list. PID 6912 + ar is 0x1B00 + ar.
                        if ((sec_ep_fine[0].Count > 0) && (sec_ep_coarse[0].Count > 0))
                        {
                            EP_map_entries[] tmp = clpi.cpi.ep_map.ep_map_entries;
                            for (int ar = 0; ar < 32; ar++)
                            {
                                if ((sec_ep_fine[ar].Count <= 0) || (sec_ep_coarse[ar].Count <= 0))
                                {
                                    break;
                                }
                                Array.Resize<EP_map_entries>(ref tmp, tmp.Length + 1);
                                tmp[tmp.Length - 1] = new EP_map_entries();
                                tmp[tmp.Length - 1].stream_PID_entries = new Stream_PID_entries();
                                tmp[tmp.Length - 1].stream_PID_entries.stream_PID = (UInt16)(6912 + ar);
                                // 4117 is 0x1015. When that PID was seen, it takes the place of
                                // the slot-derived PID.
                                if (secFinesPID == 4117)
                                {
                                    tmp[tmp.Length - 1].stream_PID_entries.stream_PID = (UInt16)secFinesPID;
                                }
                                tmp[tmp.Length - 1].stream_PID_entries.ep_stream_type = Stream_PID_entries.EP_stream_type.epst1;
                                tmp[tmp.Length - 1].ep_map_for_one_stream_PIDs = new EP_map_for_one_stream_PID();
                                tmp[tmp.Length - 1].ep_map_for_one_stream_PIDs.ep_coarses = sec_ep_coarse[ar].ToArray();
                                tmp[tmp.Length - 1].ep_map_for_one_stream_PIDs.ep_fine = sec_ep_fine[ar].ToArray();
                            }
                            clpi.cpi.ep_map.ep_map_entries = tmp;
                        }
                    }
                }

                clpi.clip_info.number_of_source_packets = this.clpi.clip_info.number_of_source_packets;
                if (forSSIF)
                {
                    //in SSIF we getting failure at very end, so add playitem's final number as last SS packet
                    Array.Resize<long>(ref twoDstart, twoDstart.Length + 1);
                    twoDstart[twoDstart.Length - 1] = SSPackCount;
                    Array.Resize<UInt64>(ref startArrivalPrev, startArrivalPrev.Length + 1);
                    startArrivalPrev[startArrivalPrev.Length - 1] = 0;
                    Array.Resize<UInt64>(ref endArrivalPrev, endArrivalPrev.Length + 1);
                    endArrivalPrev[endArrivalPrev.Length - 1] = this.arrival_time_stamp.LongTimeStamp;
                    Array.Resize<UInt64>(ref endArrivalBeginBeginPrev, endArrivalBeginBeginPrev.Length + 1);
                    endArrivalBeginBeginPrev[endArrivalBeginBeginPrev.Length - 1] = this.lastArrivalTimeLong;
                    if (secEye != null)
                    {
                        int wasError = 0;
                        Clpi clip123 = new Clpi();
                        clip123.SSPacks = (long[])twoDstart.Clone();
                        clip123.SSPackPTS = (UInt64[])startArrivalPrev.Clone();
                        clip123.SSPackArr = (UInt64[])endArrivalPrev.Clone();
                        clip123.SSPackArrPrev = (UInt64[])endArrivalBeginBeginPrev.Clone();
                        string lastDebugString = "";
                        Int64 nextBlockIndex = _3D_getNextBufferIndex(clip123, secEye, (int)extentStartIndex, ref wasError, false, false, ref lastDebugString);
                    
                        if (wasError != 0)
                        {
                            if (wasError == 1)
                            {
                                // The boundary is kept only when it lies before the extent just
                                // appended for the end of the play item.
                                if (nextBlockIndex < twoDstart.Length - 1)//playitem end
                                {
                                    extentStartIndex = nextBlockIndex;
                                    Array.Resize<long>(ref videoFrames2d, videoFrames2d.Length + 1);
                                    videoFrames2d[videoFrames2d.Length - 1] = nextBlockIndex;
                                }
                            }
                        }
                    }
                }
                clpi.SSPacks = twoDstart;
                clpi.SSPackPTS = startArrivalPrev;
                clpi.SSPackArr = endArrivalPrev;
                clpi.SSPackArrPrev = endArrivalBeginBeginPrev;
                clpi.SSIndexMux = videoFrames2d;
                clpi.timeDif = timeDiffs;
                clpi.SSPacksStart = twoDend;
                clpi.SSPackArrStart = endArrivalEndEndPrev;
            }

            return result;
        }

        /// <summary>
        /// If any table was due, that table packet fills this slot. Otherwise the slot gets the
        /// next non-video media packet that has already arrived, or a null packet when none has.
        /// </summary>
        private void _3D_writeTPPacketExceptVideo(bool fakeMux)
        {
            if (((writePAT_PMP_SIT_PCR((long)this.arrival_time_stamp.LongTimeStamp, fakeMux))) == 0)
            {
                reCalcBuffers((long)this.arrival_time_stamp.LongTimeStamp);
                MediaStreamToSourcePacketsConverter next12 = msc.GetNextSourceConverterExceptVideo(SPNCount);
                if (next12 == null)
                {
                    Write_null_packet(fakeMux);
                }
                else
                {
                    if (next12.GetNextArrival(SPNCount) <= arrival_time_stamp.LongTimeStamp)
                    {
                        bool remove12;
                        Int64 F12, E12;
                        bool mainEyeEndOfEac12;
                        int current_PID12;
                        Int64 PTS12, DTS12;
                        int dataSize12;
                        ulong nextPacketArrival = 0;
                        Int64 PESdataSize12;
                        ulong sourceArrivalTime12 = 0;
                        bool ccWasIncremented12;
                        byte[] buffer12 = next12.GetNext(out remove12, out F12, out E12, out mainEyeEndOfEac12, SPNCount, out current_PID12, out PTS12, out DTS12, out sourceArrivalTime12, out dataSize12, out PESdataSize12, ref nextPacketArrival, out ccWasIncremented12);
                        if (remove12) msc.RemoveMediaStream(next12, current_PID12, PTS12, DTS12, dataSize12, PESdataSize12, sourceArrivalTime12, SPNCount);
                        if (buffer12 != null)
                        {
                            this.WriteTP(buffer12, current_PID12, fakeMux);
                            reCalcBuffers((long)sourceArrivalTime12);
                            msc.CalcVerificationBuffers(current_PID12, PTS12 > 0, (ulong)PTS12, (ulong)DTS12, dataSize12, PESdataSize12, sourceArrivalTime12, SPNCount);
                            next12 = msc.GetNextSourceConverterExceptVideo(SPNCount);
                        }
                        else
                        {
                            Write_null_packet(fakeMux);
                        }
                    }
                    else
                    {
                        Write_null_packet(fakeMux);
                    }
                }
            }

        }

        private void _3D_checkAverageBitrateExtent(bool fakeMux, UInt64 mArrivalTimeLast, UInt64 savedArrivalBeforeChanging, Clpi secEye, Int64 startIdx3D2, Int64[] SSPacks, UInt64[] SSPackArr)
        {
            // The bits still to be written are two bytes-to-bits worth of the remaining slots in
            // the unit: remaining packets * 2 * 192 * 8.
            Int64 packsLeftToWrite = (32 - ((Int64)tpCount % 32)) * 2* 192 * 8;
            UInt64 savedProperArrival = Math.Max(mArrivalTimeLast, this.lastArrivalTimeLong) - SSPackArr[SSPacks.Length - 1];
            UInt64 xextentMax2 = secEye.SSPackArrPrev[startIdx3D2] - secEye.SSPackArr[startIdx3D2 - 1];
            UInt64 currentTimeInterval = Math.Max(savedProperArrival, xextentMax2);
            Int64 bitWriting = _3D_getBitRate(SSPackCount - SSPacks[SSPacks.Length - 1], packsLeftToWrite, currentTimeInterval);
            Int64 bitWriting2 = _3D_getBitRate(secEye.SSPacks[startIdx3D2] - secEye.SSPacks[startIdx3D2 - 1], packsLeftToWrite, currentTimeInterval);
            double value = Math.Max(mArrivalTimeLast, this.lastArrivalTimeLong);
            double value2 = secEye.SSPackArrPrev[startIdx3D2];
            double savedArrivalBeforeChanging2 = Math.Max(value, value2);
            UInt64 localNextArrivalTime2 = 0;
            // Both eyes together are limited to 64000000 bit/s. The interval grows one Delta per
            // pass until the combined rate drops below that.
            if (bitWriting + bitWriting2 > 64000000)
            {
                while (bitWriting + bitWriting2 > 64000000)
                {
                    bitWriting = _3D_getBitRate(SSPackCount - SSPacks[SSPacks.Length - 1], packsLeftToWrite, currentTimeInterval);
                    bitWriting2 = _3D_getBitRate(secEye.SSPacks[startIdx3D2] - secEye.SSPacks[startIdx3D2 - 1], packsLeftToWrite, currentTimeInterval);
                    savedArrivalBeforeChanging2 += this.arrival_time_stamp.Delta;
                    localNextArrivalTime2 = (UInt64)(savedArrivalBeforeChanging2) - SSPackArr[SSPacks.Length - 1];
                    xextentMax2 += this.arrival_time_stamp.Delta;
                    currentTimeInterval = Math.Max(localNextArrivalTime2, xextentMax2);
                }
            }

            _3D_moveTimeAndAlingPackets(fakeMux, (UInt64)savedArrivalBeforeChanging2, savedArrivalBeforeChanging);
        }

        private void _3D_moveTimeAndAlingPackets(bool fakeMux, UInt64 mArrivalTimeLast, UInt64 savedArrivalBeforeChanging)
        {
            // Slots are filled with tables or nulls until exactly one slot remains in the
            // 32-packet unit and no table is pending. That last packet is then placed at
            // mArrivalTimeLast, at least one Delta after the previous packet, so the unit ends on
            // a boundary.
            int countNulls2 = (int)(32 - (this.tpCount % 32));
            //we can't set time back because of BufferUnderflows                
            bool fl = false;
            while ((countNulls2 != 1) || (fl) || ((writePAT_PMP_SIT_PCR((long)mArrivalTimeLast, fakeMux)>0)))
            {
                fl = false;
                for (int nulCtr = 0; nulCtr < countNulls2 - 1; nulCtr++)
                {
                    fl = false;
                    if (((writePAT_PMP_SIT_PCR((long)mArrivalTimeLast, fakeMux))>0))
                    {
                        fl = true;
                    }
                    else
                    {
                        Write_null_packet(fakeMux);
                    }
                }
                countNulls2 = (int)(32 - (this.tpCount % 32));
            }

            if (countNulls2 == 1)
            {
                if (lastArrivalTimeLong < mArrivalTimeLast)
                {
                    if ((mArrivalTimeLast - lastArrivalTimeLong) < this.arrival_time_stamp.Delta)
                    {
                        mArrivalTimeLast += this.arrival_time_stamp.Delta - (mArrivalTimeLast - lastArrivalTimeLong);
                    }
                    this.arrival_time_stamp.LongTimeStamp = mArrivalTimeLast;
                    if ((writePAT_PMP_SIT_PCR((long)mArrivalTimeLast, fakeMux))<=0)
                    {
                        Write_null_packet(fakeMux);
                    }
                }
                else
                {
                    if ((writePAT_PMP_SIT_PCR((long)mArrivalTimeLast, fakeMux))<=0)
                    {
                        Write_null_packet(fakeMux);
                    }
                }
            }
            // Tables that fall due up to the arrival time saved before the change are written
            // afterwards.
            if (savedArrivalBeforeChanging > lastArrivalTimeLong)
            {
                writePAT_PMP_SIT_PCR((long)savedArrivalBeforeChanging, fakeMux);
            }
        }

        private UInt64 _3D_getArrivalEndOfExtent(Clpi secEye, Int64[] SSPacks, Int64 currentPTS, ref Int64 startIndex)
        {
            UInt64 endDiffExpected = secEye.SSPackArrPrev[SSPacks.Length];
            for (Int64 so3d = startIndex; so3d < secEye.SSPackPTS.Length; so3d++)
            {
                if ((Int64)secEye.SSPackPTS[so3d] == currentPTS)
                {
                    endDiffExpected = secEye.SSPackArrPrev[so3d];
                    startIndex = so3d;
                    break;
                }
            }
            // Two Deltas are added after the expected end of the extent.
            endDiffExpected += 2 * this.arrival_time_stamp.Delta;
            return endDiffExpected;
        }

        /// <summary>
        /// The bit rate is the sum of the units' bits (32 * 188 * 8 per unit) and leftBits, divided
        /// by the time in seconds and rounded up. It is 0 when either the time or the bits are
        /// zero. Example: 10 units over 27000000 ticks give 481280 bit/s.
        /// </summary>
        private long _3D_getBitRate(Int64 packsCount, Int64 leftBits, ulong time)
        {
            long bitbitbitbelen = packsCount * 32 * 188 * 8 + leftBits;
            double tmp1 = (double)(time / (27.0e6));
            if (tmp1 != 0 && bitbitbitbelen != 0)
            {
                bitbitbitbelen = (long)Math.Ceiling(bitbitbitbelen / tmp1);
            }
            else
            {
                bitbitbitbelen = 0;
            }
            return bitbitbitbelen;
        }


        private static void addToFile(String fileName, byte[] buffer)
        {
            if (buffer == null)
            {
                return;
            }
            FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            fs.Seek(fs.Length, SeekOrigin.Begin);
            fs.Write(buffer, 0, buffer.Length);
            fs.Close();
        }

        /// <summary>
        /// This returns the first fine entry at or after SPN, scanning from two entries before the
        /// hint. When there is no such entry it returns the last index, which is -1 for an empty
        /// list.
        /// </summary>
        private int getFineIdx(Clpi clip, int startFineIdx, long SPN)
        {
            for (int x = Math.Max(0, startFineIdx - 2); x < clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine.Length; x++)
            {
                if (x == 0)
                {
                    if (clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine[x].SPN_real >= SPN)
                    {
                        return x;
                    }
                }
                else if (clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine[x].SPN_real >= SPN && clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine[x - 1].SPN_real < SPN)
                {
                    return x;
                }

            }
            return clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine.Length - 1;

        }

        private long getMinExtendSize1_3D(long bitRate)
        {
            double som = bitRate;
            double tick2 = 192.0 / 188.0 * som;
            double p2 = 10746000;
            double p3 = (188.0 / (10152000000.0 - (som * 192.0)));


            double p4 = 1.03522;
            if (bitRate < 20000000)
            {
                p4 = 1.0946;
            }
            Int64 givenValue = (Int64)Math.Ceiling(tick2 * (p2 * p3 + p4) * 0.125) / 2;
            long calc = 1024 * 1024;

            if (bitRate <= 48000000)
            {
                givenValue = (Int64)Math.Min((Double)givenValue, 18.5 * (Double)calc);
            }
            if (bitRate <= 40000000)
            {
                givenValue = (Int64)Math.Min((Double)givenValue, 8.9 * (Double)calc);
            }
            if (bitRate <= 30000000)
            {
                givenValue = (Int64)Math.Min((Double)givenValue, 5.4 * (Double)calc);
            }
            if (bitRate <= 20000000)
            {
                givenValue = (Int64)Math.Min((Double)givenValue, 3.3 * (Double)calc);
            }
            if (bitRate <= 10000000)
            {
                givenValue = (Int64)Math.Min((Double)givenValue, 1.6 * (Double)calc);
            }
            if (bitRate <= 5000000)
            {
                givenValue = (Int64)Math.Min((Double)givenValue, 0.8 * (Double)calc);
            }
            return givenValue;
        }
        /// <summary>
        /// This scans forward from startIdx for the next extent boundary. It returns
        /// c1.SSPacks.Length when none is found, and never returns startIdx itself.
        /// </summary>
        private int _3D_getNextBufferIndex(Clpi c1, Clpi c2, int startIdx, ref int wasErr, bool seamless, bool firstCheck, ref string debugString)
        {
            if (firstCheck)
            {
                firstCheckCount = 0;
            }
            Int64 totalExtent1 = 0;
            Int64 totalExtent2 = 0;
            long givenValue = 50688;
            int new_start_index = startIdx;
            bool resultFound = false;
            // The limits in aligned units are Rmax 3168 * 6144 = 19464192 bytes and Rnominal 1312
            // * 6144 = 8060928 bytes. At recording rates up to 4000000, Rnominal drops to 1056
            // units, which is 6488064 bytes.
            int Rmax = 3168;
            int Rnominal = 1312;
            if (c2.clip_info.TS_recording_rate <= 4000000)
            {
                Rnominal = 1056;
            }

            for (int i = startIdx + 1; i < c1.SSPacks.Length; i++)
            {
                totalExtent2 = (c2.SSPacks[i] - c2.SSPacks[startIdx]) * 32 * 192;
                Int64 nextExtent2 = (c2.SSPacks[Math.Min(i + 1, c2.SSPacks.Length - 1)] - c2.SSPacks[startIdx]) * 32 * 192;

                totalExtent1 = (c1.SSPacks[i] - c1.SSPacks[startIdx]) * 32 * 192;
                Int64 bitsToWrite = (c1.SSPacks[i] - c1.SSPacks[startIdx]) * 32 * 188 * 8;
                double clipTime = ((double)(c1.SSPackArrPrev[i] - c1.SSPackArr[startIdx] + arrival_time_stamp.Delta) / (27.0e6));
                if ((clipTime) != 0 && (bitsToWrite) != 0)
                {
                    bitsToWrite = (long)Math.Ceiling(bitsToWrite / clipTime);
                }
                else
                {
                    bitsToWrite = 0;
                }

                Int64 bitsToWrite2 = (c2.SSPacks[i] - c2.SSPacks[startIdx]) * 32 * 188 * 8;
                double clipTime2 = ((double)(c2.SSPackArrPrev[i] - c2.SSPackArr[startIdx] + arrival_time_stamp.Delta) / (27.0e6));
                if ((clipTime2) != 0 && (bitsToWrite2) != 0)
                {
                    bitsToWrite2 = (long)Math.Ceiling(bitsToWrite2 / clipTime2);
                }
                else
                {
                    bitsToWrite2 = 0;
                }

                givenValue = SSIF_Extent_Table.GetMinExtentSize(bitsToWrite) + 6144 + 6144;
                givenValue = Math.Min(givenValue, 19398656);//max sum for both extents

                if (totalExtent1 > Rmax * 6144)
                {
                    if (wasErr == 0)
                    {
                        wasErr = 1;
                    }
                    resultFound = true;
                    new_start_index = i;
                    break;
                }
                Int64 compp = 0;
                if (c1.SSIndexMux != null)
                {
                    for (int IndIndMux = 0; IndIndMux < c1.SSIndexMux.Length - 1; IndIndMux++)
                    {
                        if (c1.SSIndexMux[IndIndMux] == startIdx)
                        {
                            Int64 newEnd = c1.SSIndexMux[IndIndMux + 1];
                            Int64 newBegin = c2.SSPacks.Length;
                            if (IndIndMux + 2 < c1.SSIndexMux.Length)
                            {
                                newBegin = c1.SSIndexMux[IndIndMux + 2];
                            }
                            if (newBegin < c2.SSPacks.Length)
                            {
                                Int64 totalExtentNew = (c2.SSPacks[newBegin] - c2.SSPacks[newEnd] + 1) * 32 * 192;
                                // A larger minimum can come from the following 2D gap, but it is
                                // used only when it does not exceed Rmax units.
                                compp = (Int64)Math.Ceiling((double)bitsToWrite * 192.0 / (1.3536e+10 - (double)bitsToWrite * 192.0) * totalExtentNew);

                                if (compp > givenValue && compp <= Rmax * 6144)
                                {
                                    givenValue = compp;
                                }
                            }
                        }
                    }
                }

                if (totalExtent2 >= 500000 && totalExtent1 > givenValue)
                {
                    if (totalExtent1 == 4276224 && totalExtent2 == 1130496)
                    {
                        System.Windows.Forms.MessageBox.Show("bitsToWrite=" + totalExtent2 + " bitsToWrite2=" + bitsToWrite2);
                    }
                    if (totalExtent1 == 4454400 && totalExtent2 == 1259520)
                    {
                        System.Windows.Forms.MessageBox.Show("bitsToWrite=" + totalExtent2 + " bitsToWrite2=" + bitsToWrite2);
                    }
                    if (totalExtent1 == 4024320 && totalExtent2 == 121368)
                    {
                        System.Windows.Forms.MessageBox.Show("bitsToWrite=" + totalExtent2 + " bitsToWrite2=" + bitsToWrite2);
                    }
                    if (totalExtent1 == 2832384 && totalExtent2 == 866304)
                    {
                        System.Windows.Forms.MessageBox.Show("bitsToWrite=" + totalExtent2 + " bitsToWrite2=" + bitsToWrite2);
                    }
                    if (totalExtent1 == 4761600 && totalExtent2 == 1406976)
                    {
                        System.Windows.Forms.MessageBox.Show("bitsToWrite=" + totalExtent2 + " bitsToWrite2=" + bitsToWrite2);
                    }
                    if (wasErr == 0)
                    {
                        wasErr = 1;
                    }
                    resultFound = true;
                    new_start_index = i;
                    break;
                }

                // Error 2 is raised when the second eye's next extent would exceed the nominal
                // size.
                if (totalExtent2 >= 500000 || totalExtent1 >= givenValue)
                {
                    if (totalExtent2 < 500000 && nextExtent2 > Rnominal * 6144)
                    {
                        wasErr = 2;
                        break;
                    }
                    if (nextExtent2 > Rnominal * 6144)
                    {
                        wasErr = 2;
                        break;
                    }
                }
            }

            if (resultFound == false)
            {
                return c1.SSPacks.Length;
            }
            else
            {
                if (new_start_index == startIdx)
                {
                    new_start_index = startIdx + 1;
                }
                return new_start_index;
            }

        }

        private void setFinesAndCoarses(Int64 PTS, int currentPID, bool end_of_frame, Int64 frameSize, int I_fields_count, Clpi clip)
        {

            if (msc.GetMainPID() == currentPID)
            {
                if (end_of_frame)
                {
                    if (fine != null)
                    {
                        if (I_f_counter > 0)
                        {
                            I_f_counter--;
                        }

                        if (I_f_counter == 0)
                        {
                            fine.SetI_end_position_offset(start_packet, tpCount, clip.clip_info.TS_recording_rate);
                            fine = null;
                        }

                    }
                }
                if (PTS != -1)
                {
                    if (StreamID.IsVideo(currentPID) || (clpi.clip_info.application_type == 4))
                    {
                        EP_fine temp = AddEntryPoint(PTS, frameSize);
                        // A new entry point restarts the countdown for the entry that was still
                        // open. Its end offset is then never set.
                        I_f_counter = I_fields_count;
                        start_packet = tpCount;
                        fine = temp;
                    }
                }
            }

            if ((StreamID.IsSecondaryVideo(msc.GetMainPID()) == false) && (StreamID.IsSecondaryVideo(currentPID)) || (currentPID == 0x1015))
            {
                // Secondary video uses one slot per PID offset from 0x1B00. PID 0x1015 shares slot
                // 0.
                int secFine = (currentPID - 0x1B00);
                if (currentPID == 0x1015)
                {
                    secFine = 0;
                    secFinesPID = currentPID;
                }
                if (end_of_frame)
                {
                    if (this.secFine[secFine] != null)
                    {
                        if (sec_I_f_counter[secFine] > 0)
                        {
                            sec_I_f_counter[secFine]--;
                        }

                        if (sec_I_f_counter[secFine] == 0)
                        {
                            this.secFine[secFine].SetI_end_position_offset(sec_start_packet[secFine], tpCount, clpi.clip_info.TS_recording_rate);
                            this.secFine[secFine] = null;
                        }

                    }
                }
                if (PTS != -1)
                {
                    if (StreamID.IsVideo(currentPID))
                    {
                        EP_fine temp = secondaryAddEntryPoint(PTS, frameSize, secFine);
                        sec_I_f_counter[secFine] = I_fields_count;
                        sec_start_packet[secFine] = tpCount;
                        this.secFine[secFine] = temp;
                    }
                }
            }
        }

    }
}
