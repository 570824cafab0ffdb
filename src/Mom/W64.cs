/*
 * Reads a Wave64 audio file's header and writes a map of its audio data in fixed-length portions.
 * W64 opens the input, and CreateMaps picks the output base path, opens the optional .mom binary
 * and .txt text outputs, and passes them to audio_sequence.Load. Load calls GetWAVHeader to find
 * the "fmt " and "data" chunks, then walks the data region in 5 ms steps. Each step writes an
 * offset, a size and a 90 kHz timestamp, and an end marker follows the last step. Once Load
 * returns, CreateMaps reads the header fields, the unit count and the duration that Load left on
 * the audio_sequence to write an optional .mes summary. Progress and error lists go back to the
 * caller through the inherited progress delegate.
 */
namespace Muxer.Mom
{
    using System;
    using System.IO;
    using Muxer;
    using Muxer.Utils;
    using System.Windows.Forms;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Opens the input stream in the constructor, and CreateMaps closes it at the end, so the
    /// stream is meant to be used for one mapping run.
    /// </summary>
    public class W64 : MediaFile
    {
        protected FileStream InFile;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public W64(string FileName) : base(FileName)
        {
            // FileShare.Read lets other readers open the same file while it is being mapped.
            this.InFile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MaxProgress()
        {
            // Gives the file length in MiB, which is the same unit Load uses for its progress
            // values. For example, a 300 MiB file reports 300.
            return (int) (this.InFile.Length >> 20);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnProgress(int value, out bool abort, ErrorWarningList ewl)
        {
            // With no handler attached, abort stays false, so mapping runs to the end.
            abort = false;
            if (this.progress != null)
            {
                this.progress(value, out abort, ewl);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
        {
            // By default the outputs sit beside the input under its full name, so "x.w64" gives
            // "x.w64.mom", "x.w64.txt" and "x.w64.mes".
            string FileName = this.FileName;
            if (UseMESManager)
            {
                if (MESManagerDir != null)
                {
                    MESManager.MESManager.TempDir = MESManagerDir;
                }
                // In MESManager mode the outputs go to the temp directory instead, in a subfolder
                // named after the first two characters of the hashed name. That subfolder is
                // created before any output file is opened in it.
                string hashFileName = MESManager.MESManager.GetHashFileName(this.FileName);
                string str2 = hashFileName.Substring(0, 2);
                Directory.CreateDirectory(MESManager.MESManager.TempDir + @"\" + str2);
                FileName = MESManager.MESManager.TempDir + @"\" + str2 + @"\" + hashFileName;
            }
            audio_sequence actuallyManager = new audio_sequence();
            // Load reports through this bridge, which only forwards to the inherited handler when
            // one is set.
            actuallyManager.progress = new audio_sequence.OnProgressDelegate(OnProgress);
            FileStream fs = null;
            BinaryWriter mom = null;
            FileStream stream2 = null;
            StreamWriter momtxt = null;
            if (options.OutputFilesOptions.Mom)
            {
                fs = new FileStream(FileName + ".mom", FileMode.Create, FileAccess.Write, FileShare.Read);
                // A 64 KiB buffer in front of the file, because Load writes many small fields per
                // portion.
                mom = new BinaryWriter(new BufferedStream(fs, 0x10000));
                // BinaryWriter's default UTF-8 encoding writes each of these ASCII characters as
                // one byte, so the .mom file starts with a 7-byte signature followed by 25-byte
                // records.
                mom.Write('m');
                mom.Write('o');
                mom.Write('m');
                mom.Write('0');
                mom.Write('2');
                mom.Write('0');
                mom.Write('0');
            }
            if (options.OutputFilesOptions.MomTxt)
            {
                stream2 = new FileStream(FileName + ".txt", FileMode.Create, FileAccess.Write, FileShare.Read);
                momtxt = new StreamWriter(new BufferedStream(stream2, 0x10000));
                // Column header for the text rows that Load writes, one per portion plus a final
                // end row.
                momtxt.WriteLine("    NUMMBER OF PORTION  OFFSET BLOCK OF WAV     TIME START       TIME END   NUMBER OF SAMLES");
            }
            // The reader and writers may be null. Load checks mom and momtxt before each write and
            // closes the input stream in its finally block.
            actuallyManager.Load(this.InFile, mom, momtxt, options, this.FileName);
            this.InFile.Close();
            if (options.OutputFilesOptions.Mom)
            {
                // Closing the writers flushes their buffers, so these files are complete only
                // after this point.
                mom.Close();
                fs.Close();
            }
            if (options.OutputFilesOptions.MomTxt)
            {
                momtxt.Close();
                stream2.Close();
            }
            if (options.OutputFilesOptions.Mes)
            {
                // Written after Load, so units_count, WAVInfo and duration are already filled in.
                // If Load returned early because the user aborted inside its loop, duration keeps
                // its default of zero.
                using (StreamWriter writer2 = new StreamWriter(FileName + ".mes"))
                {
                    writer2.WriteLine("__________________________________________________________________________________________");
                    writer2.WriteLine("");
                    writer2.WriteLine("__________________________________________________________________________________________");
                    writer2.WriteLine("                ________________________________________________________________________  ");
                    writer2.WriteLine("                | GLOBAL INFORMATION                                                   | ");
                    writer2.WriteLine("                ------------------------------------------------------------------------ ");
                    writer2.WriteLine("TOTAL NUMBERS OF AUDIO PORTIONS   # " + actuallyManager.units_count.ToString());
                    writer2.WriteLine("     -PRESENTATION UNITS          # " + actuallyManager.units_count.ToString());
                    // Only 1 and 2 channels get names; any other count prints the generic label.
                    if (actuallyManager.WAVInfo.FormatCommon.wChannels == 1)
                    {
                        writer2.WriteLine("FORMAT: SINGLE TRACK               # 1(MONO)");
                    }
                    else if (actuallyManager.WAVInfo.FormatCommon.wChannels == 2)
                    {
                        writer2.WriteLine("FORMAT: SINGLE TRACK               # 2(STEREO)");
                    }
                    else
                    {
                        writer2.WriteLine("FORMAT: SINGLE TRACK               # #-CHANNEL");
                    }
                    // Any sample rate other than 96000 or 192000 prints the 48000 line; the
                    // FREQUENCY line below shows the actual value.
                    if (actuallyManager.WAVInfo.FormatCommon.dwSamplesPerSec == 0xbb80)
                    {
                        writer2.WriteLine("SAMPLE RATE                        # 48000 HZ");
                    }
                    else if (actuallyManager.WAVInfo.FormatCommon.dwSamplesPerSec == 0x17700)
                    {
                        writer2.WriteLine("SAMPLE RATE                        # 96000 HZ");
                    }
                    else if (actuallyManager.WAVInfo.FormatCommon.dwSamplesPerSec == 0x2ee00)
                    {
                        writer2.WriteLine("SAMPLE RATE                        # 192000 HZ");
                    }
                    else
                    {
                        writer2.WriteLine("SAMPLE RATE                        # 48000 HZ");
                    }
                    writer2.WriteLine("       - FREQUENCY                 # " + actuallyManager.WAVInfo.FormatCommon.dwSamplesPerSec.ToString());
                    writer2.WriteLine("       - BITS                      # " + actuallyManager.WAVInfo.FormatCommon.wBitsPerSample.ToString());
                    writer2.WriteLine("       - CHANNEL                   # " + actuallyManager.WAVInfo.FormatCommon.wChannels.ToString());
                    writer2.WriteLine("       - CHANNEL ASSIGN            # " + actuallyManager.WAVInfo.ChannelAssign.ToString());
                    writer2.WriteLine("DURATION                           # " + TimeSpanConverter.ToString(actuallyManager.duration));
                    writer2.WriteLine("INFORMATION                                                                            ");
                    writer2.WriteLine("USER DATA AND COMMENTS:                                                                ");
                    // dwChannelMask is 0 when the format chunk had no extension data, because only
                    // GetWAVHeader's extension branch sets it.
                    writer2.WriteLine("USER DEFINED CHANNEL ASSIGNEDMENT: #  " + actuallyManager.WAVInfo.FormatCommon.dwChannelMask.ToString());
                    writer2.Close();
                }
            }
        }

        /// <summary>
        /// Holds the state of one mapping run. GetWAVHeader fills WAVInfo, then Load fills
        /// units_count and duration and writes the map entries.
        /// </summary>
        private class audio_sequence
        {
            /// <summary>
            /// Collects warnings and exceptions until the next progress report, which hands the
            /// list off and starts a new one.
            /// </summary>
            protected ErrorWarningList ewl = new ErrorWarningList();
            public audio_sequence.OnProgressDelegate progress;
            public long units_count;
            public WAVHeader WAVInfo;
            public TimeSpan duration;
            public bool first_extension_data_set;
            /// <summary>
            /// Each portion advances the timestamp by 450 units of a 90 kHz clock, which is 5 ms,
            /// or 240 sample frames at 48 kHz.
            /// </summary>
            private long FrameRateMultiplier = 450L;
            private long FrameRateDivisor = 1L;

            /// <summary>
            /// Subtracted from every frame number in CalculateTS. At its default of 0, the first
            /// portion starts at 0x1fffe.
            /// </summary>
            private long first_frame_order_length;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int MaxProgress(BitStreamReader bsr)
            {
                // Same MiB scale as W64.MaxProgress.
                return (int) (bsr.Length >> 20);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private ulong CalculateTS(long frame_order)
            {
                // Gives the start time of portion n as n*450/1 plus the base 0x1fffe. For example,
                // portion 0 gives 131070 and portion 2 gives 131970.
                return (ulong) ((((((frame_order - this.first_frame_order_length) * this.FrameRateMultiplier) / this.FrameRateDivisor) + 0x1fffeL)));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static WAVHeader GetWAVHeader(BitStreamReader BS)
            {
                WAVHeader header = new WAVHeader();

                // Wave64 chunk IDs are 16 bytes long, and chunk lengths are 64 bits, giving a
                // 24-byte chunk header.
                header.Riff.ID = new char[16];
                for (int index = 0; index < 16; index++)
                {
                    header.Riff.ID[index] = (char) BS.GetBits(8);
                }
                header.Riff.Length = (ulong) BS.GetBits(64);
                // Order.Change reverses the bytes of every multi-byte field after it is read.
                Order.Change(ref header.Riff.Length);
                header.Riff.WaveID = new char[16];
                for (int index = 0; index < 16; index++)
                {
                    header.Riff.WaveID[index] = (char) BS.GetBits(8);
                }
                header.FormatChunk.ID = new char[16];
                for (int index = 0; index < 16; index++)
                {
                    header.FormatChunk.ID[index] = (char) BS.GetBits(8);
                }
                header.FormatChunk.Length = (ulong) BS.GetBits(64);
                Order.Change(ref header.FormatChunk.Length);
                // Chunks are skipped until the "fmt " chunk is found. Here the IDs and lengths are
                // re-read using the same 16-byte and 64-bit fields used for the first chunk. A
                // length counts the chunk's 24-byte header and is padded to 8 bytes.
                while (((header.FormatChunk.ID[0].ToString().ToLower() != "f") || (header.FormatChunk.ID[1].ToString().ToLower() != "m")) || ((header.FormatChunk.ID[2].ToString().ToLower() != "t") || (header.FormatChunk.ID[3].ToString().ToLower() != " ")))
                {
                    // For example, a chunk of length 50 is padded to 56, and the 24 header bytes
                    // already read are taken off, so the reader skips 32 bytes to reach the next
                    // chunk ID.
                    BS.Position += (long) ((header.FormatChunk.Length + 7) & ~7UL) - 24;
                    for (int index = 0; index < 16; index++)
                    {
                        header.FormatChunk.ID[index] = (char) BS.GetBits(8);
                    }
                    header.FormatChunk.Length = (ulong) BS.GetBits(64);
                    Order.Change(ref header.FormatChunk.Length);
                }
                // Reads the 16 bytes of common format fields in order: tag, channels, rate, byte
                // rate, block align, bits.
                header.FormatCommon.wFormatTag = (ushort) BS.GetBits(0x10);
                Order.Change(ref header.FormatCommon.wFormatTag);
                header.FormatCommon.wChannels = (ushort) BS.GetBits(0x10);
                Order.Change(ref header.FormatCommon.wChannels);
                header.FormatCommon.dwSamplesPerSec = (uint) BS.GetBits(0x20);
                Order.Change(ref header.FormatCommon.dwSamplesPerSec);
                header.FormatCommon.dwAvgBytesPerSec = (uint) BS.GetBits(0x20);
                Order.Change(ref header.FormatCommon.dwAvgBytesPerSec);
                header.FormatCommon.wBlockAlign = (ushort) BS.GetBits(0x10);
                Order.Change(ref header.FormatCommon.wBlockAlign);
                header.FormatCommon.wBitsPerSample = (ushort) BS.GetBits(0x10);
                Order.Change(ref header.FormatCommon.wBitsPerSample);

                // 40 is the 24-byte chunk header plus the 16 common bytes, so anything longer
                // carries extension data.
                if (header.FormatChunk.Length > 40)
                {
                    ulong available = (ulong) Math.Max(0L, BS.Length - BS.Position);
                    // Reads at most what is left in the stream, so a length that runs past the end
                    // cannot overrun it.
                    long extLength = (long) Math.Min(header.FormatChunk.Length - 16, available);
                    header.ExtData = new byte[extLength];
                    string o = "";
                    for (long i = 16; i < 16 + extLength; i++)
                    {
                        header.ExtData[(int) (i - 16)] = (byte) BS.GetBits(8);
                        o = o + header.ExtData[(int) (i - 16)].ToString(@"X2") + @" ";
                        // Stops early if the bytes spelling "data" turn up in what is being read
                        // as extension data.
                        if ((i >= 20) && (header.ExtData[(int) ((i - 16) - 3)] == 0x64) && (header.ExtData[(int) ((i - 16) - 2)] == 0x61) && (header.ExtData[(int) ((i - 16) - 1)] == 0x74) && (header.ExtData[(int) (i - 16)] == 0x61))
                        {
                            // Steps back over those four bytes so the data search below starts at
                            // that chunk ID.
                            BS.Position -= 4;
                            break;
                        }
                    }
                    if (header.ExtData.Length < 8)
                    {
                        header.ExtData = null;
                    }
                    else
                    {
                        // The channel mask is ExtData[4..7], read low byte first. For example,
                        // bytes 3F 00 00 00 give 63.
                        header.FormatCommon.dwChannelMask = (uint) (((header.ExtData[4] | (header.ExtData[5] << 8)) | (header.ExtData[6] << 16)) | (header.ExtData[7] << 24));
                    }
                }

                //search data header
                long pos0 = BS.Position;
                long max_offset = 0;
                // Tries every byte offset from the end of the format data, reading a full 24-byte
                // header at each one until its ID starts with "data".
                while (!BS.Eof)
                {
                    header.DataLength.ID = new char[16];
                    // The clamp keeps each 16-byte ID read starting inside the file.
                    BS.Position = Math.Min(pos0 + max_offset, BS.Length - 16);
                    for (int index = 0; index < 16; index++)
                    {
                        header.DataLength.ID[index] = (char)BS.GetBits(8);
                    }
                    header.DataLength.Length = (ulong)BS.GetBits(64);
                    Order.Change(ref header.DataLength.Length);
                    if (header.DataLength.ID[0] == 'd' 
                    && header.DataLength.ID[1] == 'a' 
                    && header.DataLength.ID[2] == 't' 
                    && header.DataLength.ID[3] == 'a')
                    {
                        break;
                    }
                    else
                    {
                        max_offset++;
                    }                    
                }
                if (BS.Eof)
                {
                    // If the end of the stream was reached, no data chunk counts as found.
                    throw new Exception("DATA section not found");
                }
                // The position just after the data chunk header, which is the offset of the first
                // audio byte.
                header.HeaderSize = BS.Position;
                return header;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Load(FileStream bsr, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName)
            {
                // WavTail starts as the file length. Both payload sizes start at 1 so the end-time
                // correction below has defined values even if the header read fails.
                BitStreamReader BS = new BitStreamReader(bsr);
                ulong TSBegin = 0L;
                long pos = 0L;
                long frame_order = 0L;
                long WavTail = bsr.Length;
                int extension_data_payload_size = 1;
                int source_audio_data_payload_size = 1;
                try
                {
                    WAVInfo = GetWAVHeader(BS);
                    WAVInfo.GetAudioDataPayloadSize(options, ref ewl);
                    // The step size in bytes. When the channel count is odd, this is smaller than
                    // the table value; see GetSourceAudioDataPayloadSize.
                    source_audio_data_payload_size = WAVInfo.GetSourceAudioDataPayloadSize(options, ref ewl);
                    pos = WAVInfo.HeaderSize;
                    // When the data region fits in 32 bits, the chunk's own length sets the end:
                    // length minus its 24-byte header plus HeaderSize. For example, header 104 and
                    // length 960024 give an end of 960104. Larger files are mapped to the end of
                    // the file.
                    if (WavTail - WAVInfo.HeaderSize <= 4294967295)
                    {
                        WavTail = (long)WAVInfo.DataLength.Length - 24 + WAVInfo.HeaderSize;
                    }
                    // Each pass maps one portion. The pos + 1 test means a single trailing byte
                    // does not get an entry of its own.
                    while (pos + 1 < WavTail)
                    {
                        // Uses the current frame number, then advances it, so portion n gets the
                        // timestamp for n.
                        TSBegin = this.CalculateTS(frame_order++);
                        // Only the last portion can be shorter. For example, 500 bytes left with a
                        // 960-byte step gives 500.
                        extension_data_payload_size = (int)Math.Min((long) source_audio_data_payload_size, WavTail - pos);
                        this.units_count++;
                        if (mom != null)
                        {
                            // The 25-byte record is: type 16, a zero byte, the 4-byte size, the
                            // 8-byte offset, then the start and end timestamps as 5 bytes each
                            // (bit 32 in one byte, then the low 32 bits), and a final zero.
                            // BinaryWriter writes these fields little-endian.
                            mom.Write((byte) 16);
                            mom.Write((byte) 0);
                            mom.Write((uint) extension_data_payload_size);
                            mom.Write(pos);
                            mom.Write((byte) (TSBegin >> 0x20));
                            mom.Write((uint) TSBegin);
                            mom.Write((byte) (TSBegin >> 0x20));
                            mom.Write((uint) TSBegin);
                            mom.Write((byte) 0);
                        }
                        if (momtxt != null)
                        {
                            // The same portion as a text row, with each timestamp shown both in
                            // decimal and as 16 hex digits.
                            momtxt.WriteLine("PORTION# " + extension_data_payload_size.ToString().PadLeft(13) + " " + pos.ToString().PadLeft(20) + " " + TSBegin.ToString().PadLeft(13) + " " + TSBegin.ToString("X16") + "   " + TSBegin.ToString().PadLeft(13) + " " + TSBegin.ToString("X16") + "             ");
                        }
                        // Always advances by the full step, so after a short last portion pos is
                        // past WavTail and the loop ends.
                        pos += source_audio_data_payload_size;

                        // Reports once every 4096 portions, using the same MiB scale as
                        // MaxProgress.
                        if ((this.progress != null) && ((frame_order & 0xfffL) == 0L))
                        {
                            this.progress((int) (pos >> 20), out bool Abort, this.ewl);
                            // The handler has the list that was just passed, so a new one collects
                            // anything that follows.
                            this.ewl = new ErrorWarningList();
                            if (Abort)
                            {
                                // Returning here still runs the finally block, but it skips the
                                // end record and leaves duration at zero.
                                return;
                            }
                        }
                        // Processes pending window messages on every portion so the UI stays
                        // responsive during long runs.
                        Application.DoEvents();
                    }
                }
                catch (UeofException ex)
                {
                    // Running out of input is logged with the flag false. Any other exception is
                    // logged with true, and the entries made so far are kept.
                    this.ewl.Add(new ExceptionLogItem(false, ex));
                }
                catch (Exception ex)
                {
                    this.ewl.Add(new ExceptionLogItem(true, ex));
                }
                finally
                {
                    // Closes the input stream whether the loop ended normally, by abort or by
                    // exception.
                    bsr.Close();
                }
                if (this.progress != null)
                {
                    // A final report with value 0 passes on any errors left over from the loop or
                    // the header read.
                    this.progress(0, out bool Abrt, this.ewl);
                    this.ewl = new ErrorWarningList();
                    if (Abrt)
                    {
                        return;
                    }
                }
                Application.DoEvents();

                // The timestamp just after the last full step.
                TSBegin = CalculateTS(frame_order);
                if (extension_data_payload_size != source_audio_data_payload_size)
                {
                    // Pulls the end time back in proportion to how short the last portion was. For
                    // example, a 960-byte step with a 480-byte last portion subtracts 480*450/960
                    // = 225. The division is integer, so any remainder is dropped.
                    TSBegin -= (ulong) (((source_audio_data_payload_size - extension_data_payload_size) * FrameRateMultiplier) / (source_audio_data_payload_size * FrameRateDivisor));
                }
                // One 90 kHz unit is 1000/9 TimeSpan ticks of 100 ns. For example, 200 portions
                // give 90000 units, which is 10,000,000 ticks, or 1 s.
                this.duration = new TimeSpan((long) ((TSBegin - 0x1fffeL) * 0x3e8L) / 9L);
                if (mom != null)
                {
                    // The end record is 25 bytes, the same as a portion record: type 0x20, with
                    // zero size, offset and start time, and the final timestamp as the end time.
                    mom.Write((byte) 0x20);
                    mom.Write((byte) 0);
                    mom.Write(0);
                    mom.Write(0L);
                    mom.Write((byte) 0);
                    mom.Write(0);
                    mom.Write((byte) (TSBegin >> 0x20));
                    mom.Write((uint) TSBegin);
                    mom.Write((byte) 0);
                }
                if (momtxt != null)
                {
                    // Text form of the end record, where only the end-time columns are non-zero.
                    momtxt.WriteLine("0x7fe# " + 0.ToString().PadLeft(13) + " " + 0.ToString().PadLeft(20) + " " + 0.ToString().PadLeft(13) + " " + 0.ToString("X16") + "   " + TSBegin.ToString().PadLeft(13) + " " + TSBegin.ToString("X16") + "             ");
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public audio_sequence()
            {
                
            }

            /// <summary>
            /// Matches W64.OnProgress. Setting abort to true makes Load stop at its next report.
            /// </summary>
            public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);

            /// <summary>
            /// Used both for the "fmt " chunk and for the data chunk header: a 16-byte ID plus a
            /// 64-bit length that counts the 24-byte header.
            /// </summary>
            public struct TFormatChunk
            {
                public char[] ID;
                public ulong Length;
            }

            public struct TFormatCommon
            {
                public ushort wFormatTag;
                public ushort wChannels;
                public uint dwSamplesPerSec;
                public uint dwAvgBytesPerSec;
                public ushort wBlockAlign;
                public ushort wBitsPerSample;
                /// <summary>
                /// Not read from the common fields. GetWAVHeader sets it from ExtData[4..7] only
                /// when there is extension data.
                /// </summary>
                public uint dwChannelMask;
            }

            public struct TRiff
            {
                public char[] ID;
                public ulong Length;
                public char[] WaveID;
            }

            /// <summary>
            /// HeaderSize is the file offset where the audio bytes begin.
            /// </summary>
            public struct WAVHeader
            {
                public TRiff Riff;
                public TFormatChunk FormatChunk;
                public TFormatCommon FormatCommon;
                public byte[] ExtData;
                public TFormatChunk DataLength;
                public long HeaderSize;

                public byte NumberOfChannels
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        // Rounds an odd channel count up to the next even number. For example, 5
                        // gives 6 and 1 gives 2.
                        if (!this.XChanelPresent)
                        {
                            return (byte) this.FormatCommon.wChannels;
                        }
                        return (byte) (this.FormatCommon.wChannels + 1);
                    }
                }

                public bool XChanelPresent
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        // True for every odd channel count, including mono.
                        return ((this.FormatCommon.wChannels % 2) == 1);
                    }
                }

                public byte ChannelAssign
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        // Without extension data, the code comes from the channel count alone.
                        // When ExtData is not null, GetWAVHeader has kept at least 8 bytes, so
                        // indexes 4 and 5 are in range.
                        if (this.ExtData == null)
                        {
                            if (FormatCommon.wChannels == 1) return 1;
                            if (FormatCommon.wChannels == 2) return 3;
                            return 0;
                        }
                        // Maps the low two bytes of the channel mask to a code, and any other
                        // pattern gives 0. For example, bytes 03 00 give 3, the same code as
                        // stereo without extension data.
                        if (ExtData[4] == 0x03 && ExtData[5]==0x00) return 3;
                        if (ExtData[4]==0x07 && ExtData[5]==0x00) return 4;
                        if (ExtData[4]==0x03 && ExtData[5]==0x01) return 5;
                        if (ExtData[4]==0x0b && ExtData[5]==0x00) return 5;
                        if (ExtData[4]==0x07 && ExtData[5]==0x01) return 6;
                        if (ExtData[4]==0x33 && ExtData[5]==0x00) return 7;
                        if (ExtData[4]==0x37 && ExtData[5]==0x00) return 8;
                        if (ExtData[4]==0x3f && ExtData[5]==0x00) return 9;
                        if (ExtData[4]==0xf7 && ExtData[5]==0x00) return 10;
                        if (ExtData[4]==0xff && ExtData[5]==0x00) return 11;
                        return 0;
                    }
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public int GetAudioDataPayloadSize(Options options, ref ErrorWarningList ewl)
                {
                    // Picks the bytes per 5 ms portion from the rate, the bit depth and the
                    // channel count rounded up to even, using 2 bytes per sample at 16 bits and 3
                    // at 20 or 24. For example, 48000 Hz, 24-bit and 6 channels give 240*3*6 =
                    // 4320.
                    uint SamplesPerSec = FormatCommon.dwSamplesPerSec;
                    switch (SamplesPerSec)
                    {
                        case 48000:
                            switch (FormatCommon.wBitsPerSample)
                            {
                                case 16:
                                    switch (NumberOfChannels)
                                    {
                                        case 2:
                                            return 960;
                                        case 4:
                                            return 1920;
                                        case 6:
                                            return 2880;
                                        case 8:
                                            return 3840;
                                    }
                                    // A channel count not in the table logs the inputs together
                                    // with the default size, then uses the largest size for this
                                    // rate and depth.
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                                        3840, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                                        new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                                        new NameValue("Number of Channels", NumberOfChannels)));
                                    return 3840;
                                case 20:
                                case 24:
                                    switch (NumberOfChannels)
                                    {
                                        case 2:
                                            return 1440;
                                        case 4:
                                            return 2880;
                                        case 6:
                                            return 4320;
                                        case 8:
                                            return 5760;
                                    }
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                                        5760, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                                        new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                                        new NameValue("Number of Channels", NumberOfChannels)));
                                    return 5760;
                            }
                            // A bit depth other than 16, 20 or 24 at this rate falls back to the
                            // 24-bit, 8-channel size.
                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                                5760, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                                new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                                new NameValue("Number of Channels", NumberOfChannels)));
                            return 5760;

                        case 96000:
                            switch (FormatCommon.wBitsPerSample)
                            {
                                case 16:
                                    switch (NumberOfChannels)
                                    {
                                        case 2:
                                            return 1920;
                                        case 4:
                                            return 3840;
                                        case 6:
                                            return 5760;
                                        case 8:
                                            return 7680;
                                    }
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                                        7680, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                                        new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                                        new NameValue("Number of Channels", NumberOfChannels)));
                                    return 7680;
                                case 20:
                                case 24:
                                    switch (NumberOfChannels)
                                    {
                                        case 2:
                                            return 2880;
                                        case 4:
                                            return 5760;
                                        case 6:
                                            return 8640;
                                        case 8:
                                            return 11520;
                                    }
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                                        11520, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                                        new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                                        new NameValue("Number of Channels", NumberOfChannels)));
                                    return 11520;
                            }
                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                                11520, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                                new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                                new NameValue("Number of Channels", NumberOfChannels)));
                            return 11520;

                        case 192000:
                            switch (FormatCommon.wBitsPerSample)
                            {
                                case 16:
                                    switch (NumberOfChannels)
                                    {
                                        case 2:
                                            return 3840;
                                        case 4:
                                            return 7680;
                                        case 6:
                                            return 11520;
                                    }
                                    // At 192000 Hz the table stops at 6 channels, so 8 channels
                                    // also take this default.
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                                        11520, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                                        new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                                        new NameValue("Number of Channels", NumberOfChannels)));
                                    return 11520;
                                case 20:
                                case 24:
                                    switch (NumberOfChannels)
                                    {
                                        case 2:
                                            return 5760;
                                        case 4:
                                            return 11520;
                                        case 6:
                                            return 17280;
                                    }
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                                        17280, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                                        new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                                        new NameValue("Number of Channels", NumberOfChannels)));
                                    return 17280;
                            }
                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                                17280, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                                new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                                new NameValue("Number of Channels", NumberOfChannels)));
                            return 17280;
                    }
                    // A rate other than 48000, 96000 or 192000 logs and uses the 192 kHz, 24-bit,
                    // 6-channel size.
                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "default value used",
                        17280, 1, new NameValue("Samples Per Sec", FormatCommon.dwSamplesPerSec),
                        new NameValue("Bits Per Sample", FormatCommon.wBitsPerSample),
                        new NameValue("Number of Channels", NumberOfChannels)));
                    return 17280;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public int GetSourceAudioDataPayloadSize(Options options, ref ErrorWarningList ewl)
                {
                    // Calling this logs any default warning from GetAudioDataPayloadSize again.
                    int payload = GetAudioDataPayloadSize(options, ref ewl);
                    if (XChanelPresent)
                    {
                        // Removes the extra channel added by the rounding, so each step still
                        // covers 5 ms of the real channels. For example, mono at 48 kHz 16-bit
                        // gives 960*1/2 = 480 bytes, which is 240 two-byte samples.
                        payload = (payload * (NumberOfChannels - 1)) / NumberOfChannels;
                    }
                    return payload;
                }
            }

            /// <summary>
            /// Reverses the byte order of values that were read from the stream.
            /// </summary>
            private static class Order
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                public static void Change(ref uint Value)
                {
                    // Swaps all four bytes. For example, 0x11223344 becomes 0x44332211.
                    uint num = ((((Value << 0x18) & 0xff000000) | ((Value << 8) & 0xff0000)) | ((Value >> 8) & 0xff00)) | ((Value >> 0x18) & 0xff);
                    Value = num;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public static void Change(ref ushort Value)
                {
                    // Swaps the two bytes. For example, 0x1234 becomes 0x3412.
                    int num = ((Value << 8) & 0xff00) | ((Value >> 8) & 0xff);
                    Value = (ushort) num;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public static void Change(ref ulong Value)
                {
                    // Reverses the eight bytes through an array. GetBytes and ToInt64 use the same
                    // machine byte order, so the result is a full reversal either way.
                    byte[] bytes = BitConverter.GetBytes(Value);
                    byte[] value = new byte[8];
                    for (int i = 0; i < 8; i++)
                    {
                        value[i] = bytes[7 - i];
                    }
                    Value = (ulong) BitConverter.ToInt64(value, 0);
                }
            }
        }
    }
}
