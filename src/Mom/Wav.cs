/*
 * Turns a WAV file into index maps made of fixed-size audio units. The Wav constructor opens the
 * source file. CreateMaps hands that stream to a private audio_sequence, which parses the RIFF
 * header and steps through the data chunk one unit at a time. For each unit it writes a binary
 * record, a text line, or both, and it ends with one closing record that carries the end
 * timestamp. After Load returns, CreateMaps closes the outputs and can write a summary file from
 * the unit count, format fields and duration left on the sequence. The input stream is closed
 * during CreateMaps, so read MaxProgress before calling it, and call CreateMaps only once per
 * object.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;
using Muxer;
using Muxer.Utils;

namespace Muxer.Mom
{
    /// <summary>
    /// MediaFile for WAV sources; it keeps the input stream open from construction until CreateMaps
    /// closes it.
    /// </summary>
    public class Wav : MediaFile
    {
        /// <summary>
        /// Opened read-only with FileShare.Read, so other readers can still open the file; both
        /// Sequence.Load and CreateMaps close it.
        /// </summary>
        protected FileStream InFile;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Wav(string FileName)
            : base(FileName)
        {
            // Opening the file here means a missing or locked file fails at construction, before
            // any output file is created.
            InFile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MaxProgress()
        {
            // Progress is counted in whole MiB, on the same scale as the position >> 20 values
            // Load reports; a 5 GiB file gives 5120 and a file under 1 MiB gives 0. Reading Length
            // throws once InFile is closed, so call this before CreateMaps.
            return (int)(InFile.Length >> 20); // 1 МБ
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnProgress(int value, out bool abort, ErrorWarningList ewl)
        {
            // With no callback attached, abort stays false and Load never stops early; otherwise
            // the inherited progress callback decides, and it receives the warnings passed along.
            abort = false;
            if (progress != null)
                progress(value, out abort, ewl);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
        {
            // By default outputs are named from the source path; the MES manager branch redirects
            // them into its temp directory instead.
            string OutName = FileName;
            if (UseMESManager)
            {
                if (MESManagerDir != null)
                    MESManager.MESManager.TempDir = MESManagerDir;
                string HashName = MESManager.MESManager.GetHashFileName(FileName);
                // Output files are grouped into subdirectories named by the first two characters
                // of the hash name, so the hash name needs at least two characters or Substring
                // throws.
                string SubDir = HashName.Substring(0, 2);
                // CreateDirectory does nothing when the directory already exists, so repeated runs
                // reuse it.
                Directory.CreateDirectory(MESManager.MESManager.TempDir + "" + SubDir);
                OutName = MESManager.MESManager.TempDir + "" + SubDir + "" + HashName;
            }

            audio_sequence Sequence = new audio_sequence();
            // Wav.OnProgress matches OnProgressDelegate, so the sequence's progress reports flow
            // out through the inherited callback.
            Sequence.progress = OnProgress;

            // A writer stays null when its output is turned off; Load checks each one for null
            // before writing.
            FileStream MomStream = null;
            BinaryWriter Mom = null;
            FileStream MomTxtStream = null;
            StreamWriter MomTxt = null;

            if (options.OutputFilesOptions.Mom)
            {
                MomStream = new FileStream(OutName + "", FileMode.Create, FileAccess.Write, FileShare.Read);
                Mom = new BinaryWriter(new BufferedStream(MomStream, 65536));
                // BinaryWriter.Write(char) uses the default UTF-8 encoding, so each of these ASCII
                // characters takes one byte, forming a seven-byte signature ahead of the first
                // record.
                Mom.Write('m');
                Mom.Write('o');
                Mom.Write('m');
                Mom.Write('0');
                Mom.Write('2');
                Mom.Write('0');
                Mom.Write('0');
            }

            if (options.OutputFilesOptions.MomTxt)
            {
                MomTxtStream = new FileStream(OutName + "", FileMode.Create, FileAccess.Write, FileShare.Read);
                MomTxt = new StreamWriter(new BufferedStream(MomTxtStream, 65536));
                MomTxt.WriteLine("");
            }

            // Load fills units_count, WAVInfo and duration, which the summary below reads; it also
            // closes InFile in its finally block.
            Sequence.Load(InFile, Mom, MomTxt, options, FileName);
            // Closing an already-closed FileStream does nothing, so this second close has no
            // effect.
            InFile.Close();

            if (options.OutputFilesOptions.Mom)
            {
                // The writer must be closed first: closing it closes the BufferedStream, which
                // flushes the buffered records into MomStream before that stream is closed.
                Mom.Close();
                MomStream.Close();
            }

            if (options.OutputFilesOptions.MomTxt)
            {
                MomTxt.Close();
                MomTxtStream.Close();
            }

            if (options.OutputFilesOptions.Mes)
            {
                // Written only after Load has finished, because every value comes from the
                // completed sequence; if Load returned early on abort, duration is still zero.
                using (StreamWriter Mes = new StreamWriter(OutName + ""))
                {
                    Mes.WriteLine("");
                    Mes.WriteLine("");
                    Mes.WriteLine("");
                    Mes.WriteLine("");
                    Mes.WriteLine("");
                    Mes.WriteLine("" + Sequence.units_count.ToString());
                    Mes.WriteLine("" + Sequence.units_count.ToString());
                    // One line is chosen by channel count; any count other than 1 or 2 shares the
                    // default line.
                    switch (Sequence.WAVInfo.FormatCommon.wChannels)
                    {
                        case 1:
                            Mes.WriteLine("");
                            break;
                        case 2:
                            Mes.WriteLine("");
                            break;
                        default:
                            Mes.WriteLine("");
                            break;
                    }
                    // Only 48000, 96000 and 192000 Hz get their own line; every other rate falls
                    // through to the default.
                    switch (Sequence.WAVInfo.FormatCommon.dwSamplesPerSec)
                    {
                        case 48000:
                            Mes.WriteLine("");
                            break;
                        case 96000:
                            Mes.WriteLine("");
                            break;
                        case 192000:
                            Mes.WriteLine("");
                            break;
                        default:
                            Mes.WriteLine("");
                            break;
                    }
                    Mes.WriteLine("" + Sequence.WAVInfo.FormatCommon.dwSamplesPerSec.ToString());
                    Mes.WriteLine("" + Sequence.WAVInfo.FormatCommon.wBitsPerSample.ToString());
                    Mes.WriteLine("" + Sequence.WAVInfo.FormatCommon.wChannels.ToString());
                    // ChannelAssign comes from the extensible format's channel mask or, when there
                    // is none, from the channel count; 0 marks a layout it does not recognize.
                    Mes.WriteLine("" + Sequence.WAVInfo.ChannelAssign.ToString());
                    // See the end of Load for how duration is derived from the last timestamp.
                    Mes.WriteLine("" + TimeSpanConverter.ToString(Sequence.duration));
                    Mes.WriteLine("");
                    Mes.WriteLine("");
                    Mes.Close();
                }
            }
        }

        #region Вложенные типы

        /// <summary>
        /// Parses and maps one WAV stream. GetWAVHeader reads the format and finds the data chunk.
        /// Load cuts the data into units of a fixed byte size and writes one map record per unit,
        /// and the public fields carry the results back to Wav.CreateMaps.
        /// </summary>
        private class audio_sequence
        {
            #region WAVEFORMATEXTENSIBLE

            /// <summary>
            /// Holds the parsed header plus the derived unit sizes; HeaderSize is the byte offset
            /// where audio data begins.
            /// </summary>
            public struct WAVHeader
            {
                public TRiff Riff;
                public TFormatChunk FormatChunk;
                public TFormatCommon FormatCommon;
                /// <summary>
                /// Holds the fmt chunk bytes past its first 16. It is null when there are none or
                /// fewer than six, which lets ChannelAssign index bytes 4 and 5 without a length
                /// check.
                /// </summary>
                public byte[] ExtData;
                /// <summary>
                /// Despite its type name, this holds the data chunk header; its Length bounds the
                /// audio in Load when the data fits under 4 GiB.
                /// </summary>
                public TFormatChunk DataLength;

                public int HeaderSize;

                /// <summary>
                /// Rounds odd channel counts up to the next even count: 1 gives 2, 5 gives 6, and 6
                /// stays 6. The payload-size table is keyed on this padded count.
                /// </summary>
                public byte NumberOfChannels
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        if (XChanelPresent)
                            return (byte)(FormatCommon.wChannels + 1);
                        else
                            return (byte)FormatCommon.wChannels;
                    }
                }

                /// <summary>
                /// True for any odd wChannels, which is exactly when NumberOfChannels adds a
                /// channel.
                /// </summary>
                public bool XChanelPresent
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        return FormatCommon.wChannels % 2 == 1;
                    }
                }

                /// <summary>
                /// byte[4] and byte[5]
                /// </summary>
                public byte ChannelAssign
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        // In WAVEFORMATEXTENSIBLE the extra bytes start with cbSize and
                        // wValidBitsPerSample, so indices 4 and 5 are the two low bytes of
                        // dwChannelMask. Without extension data, mono maps to 1, stereo to 3 and
                        // any other count to 0.
                        if (ExtData == null)
                            return (byte)(FormatCommon.wChannels == 1 ? 1 : FormatCommon.wChannels == 2 ? 3 : 0);
                        // Each mask is matched on both bytes exactly, and bytes 6 and 7 of the
                        // mask are never examined. Two different masks both yield 5, and any mask
                        // not listed yields 0.
                        if (ExtData[4] == 0x03 && ExtData[5] == 0x00)
                            return 3;
                        if (ExtData[4] == 0x07 && ExtData[5] == 0x00)
                            return 4;
                        if (ExtData[4] == 0x03 && ExtData[5] == 0x01)
                            return 5;
                        if (ExtData[4] == 0x0B && ExtData[5] == 0x00)
                            return 5;
                        if (ExtData[4] == 0x07 && ExtData[5] == 0x01)
                            return 6;
                        if (ExtData[4] == 0x33 && ExtData[5] == 0x00)
                            return 7;
                        if (ExtData[4] == 0x37 && ExtData[5] == 0x00)
                            return 8;
                        if (ExtData[4] == 0x3F && ExtData[5] == 0x00)
                            return 9;
                        if (ExtData[4] == 0xF7 && ExtData[5] == 0x00)
                            return 10;
                        if (ExtData[4] == 0xFF && ExtData[5] == 0x00)
                            return 11;
                        return 0;
                    }
                }

                /// <summary>
                /// Returns the unit size in bytes from a table keyed on sample rate, bit depth and
                /// padded channel count. Every listed entry equals rate × bytes per sample ×
                /// channels / 200, so each unit holds 5 ms of audio; for example, 48000 × 2 × 2 /
                /// 200 = 960. 20-bit samples share the 24-bit row, at 3 bytes each.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public int GetAudioDataPayloadSize(Options options, ref ErrorWarningList ewl)
                {
                    switch (FormatCommon.dwSamplesPerSec)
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
                                        // A channel count not in the table logs a warning that
                                        // records the fallback and the three inputs, then uses the
                                        // largest size in this row.
                                        default:
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 3840, 1,
                                                new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                                new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                                new NameValue("number of channels", NumberOfChannels)));
                                            return 3840;
                                    }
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
                                        default:
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 5760, 1,
                                                new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                                new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                                new NameValue("number of channels", NumberOfChannels)));
                                            return 5760;
                                    }
                                // Any other bit depth at 48 kHz logs a warning and falls back to
                                // the 24-bit eight-channel size.
                                default:
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 5760, 1,
                                        new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                        new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                        new NameValue("number of channels", NumberOfChannels)));
                                    return 5760;
                            }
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
                                        default:
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 7680, 1,
                                                new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                                new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                                new NameValue("number of channels", NumberOfChannels)));
                                            return 7680;
                                    }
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
                                        default:
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 11520, 1,
                                                new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                                new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                                new NameValue("number of channels", NumberOfChannels)));
                                            return 11520;
                                    }
                                default:
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 11520, 1,
                                        new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                        new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                        new NameValue("number of channels", NumberOfChannels)));
                                    return 11520;
                            }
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
                                        // This rate has no eight-channel entry, so eight channels
                                        // end up here, with a warning and the six-channel size.
                                        default:
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 11520, 1,
                                                new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                                new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                                new NameValue("number of channels", NumberOfChannels)));
                                            return 11520;
                                    }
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
                                        default:
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 17280, 1,
                                                new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                                new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                                new NameValue("number of channels", NumberOfChannels)));
                                            return 17280;
                                    }
                                default:
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 17280, 1,
                                        new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                        new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                        new NameValue("number of channels", NumberOfChannels)));
                                    return 17280;
                            }
                        // Any other sample rate, including 44100, gets the largest size in the
                        // table, 17280, with a warning.
                        default:
                            ewl.Add(new IndefiniteValueForFieldLogItem(options.WAVOptions.IndefiniteValueForField.audio_data_payload_size, "audio_data_payload_size", 17280, 1,
                                new NameValue("sample rate", FormatCommon.dwSamplesPerSec),
                                new NameValue("bits per sample", FormatCommon.wBitsPerSample),
                                new NameValue("number of channels", NumberOfChannels)));
                            return 17280;
                    }
                }

                /// <summary>
                /// Scales the padded unit size back to the real channel count when a channel was
                /// added. At 48 kHz, 24-bit, 5 channels pad to 6 and give 4320; 4320 × 5 / 6 =
                /// 3600, which is 48000 × 3 × 5 / 200. Mono 16-bit at 48 kHz gives 960 × 1 / 2 =
                /// 480. Multiplying before dividing keeps these results exact.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public int GetSourceAudioDataPayloadSize(Options options, ref ErrorWarningList ewl)
                {
                    int Size = GetAudioDataPayloadSize(options, ref ewl);
                    if (XChanelPresent)
                        Size = Size * (NumberOfChannels - 1) / NumberOfChannels;
                    return Size;
                }
            }

            /// <summary>
            /// RIFF header: tag, length and form type, read as the first 12 bytes of the stream.
            /// </summary>
            public struct TRiff
            {
                public char[] ID; //  4 bytes
                public uint Length;
                public char[] WaveID; //  4 bytes
            }

            /// <summary>
            /// Generic chunk header: a four-character tag followed by a 32-bit length.
            /// </summary>
            public struct TFormatChunk
            {
                public char[] ID; //  4 bytes (Char Array = String) {fmt }
                public uint Length;
            }

            /// <summary>
            /// Fields appear in the order of the first 16 bytes of a fmt chunk, each stored
            /// little-endian in the file.
            /// </summary>
            public struct TFormatCommon
            {
                public ushort wFormatTag;
                public ushort wChannels;                //Mono = 1, Stereo = 2 etc.
                public uint dwSamplesPerSec;            //8000, 44100 etc.
                public uint dwAvgBytesPerSec;           //SampleRate * NumChannels * BitsPerSample/8
                public ushort wBlockAlign;              //Block Align  NumChannels * BitsPerSample/8
                public ushort wBitsPerSample;           //Bits Per Sample 8,16,24 etc.
            }

            /// <summary>
            /// Reverses byte order, turning values as GetBits assembles them into the little-endian
            /// numbers stored in WAV headers.
            /// </summary>
            private static class Order
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                public static void Change(ref uint Value)
                {
                    // Example: 0x12345678 becomes 0x78563412; the masks keep each shifted byte in
                    // its new position.
                    uint Temp = (((Value << 24) & 0xFF000000) |
                                 ((Value << 8) & 0x00FF0000) |
                                 ((Value >> 8) & 0x0000FF00) |
                                 ((Value >> 24) & 0x000000FF));
                    Value = Temp;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public static void Change(ref ushort Value)
                {
                    // Example: 0x1234 becomes 0x3412.
                    int Temp = ((Value << 8) & 0xFF00) |
                               ((Value >> 8) & 0x00FF);
                    Value = (ushort)Temp;
                }
            }

            #endregion WAVEFORMATEXTENSIBLE

            /// <summary>
            /// Has the same shape as Wav.OnProgress, so that method can be assigned to it directly.
            /// </summary>
            public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);

            #region Поля открытые

            /// <summary>
            /// Collects warnings since the last progress report; Load hands the list to the
            /// callback and starts a new one after each report.
            /// </summary>
            protected ErrorWarningList ewl;

            public OnProgressDelegate progress;
            /// <summary>
            /// Counts the unit records emitted; the summary file reports this count.
            /// </summary>
            public long units_count;

            public WAVHeader WAVInfo;
            public TimeSpan duration;

            public bool first_extension_data_set;

            /// <summary>
            /// Timestamp increment per unit. The duration calculation treats timestamps as 90 kHz
            /// ticks, and 450 such ticks equal 5 ms, the span of one unit as sized by
            /// GetAudioDataPayloadSize.
            /// </summary>
            private long FrameRateMultiplier; // 450
            private long FrameRateDivisor; //  1
            private long first_frame_order_length;

            #endregion

            #region Статические члены

            #region Методы открытые

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int MaxProgress(BitStreamReader bsr)
            {
                // Uses the same MiB scale as Wav.MaxProgress, computed from a BitStreamReader's
                // length.
                return (int)(bsr.Length >> 20); // 1 МБ
            }

            #endregion

            #endregion

            #region Конструкторы

            [MethodImpl(MethodImplOptions.NoInlining)]
            public audio_sequence()
            {
                ewl = new ErrorWarningList();
                // Multiplier and divisor are set together; CalculateTS divides by
                // FrameRateDivisor, so it must not be zero.
                FrameRateMultiplier = 450;
                FrameRateDivisor = 1;
            }

            #endregion

            #region Методы открытые

            /// <summary>
            /// Computes a unit's timestamp as its index times 450 plus a fixed offset of 131070,
            /// with first_frame_order_length at its default of zero. Units 0, 1 and 2 get 131070,
            /// 131520 and 131970.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private ulong CalculateTS(long frame_order)
            {
                return (ulong)((frame_order - first_frame_order_length) * FrameRateMultiplier / FrameRateDivisor + 131070);
            }

            /// <summary>
            /// Reads the RIFF header, finds the fmt chunk, and reads the format and any extension
            /// bytes. It then scans to the data chunk header and leaves the reader at the first
            /// audio byte. The RIFF and form tags are read but never checked.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static WAVHeader GetWAVHeader(BitStreamReader BS)
            {
                WAVHeader Result = new WAVHeader();
                Result.Riff.ID = new char[4];
                for (int i = 0; i < 4; i++)
                    Result.Riff.ID[i] = (char)BS.GetBits(8);
                Result.Riff.Length = (uint)BS.GetBits(32);
                Order.Change(ref Result.Riff.Length);
                Result.Riff.WaveID = new char[4];
                for (int i = 0; i < 4; i++)
                    Result.Riff.WaveID[i] = (char)BS.GetBits(8);

                Result.FormatChunk.ID = new char[4];
                for (int i = 0; i < 4; i++)
                    Result.FormatChunk.ID[i] = (char)BS.GetBits(8);
                Result.FormatChunk.Length = (uint)BS.GetBits(32);
                Order.Change(ref Result.FormatChunk.Length);

                // The fmt tag is matched ignoring case; every other chunk is skipped by its stated
                // length until fmt is found.
                while (Result.FormatChunk.ID[0].ToString().ToLower() != "f" ||
                        Result.FormatChunk.ID[1].ToString().ToLower() != "m" ||
                        Result.FormatChunk.ID[2].ToString().ToLower() != "t" ||
                        Result.FormatChunk.ID[3].ToString().ToLower() != " ")
                {
                    BS.Position += Result.FormatChunk.Length;
                    for (int i = 0; i < 4; i++)
                        Result.FormatChunk.ID[i] = (char)BS.GetBits(8);
                    Result.FormatChunk.Length = (uint)BS.GetBits(32);
                    Order.Change(ref Result.FormatChunk.Length);
                }

                Result.FormatCommon.wFormatTag = (ushort)BS.GetBits(16);
                Order.Change(ref Result.FormatCommon.wFormatTag);
                Result.FormatCommon.wChannels = (ushort)BS.GetBits(16);
                Order.Change(ref Result.FormatCommon.wChannels);
                Result.FormatCommon.dwSamplesPerSec = (uint)BS.GetBits(32);
                Order.Change(ref Result.FormatCommon.dwSamplesPerSec);
                Result.FormatCommon.dwAvgBytesPerSec = (uint)BS.GetBits(32);
                Order.Change(ref Result.FormatCommon.dwAvgBytesPerSec);
                Result.FormatCommon.wBlockAlign = (ushort)BS.GetBits(16);
                Order.Change(ref Result.FormatCommon.wBlockAlign);
                Result.FormatCommon.wBitsPerSample = (ushort)BS.GetBits(16);
                Order.Change(ref Result.FormatCommon.wBitsPerSample);

                // A length over 16 means extension bytes follow; they are read one at a time after
                // checking they fit in what remains of the stream.
                if (Result.FormatChunk.Length > 16)
                {
                    if (Result.FormatChunk.Length - 16 > BS.Length - BS.Position)
                        throw new Exception("неожиданный конец файла");
                    Result.ExtData = new byte[Result.FormatChunk.Length - 16];
                    string S = "";
                    for (int i = 16; i < Result.FormatChunk.Length; i++)
                    {
                        Result.ExtData[i - 16] = (byte)BS.GetBits(8);
                        S += Result.ExtData[i - 16].ToString("X2") + " ";
                    }
                    // Fewer than six extension bytes cannot reach the channel mask bytes
                    // ChannelAssign reads, so they are dropped.
                    if (Result.ExtData.Length < 6)
                        Result.ExtData = null;
                }

                // Chunks between fmt and data are skipped by their length; the data tag is matched
                // case-sensitively.
                while (!BS.Eof)
                {
                    Result.DataLength.ID = new char[4];
                    for (int i = 0; i < 4; i++)
                        Result.DataLength.ID[i] = (char)BS.GetBits(8);
                    Result.DataLength.Length = (uint)BS.GetBits(32);
                    Order.Change(ref Result.DataLength.Length);
                    if (Result.DataLength.ID[0] == 'd' &&
                        Result.DataLength.ID[1] == 'a' &&
                        Result.DataLength.ID[2] == 't' &&
                        Result.DataLength.ID[3] == 'a')
                        break;

                    BS.SkipBytes(Result.DataLength.Length);
                }

                // Eof is tested after the loop however it ended, so running out of stream raises
                // this exception.
                if (BS.Eof)
                    throw new Exception("неожиданный конец файла");

                // The position just past the data chunk header is the offset of the first audio
                // byte, where Load starts its units.
                Result.HeaderSize = (int)BS.Position;
                return Result;
            }

            /// <summary>
            /// Steps through the audio data in units of source_sample_value bytes, writing one
            /// record per unit and then a closing record with the end timestamp. Along the way it
            /// sets units_count, WAVInfo and duration. The input stream is always closed, and
            /// errors are logged to ewl instead of being thrown.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Load(FileStream bsr, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName)
            {
                BitStreamReader BS = new BitStreamReader(bsr);
                ulong ts = 0;
                long position = 0;
                long frame_order = 0;
                long Stop = bsr.Length;
                int sample_value = 1;
                int source_sample_value = 1;

                try
                {
                    WAVInfo = GetWAVHeader(BS);
                    // GetSourceAudioDataPayloadSize repeats this call, so any fallback warning is
                    // added to ewl twice.
                    WAVInfo.GetAudioDataPayloadSize(options, ref this.ewl);
                    source_sample_value = WAVInfo.GetSourceAudioDataPayloadSize(options, ref this.ewl);

                    position = WAVInfo.HeaderSize;

                    // A data chunk length is only 32 bits, so it bounds the scan only when the
                    // data after the header fits in 4 GiB − 1 bytes; larger files are scanned to
                    // their end. The final L operand makes the constant a long.
                    if (Stop - WAVInfo.HeaderSize <= 4 * 1024 * 1024 * 1024L - 1)
                        Stop = WAVInfo.DataLength.Length + WAVInfo.HeaderSize;

                    // Example: with HeaderSize 44, data length 10000 and unit size 3600, Stop is
                    // 10044. Units start at 44, 3644 and 7244, the last one 2800 bytes long.
                    // Position then reaches 10844, and the loop ends with units_count at 3.
                    while (position + 1 < Stop)
                    {
                        ts = CalculateTS(frame_order++);

                        // Only the last unit can be shorter, clipped to the bytes left before
                        // Stop; position still advances by the full unit size.
                        sample_value = (int)Math.Min(source_sample_value, Stop - position);
                        units_count++;

                        if (mom != null)
                        {
                            // Each record is 25 bytes, written little-endian by BinaryWriter: type
                            // bytes 0x10 and 0x00, the size, the file offset, then the timestamp
                            // twice, and a final zero byte. Each timestamp copy is one byte
                            // holding bits 32–39 followed by the low 32 bits.
                            mom.Write((byte)0x10);
                            mom.Write((byte)0x00);
                            mom.Write((uint)sample_value);
                            mom.Write((ulong)position);
                            mom.Write((byte)(ts >> 32));
                            mom.Write((uint)(ts & 0xFFFFFFFF));
                            mom.Write((byte)(ts >> 32));
                            mom.Write((uint)(ts & 0xFFFFFFFF));
                            mom.Write((byte)0x00);
                        }

                        // The text line mirrors the binary record, giving the timestamp in both
                        // decimal and hex.
                        if (momtxt != null)
                            momtxt.WriteLine("0x10_00 " +
                                             sample_value.ToString().PadLeft(13) + " " +
                                             position.ToString().PadLeft(20) + " " +
                                             ts.ToString().PadLeft(13) + " 0x" + ts.ToString("x8") + ":" + ts.ToString().PadLeft(13) + " 0x" + ts.ToString("x8") + " 0x00_00");

                        position += (uint)source_sample_value;

                        // frame_order has already been incremented, so a report goes out after
                        // every 4096th unit, giving the position in MiB on the same scale as
                        // MaxProgress.
                        if (progress != null && (frame_order & 0xFFF) == 0)
                        {
                            bool abort;
                            progress(((int)(position >> 20)), out abort, ewl); // 1 МБ
                            ewl = new ErrorWarningList();
                            // Aborting returns at once: the finally block still closes the input,
                            // but no closing record is written and duration stays zero.
                            if (abort)
                                return;
                        }
                        // Pumps the Windows Forms message queue once per unit, so the UI keeps
                        // responding during a long scan.
                        Application.DoEvents();
                    }
                }
                catch (UeofException ex)
                {
                    // An unexpected end of stream is logged with the flag false and any other
                    // exception with true. Either way, the closing record is still written for the
                    // units already emitted.
                    this.ewl.Add(new ExceptionLogItem(false, ex));
                }
                catch (Exception ex)
                {
                    this.ewl.Add(new ExceptionLogItem(true, ex));
                }
                finally
                {
                    // This closes the caller's FileStream, so the Wav's InFile cannot be used
                    // after Load.
                    bsr.Close();
                }

                if (progress != null)
                {
                    bool abort;
                    // A final report with value 0 passes on the warnings gathered since the last
                    // periodic report.
                    progress(0, out abort, ewl);
                    ewl = new ErrorWarningList();
                    if (abort)
                        return;
                }
                Application.DoEvents();

                // The end timestamp is the one the next unit would have had; with three units that
                // is 3 × 450 + 131070 = 132420.
                ts = CalculateTS(frame_order);

                // A short last unit pulls the end back in proportion; in the example above, (3600
                // − 2800) × 450 / 3600 = 100, giving 132320.
                if (sample_value != source_sample_value)
                    ts -= (ulong)((source_sample_value - sample_value) * FrameRateMultiplier / (source_sample_value * FrameRateDivisor));
                // Subtracting the offset and multiplying by 1000/9 converts 90 kHz ticks to 100 ns
                // TimeSpan ticks: (132320 − 131070) × 1000 / 9 = 138888 ticks, about 13.89 ms,
                // which matches 10000 bytes at 3600 bytes per 5 ms.
                duration = new TimeSpan((long)((ts - 131070) * 1000) / 9);

                if (mom != null)
                {
                    // Closing record: type 0x20, with zero size, offset and first timestamp, and
                    // the end timestamp in the second timestamp slot; it uses the same 25-byte
                    // layout as the unit records.
                    mom.Write((byte)0x20);
                    mom.Write((byte)0x00);
                    mom.Write((uint)0);
                    mom.Write((ulong)0);
                    mom.Write((byte)0x00);
                    mom.Write((uint)0);
                    mom.Write((byte)(ts >> 32));
                    mom.Write((uint)ts);
                    mom.Write((byte)0x00);
                }

                // Text form of the closing record, with zeros in the first three columns and the
                // end timestamp last.
                if (momtxt != null)
                    momtxt.WriteLine("0x20_00 " +
                                     0.ToString().PadLeft(13) + " " +
                                     0.ToString().PadLeft(20) + " " +
                                     0.ToString().PadLeft(13) + " 0x" + 0.ToString("x8") + ":" + ts.ToString().PadLeft(13) + " 0x" + ts.ToString("x8") + " 0x00_00");
            }

            #endregion
        }

        #endregion
    }
}
