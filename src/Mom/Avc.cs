/*
 * Builds frame index maps for an H.264 elementary stream. CreateMaps chooses the output base path,
 * opens the optional .mom binary map and .mom.txt text map, and passes the input stream to
 * video_sequence.Load, which does all parsing and record writing; afterwards CreateMaps closes the
 * writers and may print a .mes summary from the fields Load filled in. Inside Load, GOPsMaker cuts
 * the bytes into access units at 00 00 00 01 09 markers, splits each into NAL units, and returns
 * one GOP at a time as frame_info records, a new GOP beginning at each unit that holds a sequence
 * parameter set. Each record carries decode and display indices where a frame with pic_struct 0
 * counts 2 and a single field 1; CalculateTS turns them into 90 kHz DTS and PTS values, written as
 * 25-byte records after a 7-byte header. Checks are logged into an ErrorWarningList that goes to
 * the progress callback once per GOP, with progress measured in MiB like MaxProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Muxer.Utils;
using Muxer.Mom;

namespace Muxer.Mom
{
    /// <summary>
    /// Keeps the input stream open from construction until CreateMaps closes it, so one instance
    /// serves one CreateMaps call; MaxProgress reads the stream length and so has to be called
    /// while the stream is still open.
    /// </summary>
    public class Avc : MediaFile
    {
        /// <summary>
        /// Adapter handed to video_sequence as its progress delegate. abort is cleared first, so
        /// with no callback set the answer is always "continue"; otherwise value, abort and the
        /// warning list go straight to the progress callback, and Load checks the abort answer
        /// after each GOP.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnProgress(int value, out bool abort, ErrorWarningList ewl)
        {
            abort = false;
            if (progress != null)
                progress(value, out abort, ewl);
        }

        /// <summary>
        /// Read-only input behind a 64 KiB buffer, opened with FileShare.Read so other readers can
        /// open the file too. GOPsMaker reads it one byte at a time, and Load closes it in its
        /// finally block.
        /// </summary>
        protected BufferedStream InFile;
        /// <summary>
        /// True after mapping when Load moved already written DTS values back by one frame because
        /// it found B-pyramid reordering.
        /// </summary>
        public bool BPyramidesDTSShifted;

        /// <summary>
        /// Input length in whole MiB, from shifting the byte count right by 20. Load reports
        /// progress as the stream position shifted the same way, so both share one scale; a
        /// 1,572,864,000-byte file gives 1500.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MaxProgress()
        {
            return (int)(InFile.Length >> 20);
        }

        /// <summary>
        /// The input is opened here, after the base constructor has run, so a missing or locked
        /// file throws from the constructor rather than from CreateMaps.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Avc(string FileName)
            : base(FileName)
        {
            InFile = new BufferedStream(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read), 65536);
        }

        /// <summary>
        /// Runs the mapping for one file in a fixed order: choose the base path, open the requested
        /// writers, load SPI data, let video_sequence.Load parse and write, close everything, then
        /// write the .mes summary. The .mes branch reads fields of vs after Load returns, so it
        /// shows whatever Load reached, even when Load stopped on an exception it logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
        {
            // Every output shares this base path and differs only in suffix: .mom, .mom.txt, .mes,
            // and the .tmp file Load creates. Without the MES manager the outputs sit next to the
            // input file.
            string FileBase = FileName;
            if (UseMESManager)
            {
                // A null directory keeps whatever TempDir the manager already holds.
                if (MESManagerDir != null)
                    MESManager.MESManager.TempDir = MESManagerDir;

                // Outputs go to TempDir\xx\name, where name is what GetHashFileName returns for
                // the input and xx its first two characters; a returned name ab12cd gives the base
                // TempDir\ab\ab12cd. Substring(0, 2) needs a name of at least two characters.
                string Hash = MESManager.MESManager.GetHashFileName(FileName);
                string SubFolder = Hash.Substring(0, 2);
                // CreateDirectory returns without error when the folder already exists, so
                // repeated runs reuse it.
                Directory.CreateDirectory(MESManager.MESManager.TempDir + "\\" + SubFolder);
                FileBase = MESManager.MESManager.TempDir + "\\" + SubFolder + "\\" + Hash;
            }

            // vs holds every parse result that the .mes summary prints. Its progress delegate must
            // be set before Load, which calls it after each GOP and once at the end.
            video_sequence vs;
            vs = new video_sequence();
            vs.progress = OnProgress;

            // Writers for outputs that are not requested stay null; Load treats a null writer as
            // "skip this output", and the close calls below are guarded by the same option flags.
            FileStream mom = null;
            BinaryWriter momout = null;
            FileStream momtxt = null;
            StreamWriter momtxtout = null;
            SpiReader spi = null;

            // The binary map begins with a 7-byte header: BinaryWriter writes each char as one
            // UTF-8 byte, giving the ASCII text mom0200. Load depends on this size, because its
            // DTS rewrite places the first record at byte 7.
            if (options.OutputFilesOptions.Mom)
            {
                mom = new FileStream(FileBase + ".mom", FileMode.Create, FileAccess.Write, FileShare.Read);
                momout = new BinaryWriter(new BufferedStream(mom, 65536));

                momout.Write('m');
                momout.Write('o');
                momout.Write('m');
                momout.Write('0');
                momout.Write('2');
                momout.Write('0');
                momout.Write('0');
            }

            if (options.OutputFilesOptions.MomTxt)
            {
                // Only the column header is written here. Load writes the identical header when it
                // seeks back to offset 0 to rewrite the table with shifted DTS values, so both
                // strings must keep the same length for the rewritten rows to line up.
                momtxt = new FileStream(FileBase + ".mom.txt", FileMode.Create, FileAccess.Write, FileShare.Read);
                momtxtout = new StreamWriter(new BufferedStream(momtxt, 65536));
                momtxtout.WriteLine("Size         Offset                     DTS           DTS SubTC              PTS           PTS SubTC EOS");
            }
            // spi may be null; Load then skips every SPI timing correction, and the .mes summary
            // prints No for the SPI line.
            spi = SpiReader.TestSpiExistAndLoadIfIs(FileName);

            // FileBase has to be set before Load, which builds its .tmp path from it.
            vs.FileBase = FileBase;
            // Load reads InFile to its end, or until the callback cancels or an exception is
            // logged, and closes it in its own finally block.
            vs.Load(InFile, momout, momtxtout, options, FileName, spi);


            // Load has already closed this stream; calling Close on a closed stream has no further
            // effect.
            InFile.Close();

            // Closing the BinaryWriter flushes its BufferedStream into the FileStream; the
            // FileStream is then closed directly as well.
            if (options.OutputFilesOptions.Mom)
            {
                momout.Close(); mom.Close();
            }

            if (options.OutputFilesOptions.MomTxt)
            {
                momtxtout.Close(); momtxt.Close();
            }

            // The summary only reads fields of vs; nothing here changes the maps already written.
            if (options.OutputFilesOptions.Mes)
            {
                using (StreamWriter meswr = new StreamWriter(FileBase + ".mes"))
                {
                    meswr.WriteLine("MUXER STREAM SIGNATURE FILE");
                    meswr.WriteLine("");
                    meswr.WriteLine("");
                    // The SPI type is printed as its integer value.
                    meswr.WriteLine("Duration Track from SPI: " + (spi == null ? "No" : ((int)spi.Type).ToString()));
                    // Load clears can_be_primary for the progressive 480- and 576-line sizes;
                    // can_be_secondary is not changed anywhere in video_sequence.
                    meswr.WriteLine("SPI information allows to be used as Primary:                        " + (vs.can_be_primary ? "Yes" : "No"));
                    meswr.WriteLine("SPI information allows to be used as Secondary :                     " + (vs.can_be_secondary ? "Yes" : "No"));

                    // GOP_count counts GOPs returned by GOPsMaker, and units_count the access
                    // units in them.
                    meswr.WriteLine("GOPs Count:             " + vs.GOP_count.ToString());
                    meswr.WriteLine("Fields or Frames Count: " + vs.units_count.ToString());

                    // These are codes, not measured values: video format and frame rate are small
                    // integers chosen in Load, and aspect ration is 2 or 3. The matching flags
                    // turn false when Load had to store a fallback code.
                    meswr.WriteLine("Video Format:            " + vs.video_format.ToString());
                    meswr.WriteLine("Frame Rate:              " + vs.frame_rate.ToString());
                    meswr.WriteLine("Aspect Ration:           " + vs.aspect_ration.ToString());
                    meswr.WriteLine("Video format correct:    " + (vs.video_format_correct ? "Yes" : "No"));
                    meswr.WriteLine("Frame rate correct:      " + (vs.frame_rate_correct ? "Yes" : "No"));
                    meswr.WriteLine("Aspect ration correct:   " + (vs.aspect_ration_correct ? "Yes" : "No"));

                    meswr.WriteLine("Width:                   " + vs.width.ToString());
                    meswr.WriteLine("Height:                  " + vs.height.ToString());
                    meswr.WriteLine("Progressive:             " + (vs.progressive ? "Yes" : "No"));
                    // Load sets duration only when it reaches the end of the stream; it stays zero
                    // when Load stopped on an exception or a cancel. The fallback then estimates
                    // it from units_count and the frame-rate code, which indexes the table
                    // directly: codes 1 to 8 select 23.976 to 60, while codes 9 and 10 fall past
                    // the nine entries, throw, and leave duration at zero through the empty catch.
                    if (vs.duration.TotalMilliseconds == 0)
                    {
                        try
                        {
                            double freq = (new double[] { 23, 23.976, 24, 25, 29.97, 30, 50, 59.94, 60 })[vs.frame_rate];
                            // The quotient is truncated to whole seconds before it is scaled to 90
                            // kHz. Example: 250 units at code 3 (25) give 10 s, then 900000 ticks,
                            // and 900000 × 1000 / 9 = 100,000,000 TimeSpan ticks, which is 10
                            // seconds.
                            Int64 ticks = (Int64)(vs.units_count / freq) * 90000;
                            vs.duration = new TimeSpan((ticks * 1000) / 9);
                        }
                        catch
                        {

                        }
                    }
                    meswr.WriteLine("Duration:                " + TimeSpanConverter.ToString(vs.duration));

                    // start_time prints through TimeWithFrames.ToString, so each part shows as two
                    // hex digits.
                    meswr.WriteLine("Start Time:              " + vs.start_time.ToString());

                    // Profile and Level are printed as two hex digits: profile_idc 100 appears as
                    // 64 and level_idc 41 as 29.
                    meswr.WriteLine("Profile:                 " + vs.Profile.ToString("X2"));
                    meswr.WriteLine("Level:                   " + vs.Level.ToString("X2"));

                    meswr.WriteLine("Sequence End:            " + (vs.sequence_end ? "Yes" : "No"));

                    // Bit rate and CPB size come from the first GOP's SPS through
                    // GetBitRateAndCpbSize. Their flags are false when Load found them above
                    // 40,000,000 and 30,000,000.
                    meswr.WriteLine("Bit Rate Scale:          " + vs.bit_rate_scale.ToString());
                    meswr.WriteLine("Max Bit Rate:            " + vs.bit_rate.ToString());
                    meswr.WriteLine("Max Bit Rate Correct:    " + (vs.bit_rate_is_correct ? "Yes" : "No"));
                    meswr.WriteLine("CPB Size Scale:          " + vs.cpb_size_scale.ToString());
                    meswr.WriteLine("CPB Size:                " + vs.cpb_size.ToString());
                    meswr.WriteLine("CPB Size Correct:        " + (vs.cpb_size_is_correct ? "Yes" : "No"));

                    // Counts access units of the largest GOP. The flag drops when any GOP broke
                    // the length limit Load picks from video format, frame rate and bit rate, or
                    // when format and rate formed an invalid pair for formats other than 3 and 7.
                    meswr.WriteLine("Max Fields in GOP:       " + vs.max_numbers_of_fields_in_GOP.ToString());
                    meswr.WriteLine("Max Fields in GOP Correct:" + (vs.max_numbers_of_fields_in_GOP_correct ? "Yes" : "No"));

                    // A double because Load counts B field pictures as half a B frame; the flag
                    // drops when any anchor is followed by more than 3.
                    meswr.WriteLine("Max Number of B Before I and P:    " + vs.max_numbers_of_B_frames_between_I_and_P.ToString());
                    meswr.WriteLine("Max Number of B Before I and P Is Correct:   " + (vs.max_numbers_of_B_frames_between_I_and_P_is_correct ? "Yes" : "No"));

                    // Yes when the B-pyramid rewrite moved earlier DTS values back by one frame.
                    meswr.WriteLine("B-Pyramides detected and DTS Shifted: " + (vs.BPyramidesDTSShifted ? "Yes" : "No"));

                    meswr.WriteLine("");
                    // These raw SPS and VUI fields are copied from the first GOP only; later GOPs
                    // are compared for some of them but never overwrite them.
                    meswr.WriteLine("Chroma Format IDC :" + vs.chroma_format_idc.ToString());
                    meswr.WriteLine("Pic Width In Mbs Minus1 :" + vs.pic_width_in_mbs_minus1.ToString());
                    meswr.WriteLine("Pic Height In Map Units Minus1 :" + vs.pic_height_in_map_units_minus1.ToString());
                    meswr.WriteLine("Frame Cropping Flag :" + (vs.frame_cropping_flag ? "Yes" : "No"));
                    meswr.WriteLine("Frame Crop Left Offset :" + vs.frame_crop_left_offset.ToString());
                    meswr.WriteLine("Frame Crop Right Offset :" + vs.frame_crop_right_offset.ToString());
                    meswr.WriteLine("Frame Crop Top Offset :" + vs.frame_crop_top_offset.ToString());
                    meswr.WriteLine("Frame Crop Bottom Offset :" + vs.frame_crop_bottom_offset.ToString());
                    meswr.WriteLine("");
                    meswr.WriteLine("Frame MBs Only Flag :" + (vs.frame_mbs_only_flag ? "Yes" : "No"));
                    meswr.WriteLine("MB Adaptive Frame Field Flag :" + (vs.mb_adaptive_frame_field_flag ? "Yes" : "No"));
                    meswr.WriteLine("Pic Struct :" + vs.pic_struct.ToString());
                    meswr.WriteLine("Aspect Ratio IDC :" + vs.aspect_ratio_idc.ToString());
                    meswr.WriteLine("SAR Width :" + vs.sar_width.ToString());
                    meswr.WriteLine("SAR Height :" + vs.sar_height.ToString());
                    meswr.WriteLine("");

                    meswr.WriteLine("Entropy Coding Mode Flag :" + (vs.entropy_coding_mode_flag ? "Yes" : "No"));
                    meswr.WriteLine("Constraint Set 0 Flag :" + (vs.constraint_set0_flag ? "Yes" : "No"));
                    meswr.WriteLine("Constraint Set 1 Flag :" + (vs.constraint_set1_flag ? "Yes" : "No"));
                    meswr.WriteLine("Constraint Set 2 Flag :" + (vs.constraint_set2_flag ? "Yes" : "No"));
                    meswr.WriteLine("Constraint Set 3 Flag :" + (vs.constraint_set3_flag ? "Yes" : "No"));
                    meswr.WriteLine("Timing Info Present Flag :" + (vs.timing_info_present_flag ? "Yes" : "No"));
                    meswr.WriteLine("Num Units In Tick :" + vs.num_units_in_tick.ToString());
                    meswr.WriteLine("Time Scale :" + vs.time_scale.ToString());
                    meswr.WriteLine("Fixed Frame Rate Flag :" + (vs.fixed_frame_rate_flag ? "Yes" : "No"));
                    meswr.WriteLine("Colour Description Present Flag :" + (vs.colour_description_present_flag ? "Yes" : "No"));
                    meswr.WriteLine("Colour Primaries :" + vs.colour_primaries.ToString());
                    meswr.WriteLine("Transfer Characteristics :" + vs.transfer_characteristics.ToString());
                    meswr.WriteLine("Matrix Coefficients :" + vs.matrix_coefficients.ToString());

                    meswr.Close();

                    // Copied here, inside the .mes branch, so the Avc field is only updated when a
                    // .mes file is requested.
                    BPyramidesDTSShifted = vs.BPyramidesDTSShifted;
                }
            }


        }

        /// <summary>
        /// Parse state and results for one stream. The nested rbsp classes decode parameter sets,
        /// SEI messages and slice headers from NAL units, GOPsMaker turns the byte stream into
        /// frame_info arrays, and Load walks those arrays once, writing the maps and filling the
        /// public fields. Counters such as units_count and GOP_count only grow, so a second Load on
        /// the same instance would add to the first run's totals.
        /// </summary>
        private class video_sequence
        {
            public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);

            /// <summary>
            /// Warnings gathered since the last progress report. Load passes the list to the
            /// callback and then replaces it with a new one, so each warning is reported once; with
            /// no callback set the list is never replaced or handed out.
            /// </summary>
            protected ErrorWarningList ewl = new ErrorWarningList();
            public OnProgressDelegate progress;

            /// <summary>
            /// Turns an index on the d_index/p_index scale into a 90 kHz timestamp: subtract the
            /// first frame's p_index, multiply by FrameRateMultiplier / FrameRateDivisor, add
            /// 131070 and truncate. With num_units_in_tick 1 and time_scale 50 one index unit is
            /// 1800 ticks, so an index 4 above the first frame gives 131070 + 7200 = 138270.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            UInt64 CalculateTS(long frame_order)
            {
                return (UInt64)((frame_order - first_frame_order_length) * ((double)FrameRateMultiplier / FrameRateDivisor) + 131070);
            }
            /// <summary>
            /// Same conversion with the index moved back by shiftFrames units first. Load passes 2
            /// once the B-pyramid shift is active; in the example above that is 3600 ticks earlier,
            /// the length of one frame with pic_struct 0.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            UInt64 CalculateTS(long frame_order, long shiftFrames)
            {
                return (UInt64)((frame_order - first_frame_order_length - shiftFrames) * ((double)FrameRateMultiplier / FrameRateDivisor) + 131070);
            }
            /// <summary>
            /// Duration of multi index units in 90 kHz ticks, rounded to the nearest tick. For
            /// num_units_in_tick 1001 and time_scale 60000, GetOneFrameLen(2) = round(90,090,000 ×
            /// 2 / 60000) = 3003.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            UInt64 GetOneFrameLen(int multi)
            {
                return (UInt64)Math.Round(FrameRateMultiplier * (double)multi / FrameRateDivisor);
            }

            /// <summary>
            /// Both start true; Load clears can_be_primary for the progressive 480- and 576-line
            /// sizes.
            /// </summary>
            public bool can_be_primary = true;
            public bool can_be_secondary = true;
            /// <summary>
            /// Running total of access units across all GOPs; the .mes duration fallback divides it
            /// by the frame rate.
            /// </summary>
            public Int64 units_count;
            /// <summary>
            /// GOPs received from GOPsMaker, counted before each is processed.
            /// </summary>
            public Int64 GOP_count;
            /// <summary>
            /// Code chosen from the coded picture size and scan type of the first SPS; when the
            /// size has no exact match a fallback code is stored and the flag is cleared.
            /// </summary>
            public int video_format;
            public bool video_format_correct = true;
            /// <summary>
            /// Code 1 to 10 from time_scale / (2 × num_units_in_tick); an unmatched rate stores 1
            /// and clears the flag.
            /// </summary>
            public int frame_rate;
            public bool frame_rate_correct = true;
            /// <summary>
            /// 2 or 3, chosen from aspect_ratio_idc and the video format.
            /// </summary>
            public int aspect_ration;
            public bool aspect_ration_correct = true;
            public bool entropy_coding_mode_flag = false;
            public bool constraint_set0_flag = false;
            public bool constraint_set1_flag = false;
            public bool constraint_set2_flag = false;
            public bool constraint_set3_flag = false;
            public bool timing_info_present_flag = false;
            public UInt32 num_units_in_tick = 0;
            public UInt32 time_scale = 0;
            public bool fixed_frame_rate_flag = false;
            public bool colour_description_present_flag = false;
            public Byte colour_primaries = 0;
            public Byte transfer_characteristics = 0;
            public Byte matrix_coefficients = 0;
            public int width;
            public int height;
            public bool progressive;
            /// <summary>
            /// Access units in the largest GOP, with its validity flag.
            /// </summary>
            public int max_numbers_of_fields_in_GOP;
            public bool max_numbers_of_fields_in_GOP_correct = true;
            /// <summary>
            /// Largest b_after_count seen; fractional when field pictures are involved.
            /// </summary>
            public double max_numbers_of_B_frames_between_I_and_P;
            public bool max_numbers_of_B_frames_between_I_and_P_is_correct = true;
            /// <summary>
            /// Set once the B-pyramid check has rewritten earlier DTS values; from then on each new
            /// DTS is computed one frame earlier.
            /// </summary>
            public bool BPyramidesDTSShifted;

            /// <summary>
            /// Zero until the rewrite sets it to GetOneFrameLen(2); the DTS formula in Load
            /// switches form on whether it is positive.
            /// </summary>
            private UInt64 twoFrameShift;

            /// <summary>
            /// DTSArr keeps the DTS of the first 5000 access units, the only records the rewrite
            /// can reach. MTxtArr keeps their text rows for rewriting the .mom.txt table.
            /// </summary>
            public UInt64[] DTSArr = new UInt64[0];
            public MOMTxtItem[] MTxtArr = new MOMTxtItem[0];

            /// <summary>
            /// True when the last access unit of the stream ends with NAL type 10 or 11.
            /// </summary>
            public bool sequence_end;
            /// <summary>
            /// End of the last displayed picture minus the first PTS, set at the end of Load.
            /// </summary>
            public TimeSpan duration;

            /// <summary>
            /// Bit rate and CPB size of the first GOP as GetBitRateAndCpbSize expands them, plus
            /// the scale values it returns.
            /// </summary>
            public Byte bit_rate_scale;
            public UInt64 bit_rate;
            public bool bit_rate_is_correct = true;
            public Byte cpb_size_scale;
            public UInt64 cpb_size;
            public bool cpb_size_is_correct = true;

            /// <summary>
            /// Raw SPS fields of the first GOP, kept for the .mes summary.
            /// </summary>
            public UInt64 chroma_format_idc;
            public UInt64 pic_width_in_mbs_minus1;
            public UInt64 pic_height_in_map_units_minus1;
            public bool frame_mbs_only_flag;
            public bool mb_adaptive_frame_field_flag;
            public Byte pic_struct;
            public int aspect_ratio_idc;
            public int sar_width;
            public int sar_height;
            public bool frame_cropping_flag;
            public UInt64 frame_crop_left_offset;
            public UInt64 frame_crop_right_offset;
            public UInt64 frame_crop_top_offset;
            public UInt64 frame_crop_bottom_offset;

            /// <summary>
            /// Clock time from a picture timing SEI. The empty constructor leaves every part 0,
            /// which frame_info.time returns when no timestamp exists.
            /// </summary>
            public class TimeWithFrames
            {
                private Byte _hours;
                private Byte _minutes;
                private Byte _seconds;
                private Byte _frames;
                public Byte hours { get { return _hours; } set { _hours = value; } }
                public Byte minutes { get { return _minutes; } set { _minutes = value; } }
                public Byte seconds { get { return _seconds; } set { _seconds = value; } }
                public Byte frames { get { return _frames; } set { _frames = value; } }
                public TimeWithFrames()
                {
                }
                public TimeWithFrames(Byte hours, Byte minutes, Byte seconds, Byte frames)
                {
                    this.hours = hours;
                    this.minutes = minutes;
                    this.seconds = seconds;
                    this.frames = frames;
                }

                /// <summary>
                /// Uses X2, so each part is two hexadecimal digits: 10 seconds prints as 0A and 59
                /// as 3B.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public override string ToString()
                {
                    return hours.ToString("X2") + "." + minutes.ToString("X2") + "." + seconds.ToString("X2") + "." + frames.ToString("X2");
                }
            };

            /// <summary>
            /// Base path for the .tmp file Load creates; CreateMaps sets it before calling Load.
            /// </summary>
            public string FileBase;
            /// <summary>
            /// Multiplier is num_units_in_tick × 90000 and divisor is time_scale, both from the
            /// first GOP's VUI; their ratio is the number of 90 kHz ticks per index unit. Both stay
            /// 0 until the first GOP is processed.
            /// </summary>
            private Int64 FrameRateMultiplier, FrameRateDivisor;
            /// <summary>
            /// profile_idc and level_idc of the first GOP's SPS.
            /// </summary>
            public Byte Profile, Level;
            /// <summary>
            /// Replaced by the first frame's clock time in Load; stays all zeros when that frame
            /// carries no picture timing timestamp.
            /// </summary>
            public TimeWithFrames start_time = new TimeWithFrames();

            #region NAL Unit Class

            /// <summary>
            /// One NAL unit cut out of an access unit, still beginning with its 3- or 4-byte start
            /// code. The constructor reads the header byte and builds a bit reader over the rest
            /// with emulation prevention bytes removed. Every rbsp parser built from the same unit
            /// reads from this one bitReader, so nested parsers continue where the outer one
            /// stopped.
            /// </summary>
            public class nal_unit
            {
                public byte nal_ref_idc;
                public byte nal_unit_type;
                public byte before0count;
                public BitArrayReader bitReader;
                /// <summary>
                /// Copies from startIndex on, dropping each 03 byte whose two predecessors in the
                /// input are 00. The test reads the input array, so 00 00 03 00 00 03 loses both 03
                /// bytes. startIndex is at least 4, so i - 2 stays in range. Example: payload bytes
                /// 41 00 00 03 01 become 41 00 00 01. The result is allocated at full input size
                /// and shrunk to the bytes kept.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                byte[] Clear003(byte[] inArray, int startIndex)
                {
                    byte[] ret = new byte[inArray.Length];
                    int j = 0;
                    for (int i = startIndex; i < inArray.Length; i++)
                    {
                        if (!(inArray[i] == 3 && inArray[i - 1] == 0 && inArray[i - 2] == 0))
                            ret[j++] = inArray[i];
                    }
                    Array.Resize(ref ret, j);
                    return ret;
                }
                /// <summary>
                /// inArray[2] == 1 means a 3-byte start code with the header at index 3; otherwise
                /// a 4-byte code with the header at 4, and before0count is 2 or 3 accordingly. For
                /// header byte 0x65, nal_ref_idc = (0x65 &gt;&gt; 5) &amp; 3 = 3 and nal_unit_type
                /// = 0x65 &amp; 0x1F = 5; header byte 0x09 gives type 9. The array needs at least
                /// index + 1 bytes.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public nal_unit(byte[] inArray)
                {
                    int index = inArray[2] == 1 ? 3 : 4;
                    before0count = (byte)(index - 1);
                    nal_ref_idc = (byte)((inArray[index] >> 5) & 0x3);
                    nal_unit_type = (byte)(inArray[index] & 0x1F);
                    bitReader = new BitArrayReader(Clear003(inArray, index + 1));
                }
            };

            #endregion

            #region Rbsp slices

            /// <summary>
            /// Base for parsers that need only the NAL unit. The unit constructor calls the virtual
            /// Load, so a derived Load runs before the derived constructor's body; values must be
            /// set in Load, not in those bodies. Field initializers of derived classes still run
            /// before Load.
            /// </summary>
            public abstract class rbsp
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                public rbsp()
                {
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                public rbsp(nal_unit unit)
                {
                    Load(unit);
                }
                public abstract void Load(nal_unit unit);
            };

            /// <summary>
            /// Load treats primary_pic_type 0, 1 and 2 as I, P and B; values below 2 mark an anchor
            /// picture for the B counts.
            /// </summary>
            class access_unit_delimiter_rbsp : rbsp
            {
                public Byte primary_pic_type;
                [MethodImpl(MethodImplOptions.NoInlining)]
                public access_unit_delimiter_rbsp(nal_unit unit)
                    : base(unit)
                {
                }
                /// <summary>
                /// Builds a delimiter from a known type without reading bits; used when an access
                /// unit has slices but no delimiter NAL.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public access_unit_delimiter_rbsp(Byte primary_pic_type)
                {
                    this.primary_pic_type = primary_pic_type;
                }
                /// <summary>
                /// Reads the top three bits of the first payload byte, the same bits GOPsMaker
                /// reads directly from the buffer as frameType.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit)
                {
                    primary_pic_type = (byte)unit.bitReader.GetBits(3);
                }
            };

            /// <summary>
            /// Sequence parameter set parser; it also supplies the VUI and, through
            /// GetBitRateAndCpbSize, the bit rate and CPB size checked in Load.
            /// </summary>
            class seq_parameter_set_rbsp : rbsp
            {
                public byte profile_idc;
                public bool constraint_set0_flag;
                public bool constraint_set1_flag;
                public bool constraint_set2_flag;
                public bool constraint_set3_flag;
                public byte level_idc;
                public UInt64 seq_parameter_set_id;
                public UInt64 chroma_format_idc;
                public bool residual_colour_transform_flag;
                public UInt64 bit_depth_luma_minus8;
                public UInt64 bit_depth_chroma_minus8;
                public bool qpprime_y_zero_transform_bypass_flag;
                public bool seq_scaling_matrix_present_flag;
                public UInt64 log2_max_frame_num_minus4;
                public UInt64 pic_order_cnt_type;
                public UInt64 log2_max_pic_order_cnt_lsb_minus4;
                public bool delta_pic_order_always_zero_flag;
                public Int64 offset_for_non_ref_pic;
                public Int64 offset_for_top_to_bottom_field;
                public UInt64 num_ref_frames_in_pic_order_cnt_cycle;
                public UInt64 num_ref_frames;
                public bool gaps_in_frame_num_value_allowed_flag;
                public UInt64 pic_width_in_mbs_minus1;
                public UInt64 pic_height_in_map_units_minus1;
                public bool frame_mbs_only_flag;
                public bool mb_adaptive_frame_field_flag;
                public bool direct_8x8_inference_flag;
                public bool frame_cropping_flag;
                public UInt64 frame_crop_left_offset;
                public UInt64 frame_crop_right_offset;
                public UInt64 frame_crop_top_offset;
                public UInt64 frame_crop_bottom_offset;
                public bool vui_parameters_present_flag;
                public vui_parameters vui_parameter;

                #region Functions get bit rate and CPB size

                /// <summary>
                /// Per-level bit rate limit looked up by level_idc and multiplied by cpbBrNalFactor
                /// in GetHRDParameters. level_idc 11 returns the smaller value when
                /// constraint_set3_flag is set; any level not listed gets the largest entry.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public UInt64 MaxBR()
                {
                    switch (level_idc)
                    {
                        case 10: return 64;
                        case 11: return constraint_set3_flag ? (UInt64)128 : (UInt64)192;
                        case 12: return 384;
                        case 13: return 768;
                        case 20: return 2000;
                        case 21: return 4000;
                        case 22: return 4000;
                        case 30: return 10000;
                        case 31: return 14000;
                        case 32: return 20000;
                        case 40: return 20000;
                        case 41: return 50000;
                        case 42: return 50000;
                        case 50: return 135000;
                        case 51: return 240000;
                        default: return 240000;
                    }
                }

                /// <summary>
                /// Per-level CPB size limit, looked up and scaled the same way as MaxBR, with the
                /// same special case for level_idc 11 and the same fallback for unlisted levels.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public UInt64 MaxCPB()
                {
                    switch (level_idc)
                    {
                        case 10: return 175;
                        case 11: return constraint_set3_flag ? (UInt64)350 : (UInt64)500;
                        case 12: return 1000;
                        case 13: return 2000;
                        case 20: return 2000;
                        case 21: return 4000;
                        case 22: return 4000;
                        case 30: return 10000;
                        case 31: return 14000;
                        case 32: return 20000;
                        case 40: return 25000;
                        case 41: return 62500;
                        case 42: return 62500;
                        case 50: return 135000;
                        case 51: return 240000;
                        default: return 240000;
                    }
                }

                /// <summary>
                /// Multiplier applied to both level tables; profiles not listed use 1200.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public UInt64 cpbBrNalFactor()
                {
                    switch (profile_idc)
                    {
                        case 100: return 1500; //High profile
                        case 110: return 3600; //High10 profile
                        case 122: return 4800; //High4:2:2 
                        case 144: return 4800; //High4:4:4
                        default: return 1200;
                    }
                }

                /// <summary>
                /// Derives HRD values when the SPS has no NAL HRD. Products are capped at
                /// 40,000,000 and 30,000,000 and shifted right by 6 and 4, which
                /// GetBitRateAndCpbSize shifts back. Example, profile 100 and level 41: 1500 ×
                /// 50000 = 75,000,000, capped to 40,000,000, &gt;&gt; 6 gives 625000 = 78125 × 2^3,
                /// so bit_rate_scale 3 and value 78124; CPB 1500 × 62500 is capped to 30,000,000,
                /// &gt;&gt; 4 gives 1,875,000 = 234375 × 2^3, so scale 3 and value 234374.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public void GetHRDParameters(out Byte bit_rate_scale, out Byte cpb_size_scale, out UInt64 bit_rate_value_minus1, out UInt64 cpb_size_value_minus1, out UInt64 initial_cpb_removal_delay)
                {
                    
                    bit_rate_value_minus1 = cpbBrNalFactor() * MaxBR();
                    if (bit_rate_value_minus1 > 40000000)
                        bit_rate_value_minus1 = 40000000;
                    bit_rate_value_minus1 >>= 6;

                    cpb_size_value_minus1 = cpbBrNalFactor() * MaxCPB();
                    if (cpb_size_value_minus1 > 30000000)
                        cpb_size_value_minus1 = 30000000;
                    cpb_size_value_minus1 >>= 4;

                    // Uses the capped sizes before the scales are split off: 90000 × CPB size /
                    // bit rate, the fill time in 90 kHz ticks. In the example, 90000 × 30,000,000
                    // / 40,000,000 = 67500. The divisor is never zero, since the smallest bit rate
                    // value after the shift is 1200.
                    initial_cpb_removal_delay = (90000 * (cpb_size_value_minus1 << 4)) / (bit_rate_value_minus1 << 6);

                    // Moves trailing zero bits into the scale so that value << scale restores the
                    // number; the inputs are never zero, so both loops end. The final decrement
                    // stores the value in minus-one form, the form the HRD syntax uses.
                    for (bit_rate_scale = 0; (bit_rate_value_minus1 & 0x01) == 0; bit_rate_scale++)
                        bit_rate_value_minus1 >>= 1;
                    bit_rate_value_minus1--;

                    for (cpb_size_scale = 0; (cpb_size_value_minus1 & 0x01) == 0; cpb_size_scale++)
                        cpb_size_value_minus1 >>= 1;
                    cpb_size_value_minus1--;
                }

                /// <summary>
                /// Prefers the first NAL HRD entry of the SPS, otherwise the values from
                /// GetHRDParameters; VCL HRD entries are not consulted. Both paths yield
                /// value_minus1 and scale, expanded as (v + 1) &lt;&lt; (6 + scale) for the bit
                /// rate and (v + 1) &lt;&lt; (4 + scale) for the CPB; the GetHRDParameters example
                /// gives 78125 &lt;&lt; 9 = 40,000,000 and 234375 &lt;&lt; 7 = 30,000,000.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public void GetBitRateAndCpbSize(out UInt64 bit_rate, out UInt64 cpb_size, out Byte bit_rate_scale, out Byte cpb_size_scale)
                {
                    UInt64 btv;
                    UInt64 cpbv;
                    if (vui_parameter != null && vui_parameter.nal_hrd_parameters != null)
                    {
                        bit_rate_scale = vui_parameter.nal_hrd_parameters.bit_rate_scale;
                        btv = vui_parameter.nal_hrd_parameters.bit_rate_value_minus1[0];
                        cpb_size_scale = vui_parameter.nal_hrd_parameters.cpb_size_scale;
                        cpbv = vui_parameter.nal_hrd_parameters.cpb_size_value_minus1[0];
                    }
                    else
                    {
                        UInt64 id;
                        GetHRDParameters(out bit_rate_scale, out cpb_size_scale, out btv, out cpbv, out id);
                    }

                    bit_rate = (btv + 1) << (6 + bit_rate_scale);
                    cpb_size = (cpbv + 1) << (4 + cpb_size_scale);
                }

                #endregion


                [MethodImpl(MethodImplOptions.NoInlining)]
                public seq_parameter_set_rbsp(nal_unit unit)
                    : base(unit)
                {
                }

                /// <summary>
                /// Reads past one scaling list without keeping it. Each entry reads a signed delta
                /// only while nextScale is non-zero; once a sum gives 0, the rest reuse lastScale
                /// and no more bits are read. Adding 256 before % 256 wraps negative sums into 0 to
                /// 255: lastScale 8 with delta -8 gives 0 and ends reading.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                void scaling_list(BitArrayReader bitReader, Byte sizeOfScalingList)
                {
                    byte lastScale = 8, nextScale = 8;
                    for (byte j = 0; j < sizeOfScalingList; j++)
                    {
                        if (nextScale != 0)
                        {
                            Int64 delta_scale = bitReader.GetSe();
                            nextScale = (byte)((lastScale + delta_scale + 256) % 256);
                        }
                        lastScale = (nextScale == 0) ? lastScale : nextScale;
                    }
                }

                /// <summary>
                /// Reads SPS fields strictly in bitstream order; fields that are never used must
                /// still be read, because everything after them is found only by position.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit)
                {
                    profile_idc = (byte)unit.bitReader.GetBits(8);
                    constraint_set0_flag = unit.bitReader.GetBits(1) == 1;
                    constraint_set1_flag = unit.bitReader.GetBits(1) == 1;
                    constraint_set2_flag = unit.bitReader.GetBits(1) == 1;
                    constraint_set3_flag = unit.bitReader.GetBits(1) == 1;
                    // Skips the four remaining bits of the constraint byte so level_idc starts on
                    // the next byte.
                    unit.bitReader.GetBits(4);
                    level_idc = (byte)unit.bitReader.GetBits(8);
                    seq_parameter_set_id = unit.bitReader.GetUe();
                    // Only these profile_idc values carry chroma, bit depth and scaling fields.
                    // For other profiles chroma_format_idc keeps its default 0, which the crop
                    // calculation in Load handles as its first case.
                    if (profile_idc == 100 ||
                        profile_idc == 110 ||
                        profile_idc == 122 ||
                        profile_idc == 244 ||
                        profile_idc == 44 ||
                        profile_idc == 83 ||
                        profile_idc == 86 ||
                        profile_idc == 118 ||
                        profile_idc == 128
                        )
                    {
                        chroma_format_idc = unit.bitReader.GetUe();
                        if (chroma_format_idc == 3)
                            residual_colour_transform_flag = unit.bitReader.GetBits(1) == 1;
                        bit_depth_luma_minus8 = unit.bitReader.GetUe();
                        bit_depth_chroma_minus8 = unit.bitReader.GetUe();
                        qpprime_y_zero_transform_bypass_flag = unit.bitReader.GetBits(1) == 1;
                        seq_scaling_matrix_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (seq_scaling_matrix_present_flag)
                        {
                            // Eight list-present flags: lists 0 to 5 have 16 entries and lists 6
                            // and 7 have 64.
                            for (int i = 0; i < 8; i++)
                            {
                                if (unit.bitReader.GetBits(1) == 1)
                                {
                                    if (i < 6)
                                        scaling_list(unit.bitReader, (byte)16);
                                    else
                                        scaling_list(unit.bitReader, (byte)64);
                                }
                            }
                        }
                    }
                    log2_max_frame_num_minus4 = unit.bitReader.GetUe();
                    pic_order_cnt_type = unit.bitReader.GetUe();
                    // Type 0 adds one field, type 1 adds a flag and signed offsets that are read
                    // and dropped, and type 2 adds nothing; Load's B-pyramid check lowers its
                    // threshold when the SPS has type 2.
                    if (pic_order_cnt_type == 0)
                    {
                        log2_max_pic_order_cnt_lsb_minus4 = unit.bitReader.GetUe();
                    }
                    else if (pic_order_cnt_type == 1)
                    {
                        delta_pic_order_always_zero_flag = unit.bitReader.GetBits(1) == 1;
                        offset_for_non_ref_pic = unit.bitReader.GetSe();
                        offset_for_top_to_bottom_field = unit.bitReader.GetSe();
                        num_ref_frames_in_pic_order_cnt_cycle = unit.bitReader.GetUe();
                        // Each cycle entry is read only to advance the reader.
                        for (UInt64 i = 0; i < num_ref_frames_in_pic_order_cnt_cycle; i++)
                            unit.bitReader.GetSe();
                    }
                    num_ref_frames = unit.bitReader.GetUe();
                    gaps_in_frame_num_value_allowed_flag = unit.bitReader.GetBits(1) == 1;
                    pic_width_in_mbs_minus1 = unit.bitReader.GetUe();
                    pic_height_in_map_units_minus1 = unit.bitReader.GetUe();
                    frame_mbs_only_flag = unit.bitReader.GetBits(1) == 1;
                    // mb_adaptive_frame_field_flag is present only when field coding is allowed;
                    // otherwise it stays false.
                    if (!frame_mbs_only_flag)
                    {
                        mb_adaptive_frame_field_flag = unit.bitReader.GetBits(1) == 1;
                    }
                    direct_8x8_inference_flag = unit.bitReader.GetBits(1) == 1;
                    frame_cropping_flag = unit.bitReader.GetBits(1) == 1;
                    // Offsets are in crop units, which Load multiplies by crop_unit_x or
                    // crop_unit_y when it computes width and height.
                    if (frame_cropping_flag)
                    {
                        frame_crop_left_offset = unit.bitReader.GetUe();
                        frame_crop_right_offset = unit.bitReader.GetUe();
                        frame_crop_top_offset = unit.bitReader.GetUe();
                        frame_crop_bottom_offset = unit.bitReader.GetUe();
                    }
                    vui_parameters_present_flag = unit.bitReader.GetBits(1) == 1;
                    // The VUI parser continues on the same bit reader right after the SPS fields.
                    if (vui_parameters_present_flag)
                    {
                        vui_parameter = new vui_parameters(unit);
                    }
                }

                /// <summary>
                /// Reads from the SPS unit's reader at its current position, so it has to be
                /// constructed exactly where the HRD block sits inside the VUI.
                /// </summary>
                public class hrd_parameters : rbsp
                {
                    public UInt64 cpb_cnt_minus1;
                    public byte bit_rate_scale;
                    public byte cpb_size_scale;
                    public UInt64[] bit_rate_value_minus1;
                    public UInt64[] cpb_size_value_minus1;
                    public bool[] cbr_flag;
                    public byte initial_cpb_removal_delay_length_minus1;
                    public byte cpb_removal_delay_length_minus1;
                    public byte dpb_output_delay_length_minus1;
                    public byte time_offset_length;

                    [MethodImpl(MethodImplOptions.NoInlining)]
                    public hrd_parameters(nal_unit unit)
                        : base(unit)
                    {
                    }

                    [MethodImpl(MethodImplOptions.NoInlining)]
                    public override void Load(nal_unit unit)
                    {
                        // Values above 31 throw before any array is sized, bounding the arrays at
                        // 32 entries; GetNextGOP does not catch this exception, so it ends mapping
                        // in Load's general catch.
                        cpb_cnt_minus1 = unit.bitReader.GetUe();
                        if (cpb_cnt_minus1 > 31)
                            throw new InvalidDataException("cpb_cnt_minus1 is out of range: " + cpb_cnt_minus1.ToString());
                        bit_rate_scale = (byte)unit.bitReader.GetBits(4);
                        cpb_size_scale = (byte)unit.bitReader.GetBits(4);
                        bit_rate_value_minus1 = new UInt64[cpb_cnt_minus1 + 1];
                        cpb_size_value_minus1 = new UInt64[cpb_cnt_minus1 + 1];
                        cbr_flag = new bool[cpb_cnt_minus1 + 1];
                        // One bit rate, CPB size and CBR flag per CPB; index 0 is the one
                        // GetBitRateAndCpbSize uses.
                        for (UInt64 i = 0; i <= cpb_cnt_minus1; i++)
                        {
                            bit_rate_value_minus1[i] = unit.bitReader.GetUe();
                            cpb_size_value_minus1[i] = unit.bitReader.GetUe();
                            cbr_flag[i] = unit.bitReader.GetBits(1) == 1;
                        }
                        // Field lengths in minus-one form, used by buffering_period and pic_timing
                        // to size their delay fields; time_offset_length is used as it stands.
                        initial_cpb_removal_delay_length_minus1 = (byte)unit.bitReader.GetBits(5);
                        cpb_removal_delay_length_minus1 = (byte)unit.bitReader.GetBits(5);
                        dpb_output_delay_length_minus1 = (byte)unit.bitReader.GetBits(5);
                        time_offset_length = (byte)unit.bitReader.GetBits(5);
                    }
                };

                /// <summary>
                /// VUI parser; Load requires its timing info and reads its aspect, colour and HRD
                /// data.
                /// </summary>
                public class vui_parameters : rbsp
                {
                    public bool aspect_ratio_info_present_flag;
                    public Byte aspect_ratio_idc;
                    public UInt16 sar_width;
                    public UInt16 sar_height;
                    public bool overscan_info_present_flag;
                    public bool overscan_appropriate_flag;
                    public bool video_signal_type_present_flag;
                    public Byte video_format;
                    public bool video_full_range_flag;
                    public bool colour_description_present_flag;
                    public Byte colour_primaries;
                    public Byte transfer_characteristics;
                    public Byte matrix_coefficients;
                    public bool chroma_loc_info_present_flag;
                    public Int64 chroma_sample_loc_type_top_field;
                    public Int64 chroma_sample_loc_type_bottom_field;
                    public bool timing_info_present_flag;
                    public UInt32 num_units_in_tick;
                    public UInt32 time_scale;
                    public bool fixed_frame_rate_flag;
                    public bool nal_hrd_parameters_present_flag;
                    public hrd_parameters nal_hrd_parameters;
                    public bool vcl_hrd_parameters_present_flag;
                    public hrd_parameters vcl_hrd_parameters;
                    public bool low_delay_hrd_flag;
                    public bool pic_struct_present_flag;
                    public bool bitstream_restriction_flag;
                    public bool motion_vectors_over_pic_boundaries_flag;
                    public UInt64 max_bytes_per_pic_denom;	//ue(v)
                    public UInt64 max_bits_per_mb_denom;	//ue(v)
                    public UInt64 log2_max_mv_length_horizontal;	//ue(v)
                    public UInt64 log2_max_mv_length_vertical;	//ue(v)
                    public UInt64 num_reorder_frames;	//ue(v)
                    public UInt64 max_dec_frame_buffering;  //ue(v)

                    [MethodImpl(MethodImplOptions.NoInlining)]
                    public vui_parameters(nal_unit unit)
                        : base(unit)
                    {
                    }

                    [MethodImpl(MethodImplOptions.NoInlining)]
                    public override void Load(nal_unit unit)
                    {
                        aspect_ratio_info_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (aspect_ratio_info_present_flag)
                        {
                            // 255 is followed by an explicit sample aspect ratio as two 16-bit
                            // numbers; other values carry no extra bits here.
                            aspect_ratio_idc = (Byte)unit.bitReader.GetBits(8);
                            if (aspect_ratio_idc == 255)
                            {
                                sar_width = (UInt16)unit.bitReader.GetBits(16);
                                sar_height = (UInt16)unit.bitReader.GetBits(16);
                            }
                        }
                        overscan_info_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (overscan_info_present_flag)
                        {
                            overscan_appropriate_flag = unit.bitReader.GetBits(1) == 1;
                        }
                        video_signal_type_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (video_signal_type_present_flag)
                        {
                            video_format = (byte)unit.bitReader.GetBits(3);
                            video_full_range_flag = unit.bitReader.GetBits(1) == 1;
                            colour_description_present_flag = unit.bitReader.GetBits(1) == 1;
                            if (colour_description_present_flag)
                            {
                                colour_primaries = (byte)unit.bitReader.GetBits(8);
                                transfer_characteristics = (byte)unit.bitReader.GetBits(8);
                                matrix_coefficients = (byte)unit.bitReader.GetBits(8);
                            }
                        }
                        chroma_loc_info_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (chroma_loc_info_present_flag)
                        {
                            chroma_sample_loc_type_top_field = (Int64)unit.bitReader.GetUe();
                            chroma_sample_loc_type_bottom_field = (Int64)unit.bitReader.GetUe();
                        }
                        // Load refuses a first GOP without these timing fields; num_units_in_tick
                        // and time_scale set the timestamp scale.
                        timing_info_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (timing_info_present_flag)
                        {
                            num_units_in_tick = (UInt32)unit.bitReader.GetBits(32);
                            time_scale = (UInt32)unit.bitReader.GetBits(32);
                            fixed_frame_rate_flag = unit.bitReader.GetBits(1) == 1;
                        }
                        nal_hrd_parameters_present_flag = unit.bitReader.GetBits(1) == 1;
                        // Each HRD block is parsed in place, in VUI bit order; low_delay_hrd_flag
                        // is present only when at least one block is.
                        if (nal_hrd_parameters_present_flag)
                        {
                            nal_hrd_parameters = new hrd_parameters(unit);
                        }
                        vcl_hrd_parameters_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (vcl_hrd_parameters_present_flag)
                        {
                            vcl_hrd_parameters = new hrd_parameters(unit);
                        }
                        if (nal_hrd_parameters_present_flag || vcl_hrd_parameters_present_flag)
                        {
                            low_delay_hrd_flag = unit.bitReader.GetBits(1) == 1;
                        }
                        // This flag decides whether picture timing SEI carries pic_struct and
                        // clock timestamps.
                        pic_struct_present_flag = unit.bitReader.GetBits(1) == 1;
                        bitstream_restriction_flag = unit.bitReader.GetBits(1) == 1;
                        if (bitstream_restriction_flag)
                        {
                            motion_vectors_over_pic_boundaries_flag = unit.bitReader.GetBits(1) == 1;
                            max_bytes_per_pic_denom = unit.bitReader.GetUe();
                            max_bits_per_mb_denom = unit.bitReader.GetUe();
                            log2_max_mv_length_horizontal = unit.bitReader.GetUe();
                            log2_max_mv_length_vertical = unit.bitReader.GetUe();
                            num_reorder_frames = unit.bitReader.GetUe();
                            max_dec_frame_buffering = unit.bitReader.GetUe();
                        }
                    }
                };
            };

            /// <summary>
            /// Picture parameter set parser; Load uses entropy_coding_mode_flag from it for the
            /// summary and the homogeneity check.
            /// </summary>
            class pic_parameter_set_rbsp : rbsp
            {
                public UInt64 pic_parameter_set_id;
                public UInt64 seq_parameter_set_id;
                public bool entropy_coding_mode_flag;
                public bool pic_order_present_flag;
                public UInt64 num_slice_groups_minus1;
                public UInt64 slice_group_map_type;
                public UInt64[] run_length_minus1;
                public UInt64[] top_left;
                public UInt64[] bottom_right;
                public bool slice_group_change_direction_flag;
                public UInt64 slice_group_change_rate_minus1;
                public UInt64 pic_size_in_map_units_minus1;
                public UInt64[] slice_group_id;
                public UInt64 num_ref_idx_l0_active_minus1;
                public UInt64 num_ref_idx_l1_active_minus1;
                public bool weighted_pred_flag;
                public Byte weighted_bipred_idc;
                public Int64 pic_init_qp_minus26;
                public Int64 pic_init_qs_minus26;
                public Int64 chroma_qp_index_offset;
                public bool deblocking_filter_control_present_flag;
                public bool constrained_intra_pred_flag;
                public bool redundant_pic_cnt_present_flag;

                [MethodImpl(MethodImplOptions.NoInlining)]
                public pic_parameter_set_rbsp(nal_unit unit)
                    : base(unit)
                {
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit)
                {
                    pic_parameter_set_id = unit.bitReader.GetUe();
                    seq_parameter_set_id = unit.bitReader.GetUe();
                    entropy_coding_mode_flag = unit.bitReader.GetBits(1) == 1;
                    pic_order_present_flag = unit.bitReader.GetBits(1) == 1;
                    num_slice_groups_minus1 = unit.bitReader.GetUe();
                    // More than eight slice groups throw before any array is sized.
                    if (num_slice_groups_minus1 > 7)
                        throw new InvalidDataException("num_slice_groups_minus1 is out of range: " + num_slice_groups_minus1.ToString());
                    if (num_slice_groups_minus1 > 0)
                    {
                        slice_group_map_type = unit.bitReader.GetUe();
                        // Map types not handled here add no fields to read.
                        switch (slice_group_map_type)
                        {
                            case 0:
                                run_length_minus1 = new UInt64[num_slice_groups_minus1 + 1];
                                for (UInt64 iGroup = 0; iGroup <= num_slice_groups_minus1; iGroup++)
                                {
                                    run_length_minus1[iGroup] = unit.bitReader.GetUe();
                                }
                                break;
                            case 2:
                                top_left = new UInt64[num_slice_groups_minus1 + 1];
                                bottom_right = new UInt64[num_slice_groups_minus1 + 1];
                                for (UInt64 iGroup = 0; iGroup < num_slice_groups_minus1; iGroup++)
                                {
                                    top_left[iGroup] = unit.bitReader.GetUe();
                                    bottom_right[iGroup] = unit.bitReader.GetUe();
                                }
                                break;
                            case 3:
                            case 4:
                            case 5:
                                slice_group_change_direction_flag = unit.bitReader.GetBits(1) == 1;
                                slice_group_change_rate_minus1 = unit.bitReader.GetUe();
                                break;
                            case 6:
                                pic_size_in_map_units_minus1 = unit.bitReader.GetUe();
                                // Each map unit needs at least one bit, so a count larger than the
                                // payload's bit count cannot be valid; the check stops a corrupt
                                // value from sizing a huge array.
                                if (pic_size_in_map_units_minus1 >= (UInt64)unit.bitReader.buffer.Length * 8)
                                    throw new InvalidDataException("pic_size_in_map_units_minus1 exceeds the NAL unit size: " + pic_size_in_map_units_minus1.ToString());
                                // Bits per slice group id are ceil(log2(groups)): 3 groups (minus1
                                // = 2) need 2 bits, 8 groups need 3.
                                byte i = (byte)Math.Ceiling(Math.Log(num_slice_groups_minus1 + 1, 2));
                                slice_group_id = new UInt64[pic_size_in_map_units_minus1 + 1];
                                for (UInt64 ii = 0; ii <= pic_size_in_map_units_minus1; ii++)
                                    slice_group_id[ii] = unit.bitReader.GetBits(i);
                                break;
                        }
                    }
                    num_ref_idx_l0_active_minus1 = unit.bitReader.GetUe();
                    num_ref_idx_l1_active_minus1 = unit.bitReader.GetUe();
                    weighted_pred_flag = unit.bitReader.GetBits(1) == 1;
                    weighted_bipred_idc = (byte)unit.bitReader.GetBits(2);
                    pic_init_qp_minus26 = unit.bitReader.GetSe();
                    pic_init_qs_minus26 = unit.bitReader.GetSe();
                    chroma_qp_index_offset = unit.bitReader.GetSe();
                    deblocking_filter_control_present_flag = unit.bitReader.GetBits(1) == 1;
                    constrained_intra_pred_flag = unit.bitReader.GetBits(1) == 1;
                    redundant_pic_cnt_present_flag = unit.bitReader.GetBits(1) == 1;
                }
            };

            /// <summary>
            /// Parses every SEI message of one SEI NAL unit. Values of the first picture timing
            /// message are copied into this object's fields, with time_set marking that they exist;
            /// frame_info reads pic_struct and dpb_output_delay from the first sei_rbsp whose
            /// time_set is true.
            /// </summary>
            class sei_rbsp : rbsp_with_vui
            {
                public bool time_set;
                public bool delays_set;
                public UInt64 cpb_removal_delay;
                public UInt64 dpb_output_delay;
                public Byte pic_struct;
                public int num_clock_TS;

                /// <summary>
                /// One SEI message; only buffering period and picture timing payloads are parsed.
                /// </summary>
                public class sei_message : rbsp_with_vui
                {
                    public class buffering_period : rbsp_with_vui
                    {
                        public UInt64 seq_parameter_set_id;
                        public Int64[] initial_cpb_removal_delay;
                        public Int64[] initial_cpb_removal_delay_offset;

                        [MethodImpl(MethodImplOptions.NoInlining)]
                        public buffering_period(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                            : base(unit, vui_parameters)
                        {
                        }

                        /// <summary>
                        /// Reads one delay and offset pair per CPB, NAL HRD pairs first and VCL HRD
                        /// pairs after them in the same lists. Each value has
                        /// initial_cpb_removal_delay_length_minus1 + 1 bits; a NAL HRD with one CPB
                        /// and length_minus1 23 gives two 24-bit reads. Without VUI, or without
                        /// either HRD, both arrays stay null.
                        /// </summary>
                        [MethodImpl(MethodImplOptions.NoInlining)]
                        public override void Load(nal_unit unit)
                        {
                            List<Int64> icrd = null;
                            List<Int64> icrdo = null;
                            seq_parameter_set_id = unit.bitReader.GetUe();
                            if (vui_parameters != null)
                            {
                                Byte len;
                                if (vui_parameters.nal_hrd_parameters_present_flag)
                                {
                                    if (icrd == null)
                                        icrd = new List<long>();
                                    if (icrdo == null)
                                        icrdo = new List<long>();
                                    len = (byte)(vui_parameters.nal_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                    for (UInt64 i = 0; i <= vui_parameters.nal_hrd_parameters.cpb_cnt_minus1; i++)
                                    {
                                        icrd.Add((Int64)unit.bitReader.GetBits(len));
                                        icrdo.Add((Int64)unit.bitReader.GetBits(len));
                                    }
                                }
                                if (vui_parameters.vcl_hrd_parameters_present_flag)
                                {
                                    if (icrd == null)
                                        icrd = new List<long>();
                                    if (icrdo == null)
                                        icrdo = new List<long>();
                                    len = (byte)(vui_parameters.vcl_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                    for (UInt64 i = 0; i <= vui_parameters.vcl_hrd_parameters.cpb_cnt_minus1; i++)
                                    {
                                        icrd.Add((Int64)unit.bitReader.GetBits(len));
                                        icrdo.Add((Int64)unit.bitReader.GetBits(len));
                                    }
                                }
                            }
                            if (icrd != null)
                                initial_cpb_removal_delay = icrd.ToArray();
                            if (icrdo != null)
                                initial_cpb_removal_delay_offset = icrdo.ToArray();
                        }
                    }

                    /// <summary>
                    /// Picture timing payload: optional delays, then pic_struct and its clock
                    /// timestamps.
                    /// </summary>
                    public class pic_timing : rbsp_with_vui
                    {
                        public UInt64 cpb_removal_delay;
                        public UInt64 dpb_output_delay;
                        public bool delays_set;
                        public Byte pic_struct;
                        public int NumClockTS;

                        /// <summary>
                        /// One clock timestamp. Only n_frames and the time values are public, for
                        /// GetTime.
                        /// </summary>
                        public class pic_timing_loop : rbsp_with_vui
                        {
                            bool clock_timestamp_flag;
                            byte ct_type;
                            bool nuit_field_based_flag;
                            byte counting_type;
                            bool full_timestamp_flag;
                            bool discontinuity_flag;
                            bool cnt_dropped_flag;
                            public byte n_frames;
                            public byte seconds_value;
                            public byte minutes_value;
                            public byte hours_value;
                            bool seconds_flag;
                            bool minutes_flag;
                            bool hours_flag;
                            byte time_offset_length;
                            Int64 time_offset;

                            /// <summary>
                            /// The base constructor stores vui_parameters before it runs Load, so
                            /// Load can already read the HRD lengths.
                            /// </summary>
                            [MethodImpl(MethodImplOptions.NoInlining)]
                            public pic_timing_loop(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                                : base(unit, vui_parameters)
                            {
                                this.vui_parameters = vui_parameters;
                            }

                            [MethodImpl(MethodImplOptions.NoInlining)]
                            public override void Load(nal_unit unit)
                            {
                                // Without the flag no other bits belong to this timestamp and all
                                // values stay 0.
                                clock_timestamp_flag = unit.bitReader.GetBits(1) == 1;
                                if (clock_timestamp_flag)
                                {
                                    ct_type = (byte)unit.bitReader.GetBits(2);
                                    nuit_field_based_flag = unit.bitReader.GetBits(1) == 1;
                                    counting_type = (byte)unit.bitReader.GetBits(5);
                                    full_timestamp_flag = unit.bitReader.GetBits(1) == 1;
                                    discontinuity_flag = unit.bitReader.GetBits(1) == 1;
                                    cnt_dropped_flag = unit.bitReader.GetBits(1) == 1;
                                    n_frames = (byte)unit.bitReader.GetBits(8);
                                    // A full timestamp always sends seconds, minutes and hours;
                                    // otherwise each part has its own flag, the chain stops at the
                                    // first absent one, and later parts stay 0.
                                    if (full_timestamp_flag)
                                    {
                                        seconds_value = (byte)unit.bitReader.GetBits(6);
                                        minutes_value = (byte)unit.bitReader.GetBits(6);
                                        hours_value = (byte)unit.bitReader.GetBits(5);
                                    }
                                    else
                                    {
                                        seconds_flag = unit.bitReader.GetBits(1) == 1;
                                        if (seconds_flag)
                                        {
                                            seconds_value = (byte)unit.bitReader.GetBits(6);
                                            minutes_flag = unit.bitReader.GetBits(1) == 1;
                                            if (minutes_flag)
                                            {
                                                minutes_value = (byte)unit.bitReader.GetBits(6);

                                                hours_flag = unit.bitReader.GetBits(1) == 1;
                                                if (hours_flag)
                                                {
                                                    hours_value = (byte)unit.bitReader.GetBits(5);
                                                }
                                            }
                                        }
                                    }
                                    // Length comes from the NAL HRD if present, else the VCL HRD,
                                    // else a fixed 25 bits; a length of 0 means there is no offset
                                    // field.
                                    time_offset_length = vui_parameters.nal_hrd_parameters_present_flag ?
                                        vui_parameters.nal_hrd_parameters.time_offset_length : vui_parameters.vcl_hrd_parameters_present_flag ?
                                        vui_parameters.vcl_hrd_parameters.time_offset_length : (byte)25;
                                    if (time_offset_length > 0)
                                    {
                                        time_offset = (Int64)unit.bitReader.GetBits(time_offset_length);
                                        // Sign-extends the raw field: with length 5 and raw 30
                                        // (11110), the top bit 16 is set, ~30 & 31 = 1, plus 1
                                        // gives 2, so the offset is -2.
                                        if ((time_offset & (1 << (time_offset_length - 1))) != 0)
                                            time_offset = -((~time_offset & ((1 << time_offset_length) - 1)) + 1);
                                    }
                                }
                            }
                        };

                        /// <summary>
                        /// Uses only the first clock timestamp and returns null when there are
                        /// none, so frame_info.time moves on to other messages.
                        /// </summary>
                        [MethodImpl(MethodImplOptions.NoInlining)]
                        public TimeWithFrames GetTime()
                        {
                            Byte hours_value = 0;
                            Byte minutes_value = 0;
                            Byte seconds_value = 0;
                            Byte n_frames = 0;
                            if (pic_timings == null || pic_timings.Length == 0)
                                return null;
                            hours_value = pic_timings[0].hours_value;
                            minutes_value = pic_timings[0].minutes_value;
                            seconds_value = pic_timings[0].seconds_value;
                            n_frames = pic_timings[0].n_frames;
                            return new TimeWithFrames(hours_value, minutes_value, seconds_value, n_frames);
                        }

                        /// <summary>
                        /// One entry per clock timestamp; null when pic_struct was not sent.
                        /// </summary>
                        public pic_timing_loop[] pic_timings;

                        /// <summary>
                        /// Number of clock timestamps for each pic_struct; values above 8 give 0,
                        /// leaving the timestamp array empty.
                        /// </summary>
                        [MethodImpl(MethodImplOptions.NoInlining)]
                        private int GetNumClockTS(Byte pic_struct)
                        {
                            switch (pic_struct)
                            {
                                case 0:
                                case 1:
                                case 2: return 1;
                                case 3:
                                case 4:
                                case 7: return 2;
                                case 5:
                                case 6:
                                case 8: return 3;
                                default: return 0;
                            }
                        }

                        /// <summary>
                        /// The base constructor stores the VUI and runs Load before this body.
                        /// </summary>
                        [MethodImpl(MethodImplOptions.NoInlining)]
                        public pic_timing(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                            : base(unit, vui_parameters)
                        {
                            this.vui_parameters = vui_parameters;
                        }

                        /// <summary>
                        /// Without VUI nothing is read, so pic_struct stays 0 and delays_set false.
                        /// </summary>
                        [MethodImpl(MethodImplOptions.NoInlining)]
                        public override void Load(nal_unit unit)
                        {
                            if (vui_parameters != null)
                            {
                                // Delay fields exist only with an HRD. The surrounding check
                                // ensures one HRD set is present, so each length comes from the
                                // NAL HRD when it exists and from the VCL HRD otherwise.
                                if ((vui_parameters.nal_hrd_parameters_present_flag || vui_parameters.vcl_hrd_parameters_present_flag))
                                {
                                    Byte cpb_removal_delay_length = (byte)(vui_parameters.nal_hrd_parameters_present_flag ?
                                          vui_parameters.nal_hrd_parameters.cpb_removal_delay_length_minus1 + 1 :
                                       vui_parameters.vcl_hrd_parameters_present_flag ?
                                          vui_parameters.vcl_hrd_parameters.cpb_removal_delay_length_minus1 + 1 : 24);
                                    Byte dpb_output_delay_length = (byte)(vui_parameters.nal_hrd_parameters_present_flag ?
                                          vui_parameters.nal_hrd_parameters.dpb_output_delay_length_minus1 + 1 :
                                       vui_parameters.vcl_hrd_parameters_present_flag ?
                                          vui_parameters.vcl_hrd_parameters.dpb_output_delay_length_minus1 + 1 : 24);
                                    cpb_removal_delay = unit.bitReader.GetBits(cpb_removal_delay_length);
                                    dpb_output_delay = unit.bitReader.GetBits(dpb_output_delay_length);
                                    delays_set = true;
                                }
                                if (vui_parameters.pic_struct_present_flag)
                                {
                                    // pic_struct is 4 bits; its value decides how many timestamps
                                    // follow.
                                    pic_struct = (byte)unit.bitReader.GetBits(4);
                                    NumClockTS = GetNumClockTS(pic_struct);
                                    pic_timings = new pic_timing_loop[NumClockTS];
                                    for (int i = 0; i < NumClockTS; i++)
                                    {
                                        // Each loop entry reads its timestamp from the same reader
                                        // in turn.
                                        pic_timings[i] = new pic_timing_loop(unit, vui_parameters);
                                    }
                                }
                            }
                        }
                    }

                    public buffering_period buffering_period_value;
                    public pic_timing pic_timing_value;

                    [MethodImpl(MethodImplOptions.NoInlining)]
                    public sei_message(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                        : base(unit, vui_parameters)
                    {
                    }

                    /// <summary>
                    /// Type and size each use a run of bytes where 255 means "add and keep
                    /// reading": FF 05 gives 260, and 05 alone gives 5.
                    /// </summary>
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    public override void Load(nal_unit unit)
                    {
                        Byte ff_byte;
                        int payloadType = 0;
                        do
                        {
                            // Running out of bits midway returns with neither payload parsed.
                            if (!unit.bitReader.CanRead(8))
                                return;
                            ff_byte = (Byte)unit.bitReader.GetBits(8);
                            payloadType += ff_byte;
                        } while (ff_byte == 255);
                        int payloadSize = 0;
                        do
                        {
                            if (!unit.bitReader.CanRead(8))
                                return;
                            ff_byte = (Byte)unit.bitReader.GetBits(8);
                            payloadSize += ff_byte;
                        } while (ff_byte == 255);
                        // For types 0 and 1 the reader advances by what the nested parser reads;
                        // payloadSize is used only to skip other types.
                        switch (payloadType)
                        {
                            case 0:
                                buffering_period_value = new buffering_period(unit, vui_parameters);
                                break;
                            case 1:
                                pic_timing_value = new pic_timing(unit, vui_parameters);
                                break;
                            default:
                                // Skips the payload bits so the next message header is read at the
                                // right place.
                                unit.bitReader.SkipBits(payloadSize * 8);
                                break;
                        }
                    }
                };

                #region Fields and Load Function of sei_rbsp

                [MethodImpl(MethodImplOptions.NoInlining)]
                public sei_rbsp(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                    : base(unit, vui_parameters)
                {
                }

                public List<sei_message> sei_message_list;

                /// <summary>
                /// Reads messages until fewer than 8 bits remain or MoreRbspData is false.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit)
                {
                    sei_message_list = new List<sei_message>();
                    // Only the first message with picture timing supplies the copied values; later
                    // ones stay in the list only.
                    bool first_sei_message_have_pic_timing_message = true;
                    // A UeofException ends the loop but keeps the messages already parsed.
                    try
                    {
                        do
                        {
                            sei_message sm = new sei_message(unit, vui_parameters);

                            if (first_sei_message_have_pic_timing_message && sm.pic_timing_value != null)
                            {
                                time_set = true;
                                cpb_removal_delay = sm.pic_timing_value.cpb_removal_delay;
                                dpb_output_delay = sm.pic_timing_value.dpb_output_delay;
                                delays_set = sm.pic_timing_value.delays_set;
                                pic_struct = sm.pic_timing_value.pic_struct;
                                num_clock_TS = sm.pic_timing_value.NumClockTS;
                                first_sei_message_have_pic_timing_message = false;
                            }

                            sei_message_list.Add(sm);

                            // Returns early when less than a byte is left for another message
                            // header.
                            if (!unit.bitReader.CanRead(8))
                                return;
                        } while (unit.bitReader.MoreRbspData);
                    }
                    catch (UeofException)
                    {
                    }
                } 
                #endregion
            };


            /// <summary>
            /// Like rbsp but stores the VUI before calling Load, so SEI parsers can reach HRD
            /// lengths. vui_parameters may be null; parsers read it only after a null check or when
            /// their creator already checked.
            /// </summary>
            private abstract class rbsp_with_vui
            {
                protected seq_parameter_set_rbsp.vui_parameters vui_parameters;
                [MethodImpl(MethodImplOptions.NoInlining)]
                public rbsp_with_vui(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                {
                    this.vui_parameters = vui_parameters;
                    Load(unit);
                }
                public abstract void Load(nal_unit unit);
            };

            /// <summary>
            /// Parses only the first slice header fields, enough to tell a frame from a field and
            /// to build a delimiter from the slice type; reading stops after field_pic_flag.
            /// </summary>
            class slice_header
            {
                public seq_parameter_set_rbsp seq_parameter_set;
                public UInt64 first_mb_in_slice;
                public UInt64 slice_type;
                public UInt64 pic_parameter_set_id;
                public byte colour_plane_id;
                public UInt64 frame_num;
                public bool field_pic_flag;
                [MethodImpl(MethodImplOptions.NoInlining)]
                public slice_header(nal_unit unit, seq_parameter_set_rbsp seq_parameter_set)
                {
                    Load(unit, seq_parameter_set);
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public void Load(nal_unit unit, seq_parameter_set_rbsp seq_parameter_set)
                {
                    // For types 16 and 20, 24 bits precede the slice fields and are skipped.
                    if (unit.nal_unit_type == 16 || unit.nal_unit_type == 20)
                    {
                        unit.bitReader.GetBits(24);
                    }
                    this.seq_parameter_set = seq_parameter_set;
                    first_mb_in_slice = unit.bitReader.GetUe();
                    slice_type = unit.bitReader.GetUe();
                    pic_parameter_set_id = unit.bitReader.GetUe();
                    // Without an SPS earlier in the same access unit the frame_num width is
                    // unknown, so parsing stops; field_pic_flag stays false and the unit counts as
                    // a frame.
                    if (seq_parameter_set == null)
                        return;
                    if (seq_parameter_set.residual_colour_transform_flag)
                    {
                        colour_plane_id = (byte)unit.bitReader.GetBits(2);
                    }
                    // frame_num is log2_max_frame_num_minus4 + 4 bits wide, e.g. 4 bits when the
                    // SPS value is 0.
                    frame_num = unit.bitReader.GetBits((byte)(seq_parameter_set.log2_max_frame_num_minus4 + 4));
                    // field_pic_flag exists only when the SPS allows field coding.
                    if (!seq_parameter_set.frame_mbs_only_flag)
                    {
                        field_pic_flag = unit.bitReader.GetBits(1) == 1;
                    }
                }

                /// <summary>
                /// Used when an access unit has no delimiter NAL; the resulting type feeds the
                /// anchor and B counting in GetNextGOP. Slice types not listed keep 0 and so count
                /// as anchors.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public access_unit_delimiter_rbsp ToAccessUnitDelimiterRbsp()
                {
                    Byte primary_pic_type = 0;
                    switch (slice_type)
                    {
                        case 2:
                        case 4:
                        case 7:
                        case 9:
                            primary_pic_type = 0;
                            break;
                        case 0:
                        case 3:
                        case 5:
                        case 8:
                            primary_pic_type = 1;
                            break;
                        case 1:
                        case 6:
                            primary_pic_type = 2;
                            break;
                    }
                    return new access_unit_delimiter_rbsp(primary_pic_type);
                }
            };

            /// <summary>
            /// Parsed access unit with its timing indices; built by ParseRbspes and completed by
            /// GetNextGOP.
            /// </summary>
            class frame_info
            {
                public access_unit_delimiter_rbsp access_unit_delimiter;
                public seq_parameter_set_rbsp seq_parameter_set;
                public pic_parameter_set_rbsp pic_parameter_set;
                public slice_header sliceheader;
                public List<sei_rbsp> sei;

                /// <summary>
                /// Byte count and file position of the access unit as found by FillBuffer.
                /// </summary>
                public Int64 size;
                public Int64 offset;
                /// <summary>
                /// Decode and display positions, in units where a frame with pic_struct 0 counts 2
                /// and a single field 1.
                /// </summary>
                public Int64 d_index;
                public Int64 p_index;
                /// <summary>
                /// b_after_count counts B pictures after an anchor, fields as 0.5, and is -1 on B
                /// pictures; BAfterCount is the integer count from the first pass and drives
                /// p_index.
                /// </summary>
                public double b_after_count;
                public int BAfterCount;
                public bool end_of_stream;
                /// <summary>
                /// Set on the GOP's first unit when two B display positions were swapped.
                /// </summary>
                public bool dec_d;
                /// <summary>
                /// pic_struct from the first SEI with timing; otherwise 0 for a frame slice and 1
                /// for any field slice, since bottom_field_flag is not parsed; 255 when neither is
                /// known.
                /// </summary>
                public Byte pic_struct
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        if (sei != null)
                            foreach (sei_rbsp s in sei)
                            {
                                if (s.time_set)
                                    return s.pic_struct;
                            }
                        if (sliceheader != null)
                        {
                            if (sliceheader.field_pic_flag == false)
                                return 0;
                            return 1;
                        }
                        return 255;
                    }
                }

                /// <summary>
                /// dpb_output_delay of the first timed SEI; 0 when none exists.
                /// </summary>
                public UInt64 dpb_output_delay
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        if (sei != null)
                            foreach (sei_rbsp s in sei)
                            {
                                if (s.time_set)
                                    return s.dpb_output_delay;
                            }
                        return 0;
                    }
                }

                /// <summary>
                /// How far d_index advances for this unit. A single field moves it by 1 and a unit
                /// with pic_struct 0 by 2, so ten such frames span d_index 0 to 18; pic_struct 7
                /// and 8 move it by 4 and 6, and 255 or any other value falls back to 2. Load also
                /// divides p_index by it for BPyr.fullPicOrder.
                /// </summary>
                public byte DeltaTfiDivisor
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        switch (pic_struct)
                        {
                            case 1:
                            case 2: return 1;
                            case 0:
                            case 3:
                            case 4: return 2;
                            case 5:
                            case 6: return 3;
                            case 7: return 4;
                            case 8: return 6;
                        }
                        return 2;
                    }
                }

                public byte MuiPicType
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        if (pic_struct == 1 || pic_struct == 2)
                            return (byte)(access_unit_delimiter.primary_pic_type * 2 + pic_struct + 3);
                        else
                            return (byte)(access_unit_delimiter.primary_pic_type + 1);
                    }
                }

                /// <summary>
                /// Searches every SEI message for a picture timing with a clock timestamp and
                /// returns the first; otherwise a zeroed time.
                /// </summary>
                public TimeWithFrames time
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    get
                    {
                        if (sei != null)
                            foreach (sei_rbsp sri in sei)
                            {
                                if (sri.sei_message_list != null)
                                    foreach (sei_rbsp.sei_message sm in sri.sei_message_list)
                                    {
                                        if (sm.pic_timing_value != null)
                                        {
                                            TimeWithFrames ret = sm.pic_timing_value.GetTime();
                                            if (ret != null)
                                                return ret;
                                        }
                                    }
                            }
                        return new TimeWithFrames();
                    }
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public frame_info()
                {
                }
            };

            #endregion

            #region Gops maker and headers parsing function

            /// <summary>
            /// Cuts the stream into access units and groups them into GOPs. State carried between
            /// calls: the byte buffer with bufferPosition, the unit that opens the next GOP, the
            /// decode offsets start_gop and dts_offset, and the latest VUI.
            /// </summary>
            private class GOPsMaker
            {
                /// <summary>
                /// buffer holds the current access unit from index 0 up to bufferPosition;
                /// bufferCurrentLength is its allocated size.
                /// </summary>
                int bufferCurrentLength;
                byte[] buffer;
                int bufferPosition;

                /// <summary>
                /// start_gop is the d_index of the current GOP's first unit and dts_offset the
                /// distance already covered inside the GOP.
                /// </summary>
                Int64 start_gop;
                int dts_offset;

                BufferedStream bsr;

                /// <summary>
                /// VUI of the latest GOP's first SPS, passed to SEI parsing so units without their
                /// own SPS can still read HRD lengths.
                /// </summary>
                seq_parameter_set_rbsp.vui_parameters vui_parameters;

                /// <summary>
                /// Appends stream bytes to buffer until the 5-byte pattern 00 00 00 01 09 has just
                /// been read, or the stream ends. Byte 09 is a NAL header with type 9, which
                /// ParseRbspes treats as the delimiter, so each call yields one access unit plus
                /// the next unit's marker at its end. Returns true when the marker was found and
                /// false at end of stream.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                bool FillBuffer(BufferedStream bsr, out Int64 offset, out Int64 size)
                {
                    Int64 pos = bsr.Position;
                    Int64 length = bsr.Length;
                    // offset is the file position that buffer[0] stands for. After a previous
                    // split bufferPosition is 5, so offset points 5 bytes back, at the marker that
                    // ended the previous call and begins this unit.
                    offset = pos - bufferPosition;
                    while (pos < length)
                    {
                        if (bufferPosition == bufferCurrentLength)
                        {
                            // Grows by 100 KiB whenever full; Array.Resize keeps the contents.
                            bufferCurrentLength += 100 * 1024;
                            Array.Resize(ref buffer, bufferCurrentLength);
                        }

                        buffer[bufferPosition] = (Byte)bsr.ReadByte();
                        pos++;
                        // Requiring bufferPosition > 4 keeps indexes non-negative and stops a
                        // marker at the very start of the file from ending an empty unit.
                        if (bufferPosition > 4)
                        {
                            if (buffer[bufferPosition - 4] == 0 &&
                                buffer[bufferPosition - 3] == 0 &&
                                buffer[bufferPosition - 2] == 0 &&
                                buffer[bufferPosition - 1] == 1 &&
                                buffer[bufferPosition - 0] == 9)
                            {
                                bufferPosition++;
                                // Size excludes the trailing marker. Example: unit marker at file
                                // offset 1000, next marker at 1500 to 1504; after reading byte
                                // 1504, Position is 1505 and size = 1505 - 1000 - 5 = 500.
                                size = bsr.Position - offset - 5;
                                return true;
                            }
                        }
                        bufferPosition++;
                    }
                    // At end of stream the whole remainder belongs to this unit.
                    size = bsr.Position - offset;
                    return false;

                }

                /// <summary>
                /// Splits the buffered access unit at 00 00 01 start codes into nal_unit objects,
                /// each keeping its own start code.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                bool GetNextNalUnit(BufferedStream bsr, out List<nal_unit> rbspes, out Int64 offset, out Int64 size)
                {
                    bool ret = FillBuffer(bsr, out offset, out size);

                    rbspes = new List<nal_unit>();

                    int rbspStart = 0;
                    int nextPos = 0;

                    int rbspSize = 0;
                    byte[] rbsp;
                    // Starting at 5 skips the unit's own leading marker so it is not cut off as an
                    // empty NAL; stopping 3 before bufferPosition keeps pos + 2 inside the data.
                    // When a marker ended the buffer, its start code is found here, so the last
                    // NAL ends right before it.
                    for (int pos = 5; pos < bufferPosition - 3; pos++)
                    {
                        if (buffer[pos + 0] == 0 && buffer[pos + 1] == 0 && buffer[pos + 2] == 1)
                        {
                            // A zero before 00 00 01 makes it a 4-byte start code, so the cut
                            // moves back one byte and the zero goes with the next NAL.
                            if (buffer[pos - 1] == 0)
                                nextPos = pos - 1;
                            else
                                nextPos = pos;
                            rbspSize = nextPos - rbspStart;
                            rbsp = new byte[rbspSize];
                            Array.Copy(buffer, rbspStart, rbsp, 0, rbspSize);
                            // The first cut runs from index 0, so the first NAL is the delimiter
                            // when the unit began with a marker.
                            rbspes.Add(new nal_unit(rbsp));
                            rbspStart = nextPos;
                        }
                    }
                    // At end of stream no marker closes the last NAL, so the tail is added here.
                    if (ret == false && rbspStart < bufferPosition)
                    {
                        rbspSize = bufferPosition - rbspStart;
                        rbsp = new byte[rbspSize];
                        Array.Copy(buffer, rbspStart, rbsp, 0, rbspSize);
                        rbspes.Add(new nal_unit(rbsp));
                    }
                    // After a marker, bufferPosition 5 keeps slots 0 to 4 and the next FillBuffer
                    // writes from slot 5, with its offset counted 5 bytes back to match.
                    if (ret == true)
                        bufferPosition = 5;
                    return ret;
                }

                /// <summary>
                /// Builds a frame_info from one access unit's NAL units. dts_offset is reset to 0
                /// at the first SEI or slice of a GOP-start unit, which is how GetNextGOP restarts
                /// its count for each GOP.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                private frame_info ParseRbspes(List<nal_unit> inList, seq_parameter_set_rbsp.vui_parameters vui_parameters, ref int dts_offset, bool GOPstart)
                {
                    frame_info ret = new frame_info();
                    foreach (nal_unit un in inList)
                    {
                        switch (un.nal_unit_type)
                        {
                            case 6:
                                if (ret.sei == null)
                                    ret.sei = new List<sei_rbsp>();
                                // SEI parsing uses the GOP's VUI when known, else the VUI of an
                                // SPS already parsed in this unit; an SEI placed before any SPS in
                                // the stream's first unit gets null and reads no HRD-dependent
                                // fields.
                                seq_parameter_set_rbsp.vui_parameters vui = vui_parameters;
                                if (vui == null)
                                    if (ret.seq_parameter_set != null)
                                        vui = ret.seq_parameter_set.vui_parameter;
                                ret.sei.Add(new sei_rbsp(un, vui));
                                if (GOPstart && dts_offset != 0)
                                    dts_offset = 0;

                                break;
                            case 7:
                            case 15:
                                // Only the first SPS, PPS and delimiter of each unit are kept;
                                // repeats are ignored. Type 15 goes through the same SPS parser.
                                if (ret.seq_parameter_set == null)
                                    ret.seq_parameter_set = new seq_parameter_set_rbsp(un);
                                break;
                            case 8:
                                if (ret.pic_parameter_set == null)
                                    ret.pic_parameter_set = new pic_parameter_set_rbsp(un);
                                break;
                            case 9:
                                if (ret.access_unit_delimiter == null)
                                    ret.access_unit_delimiter = new access_unit_delimiter_rbsp(un);
                                break;
                            case 1:
                            case 5:
                            case 19:
                            case 20:
                                if (GOPstart && dts_offset != 0)
                                    dts_offset = 0;
                                // Slices are parsed only until both a slice header and a delimiter
                                // exist; a unit without a delimiter NAL gets one from its first
                                // slice.
                                if (ret.access_unit_delimiter == null || ret.sliceheader == null)
                                {
                                    slice_header sh = new slice_header(un, ret.seq_parameter_set);
                                    if (ret.sliceheader == null)
                                        ret.sliceheader = sh;
                                    if (ret.access_unit_delimiter == null)
                                        ret.access_unit_delimiter = sh.ToAccessUnitDelimiterRbsp();
                                }
                                break;
                        }
                    }
                    return ret;
                }

                /// <summary>
                /// One unparsed access unit: its NAL units and byte range, whether it contains an
                /// SPS, the picture type bits from its first payload, the B count from the first
                /// pass, and whether it ends the stream.
                /// </summary>
                class FrameNals
                {
                    public List<nal_unit> rbspes;
                    public Int64 offset;
                    public Int64 size;
                    public bool GOPstart;
                    public Byte frameType;
                    public int BAfterCount;
                    public bool end_of_stream;
                }

                /// <summary>
                /// Unit that opened the next GOP, held over to the next GetNextGOP call; null until
                /// the first GOP start is seen.
                /// </summary>
                FrameNals buffered_frame_nals;

                List<FrameNals> GOPFrames;
                [MethodImpl(MethodImplOptions.NoInlining)]
                public GOPsMaker(BufferedStream bsr)
                {
                    bufferCurrentLength = 1024 * 1024;
                    buffer = new byte[1024 * 1024];
                    this.bsr = bsr;
                }

                /// <summary>
                /// Only NAL type 7 opens a new GOP.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                private bool HaveSeqParameterSet(FrameNals frameNals)
                {
                    foreach (nal_unit u in frameNals.rbspes)
                    {
                        if (u.nal_unit_type == 7)
                            return true;
                    }
                    return false;
                }

                /// <summary>
                /// Returns the next GOP as parsed frame_info records; not_finish is false once the
                /// stream is used up. Works in three passes: collect raw units until the next GOP
                /// start, count B units per anchor from the raw picture type bits, then parse each
                /// unit and derive d_index, p_index and b_after_count.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public frame_info[] GetNextGOP(out bool not_finish)
                {
                    GOPFrames = new List<FrameNals>();
                    not_finish = false;
                    List<frame_info> Frames = new List<frame_info>();
                    if (buffered_frame_nals != null)
                        GOPFrames.Add(buffered_frame_nals);
                    frame_info frame;
                    try
                    {
                        do
                        {
                            FrameNals frameNal = new FrameNals();
                            not_finish = GetNextNalUnit(bsr, out frameNal.rbspes, out frameNal.offset, out frameNal.size);
                            // Top three bits of the first NAL's payload; for a delimiter this is
                            // primary_pic_type.
                            frameNal.frameType = (byte)(frameNal.rbspes[0].bitReader.buffer[0] >> 5);
                            frameNal.GOPstart = HaveSeqParameterSet(frameNal);

                            // The unit ends the stream when its last NAL has type 10 or 11.
                            int nut = frameNal.rbspes[frameNal.rbspes.Count - 1].nal_unit_type;
                            frameNal.end_of_stream = (nut == 10 || nut == 11);

                            // The first GOP takes every unit; later GOPs leave out the GOP-start
                            // unit that ends them, since it is buffered as the start of the next
                            // one.
                            if (buffered_frame_nals == null || !frameNal.GOPstart)
                                GOPFrames.Add(frameNal);

                            // Before any GOP start, the first one seen is only buffered and
                            // collection goes on, so the first GOP runs from the file start up to,
                            // not including, the second SPS unit. Afterwards a GOP start, or the
                            // end of the stream, ends this GOP.
                            if (frameNal.GOPstart || !not_finish)
                            {
                                if (buffered_frame_nals == null)
                                {
                                    if (frameNal.end_of_stream)
                                        break;
                                    else
                                        buffered_frame_nals = frameNal;
                                }
                                else
                                {
                                    buffered_frame_nals = frameNal;
                                    break;
                                }
                            }
                        } while (not_finish);

                        int startprocessing = 0;
                        int BAfteri = 0;

                        // Walks units from index 1, closing the count of the previous anchor at
                        // each type below 2 and marking the rest -1. Example: types I B B P B B
                        // give counts 2, -1, -1, 2, -1, -1.
                        for (int j = 1; j < GOPFrames.Count; j++)
                        {
                            if (GOPFrames[j].frameType < 2)
                            {
                                GOPFrames[startprocessing].BAfterCount = BAfteri;
                                startprocessing = j;
                                BAfteri = 0;
                            }
                            else
                            {
                                GOPFrames[j].BAfterCount = -1;
                                BAfteri++;
                            }
                        }
                        GOPFrames[startprocessing].BAfterCount = BAfteri;

                        // With no anchor after index 0 and the first two units both of type 7, the
                        // first is marked -1 instead of getting the whole count.
                        if (startprocessing == 0 && GOPFrames.Count > 1)
                            if (GOPFrames[0].frameType == 7)
                                if (GOPFrames[1].frameType == 7)
                                    GOPFrames[startprocessing].BAfterCount = -1;

                        startprocessing = 0;
                        double BAfter = 0;
                        foreach (FrameNals frameNal in GOPFrames)
                        {
                            // Once the GOP's first unit is parsed, its SPS VUI replaces the stored
                            // one for the rest of this GOP and for the next GOP's first unit.
                            if (Frames.Count > 0)
                                if (Frames[0].seq_parameter_set != null)
                                    if (Frames[0].seq_parameter_set.vui_parameter != null)
                                        vui_parameters = Frames[0].seq_parameter_set.vui_parameter;

                            // With pic_struct 0 frames, a GOP starting at start_gop 0 gives
                            // d_index 0, 2, 4; at the next GOP start oldDTSOffset is 6,
                            // ParseRbspes resets dts_offset, and the first unit gets d_index 6
                            // while start_gop becomes 6.
                            int oldDTSOffset = dts_offset;

                            frame = ParseRbspes(frameNal.rbspes, vui_parameters, ref dts_offset, frameNal.GOPstart);
                            frame.size = frameNal.size;
                            frame.offset = frameNal.offset;
                            frame.end_of_stream = frameNal.end_of_stream;

                            Byte newDTSOffset = 2;
                            newDTSOffset = frame.DeltaTfiDivisor;
                            dts_offset = dts_offset + newDTSOffset;
                            // d_index uses the offset before this unit's own step is added.
                            frame.d_index = start_gop + oldDTSOffset;

                            frame.BAfterCount = frameNal.BAfterCount;

                            // start_gop only moves at the GOP's first unit, taking in the previous
                            // GOP's length.
                            if (GOPFrames.IndexOf(frameNal) == 0)
                                start_gop += oldDTSOffset;

                            Frames.Add(frame);
                            // Second count, from parsed delimiter types: B fields add 0.5, B
                            // frames 1.
                            if (frame.access_unit_delimiter.primary_pic_type < 2)
                            {
                                Frames[startprocessing].b_after_count = BAfter;
                                startprocessing = Frames.Count - 1;
                                BAfter = 0;
                            }
                            else
                            {
                                frame.b_after_count = -1;
                                BAfter += frame.pic_struct == 1 || frame.pic_struct == 2 ? 0.5 : 1;
                            }
                        }
                        Frames[startprocessing].b_after_count = BAfter;

                        frame_info[] arrayFrames = Frames.ToArray();
                        // Checks units in fixed pairs by position, (0,1), (2,3) and so on; when
                        // both are fields, the first has count 0 and the second more, the count is
                        // split, so 3 becomes 1 and 2.
                        for (int i = 0; i < arrayFrames.Length / 2; i++)
                        {
                            if (arrayFrames[i * 2 + 0].pic_struct == 1 || arrayFrames[i * 2 + 0].pic_struct == 2)
                                if (arrayFrames[i * 2 + 1].pic_struct == 1 || arrayFrames[i * 2 + 1].pic_struct == 2)
                                    if (arrayFrames[i * 2 + 0].BAfterCount == 0 && arrayFrames[i * 2 + 1].BAfterCount > 0)
                                    {
                                        arrayFrames[i * 2 + 0].BAfterCount = arrayFrames[i * 2 + 1].BAfterCount / 2;
                                        arrayFrames[i * 2 + 1].BAfterCount = arrayFrames[i * 2 + 1].BAfterCount - arrayFrames[i * 2 + 0].BAfterCount;
                                    }
                        }
                        for (int i = 0; i < arrayFrames.Length; i++)
                            arrayFrames[i].p_index = arrayFrames[i].d_index + (arrayFrames[i].BAfterCount *
                                ((arrayFrames[i].pic_struct >= 7 && arrayFrames[i].BAfterCount != -1) ? 3 : 1) + 1) * 2;

                        // Within runs of B units, compares pairs by dpb_output_delay and swaps
                        // their display positions when the first would be output later. Example: B
                        // at p_index 2 with delay 6 and B at 4 with delay 4 end at 4 and 2.
                        // rbspd_order alternates, so a run of three checks only its first two.
                        bool rbspd_order = false;
                        for (int i = 0; i < arrayFrames.Length; i++)
                        {
                            if (arrayFrames[i].access_unit_delimiter.primary_pic_type == 0 || arrayFrames[i].access_unit_delimiter.primary_pic_type == 1)
                            {
                                rbspd_order = false;
                            }
                            else
                            {
                                if (rbspd_order)
                                {
                                    if (arrayFrames[i - 1].dpb_output_delay > arrayFrames[i].dpb_output_delay)
                                    {
                                        Int64 p = arrayFrames[i - 1].p_index;
                                        arrayFrames[i - 1].p_index = arrayFrames[i].p_index;
                                        arrayFrames[i].p_index = p;
                                        arrayFrames[0].dec_d = true;
                                    }
                                    rbspd_order = false;
                                }
                                else
                                    rbspd_order = true;
                            }
                        }

                        return arrayFrames;
                    }
                    catch (LastGOPDefective)
                    {
                    }
                    catch (UeofException)
                    {
                    }
                    // Either exception ends the stream for Load: null is returned and not_finish
                    // forced false, so no further reads happen.
                    not_finish = false;
                    return null;
                }
            };

            #endregion

            #region Fields for calculate errors

            /// <summary>
            /// Sum of access unit sizes in a GOP; 0 for null.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private Int64 GopSize(frame_info[] GOP)
            {
                Int64 ret = 0;
                if (GOP == null)
                    return ret;
                foreach (frame_info f in GOP)
                    ret += f.size;
                return ret;
            }

            #endregion

            /// <summary>
            /// B-pyramid detection state carried across all GOPs.
            /// </summary>
            BPyrDetection BPyr = new BPyrDetection();
            class BPyrDetection
            {
                /// <summary>
                /// frameNum counts units already written, fullPicOrder is the current unit's
                /// display position in frame steps, and frameDepth is the threshold that triggers
                /// the DTS shift.
                /// </summary>
                public Int64 frameNum;
                public Int64 fullPicOrder;
                public Int64 frameDepth;

                [MethodImpl(MethodImplOptions.NoInlining)]
                public BPyrDetection()
                {
                    // Threshold 1; lowered to 0 for pic_order_cnt_type 2 streams.
                    frameDepth = 1;
                }
            }

            /// <summary>
            /// p_index of the stream's first unit; CalculateTS subtracts it, so that unit's PTS is
            /// 131070.
            /// </summary>
            private Int64 first_frame_order_length;
            /// <summary>
            /// Set after the first GOP; later GOPs are compared with their predecessor instead.
            /// </summary>
            private bool firstTimeParametersSet = false;

            /// <summary>
            /// Euclid's algorithm: GetGcd(50, 2) calls GetGcd(2, 0) and returns 2, so time_scale 50
            /// and num_units_in_tick 2 reduce to 25/1, the same as 100/4.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private int GetGcd(int a, int b)
            {
                // если одно из двух чисел равно 0, то наибольший общий делитель - их сумма
                if (b == 0)
                    return a;
                return GetGcd(b, a % b);
            }

            /// <summary>
            /// Walks every GOP of the stream once. The first GOP sets the timestamp scale and
            /// stream properties; each later GOP is compared with the previous one, and every GOP
            /// is checked against length limits; each access unit becomes one .mom record and one
            /// .mom.txt row. At the end an EOF record with the end time is written and duration is
            /// set. Exceptions are logged and the input is closed on every path.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Load(BufferedStream bsr, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName, SpiReader spi)
            {
                FileStream momtxtfile = null;
                StreamWriter momtxtstream = null;

                // The .tmp file gets one picture type letter per unit and a blank line per GOP.
                if (momtxt != null)
                {
                    momtxtfile = new FileStream(FileBase + ".tmp", FileMode.Create, FileAccess.Write, FileShare.Read);
                    momtxtstream = new StreamWriter(new BufferedStream(momtxtfile, 65536));
                    momtxtstream.WriteLine("Size         Offset                     DTS     PDTS           PTS");
                }

                // countOfGOPs counts GOPs already finished and appears in log items as countOfGOPs
                // + 1, the number of the GOP being checked.
                Int64 countOfGOPs = 0;
                GOPsMaker gopm = new GOPsMaker(bsr);

                try
                {
                    #region Variables for video_sequence

                    bool not_finish;
                    frame_info[] frames = null;
                    // Values of the previous GOP, stored at the end of each iteration and compared
                    // at the start of the next.
                    Byte profile_idc_temp = 0;
                    Byte level_idc_temp = 0;
                    UInt64 pic_width_in_mbs_minus1_temp = 0;
                    UInt64 pic_height_in_map_units_minus1_temp = 0;
                    Byte bit_rate_scale_temp = 0;
                    Byte cpb_size_scale_temp = 0;
                    UInt64 bit_rate_temp = 0;
                    UInt64 cpb_size_temp = 0;
                    Byte aspect_ratio_idc_temp = 0;
                    int time_scale_temp = 0;
                    int num_units_in_tick_temp = 0;
                    bool frame_mbs_only_flag_temp = false;
                    bool entropy_coding_mode_flag_temp = false;

                    // haveSeqSermination: the previous GOP ended a sequence and SPI is present.
                    // lastDIndex is the last d_index written, spiShift the total index correction
                    // from SPI, and seqsTermination the sequence count for the final SPI check.
                    bool haveSeqSermination = false;
                    Int64 lastDIndex = 0;
                    Int64 spiShift = 0;
                    int seqsTermination = 0;
                    #endregion

                    do
                    {
                        #region get new GOP
                        // not_finish turns false when the stream is used up; the loop still
                        // processes this last GOP.
                        frame_info[] nextFrames = gopm.GetNextGOP(out not_finish);
                        // A truncated final GOP yields null; the previous GOP stays the last one.
                        if (nextFrames == null)
                            break;
                        frames = nextFrames;
                        GOP_count++;

                        // A GOP ending with type 10 or 11 closes one sequence.
                        if (frames[frames.Length - 1].end_of_stream)
                            seqsTermination++;
                        #endregion

                        units_count += (Int64)frames.Length;

                        if (frames.Length > max_numbers_of_fields_in_GOP)
                            max_numbers_of_fields_in_GOP = frames.Length;

                        Int64 allframesOffset = 0;
                        #region First GOP init parameters
                        // Properties of the first GOP become the stream's values; every later GOP
                        // only compares with its predecessor.
                        if (!firstTimeParametersSet)
                        {
                            chroma_format_idc = frames[0].seq_parameter_set.chroma_format_idc;
                            pic_width_in_mbs_minus1 = frames[0].seq_parameter_set.pic_width_in_mbs_minus1;
                            pic_height_in_map_units_minus1 = frames[0].seq_parameter_set.pic_height_in_map_units_minus1;
                            frame_mbs_only_flag = frames[0].seq_parameter_set.frame_mbs_only_flag;
                            mb_adaptive_frame_field_flag = frames[0].seq_parameter_set.mb_adaptive_frame_field_flag;
                            pic_struct = frames[0].pic_struct;
                            frame_cropping_flag = frames[0].seq_parameter_set.frame_cropping_flag;
                            frame_crop_left_offset = frames[0].seq_parameter_set.frame_crop_left_offset;
                            frame_crop_right_offset = frames[0].seq_parameter_set.frame_crop_right_offset;
                            frame_crop_top_offset = frames[0].seq_parameter_set.frame_crop_top_offset;
                            frame_crop_bottom_offset = frames[0].seq_parameter_set.frame_crop_bottom_offset;

                            // Without VUI timing the timestamp scale is unknown, so mapping stops;
                            // the exception reaches the general catch and is logged there as well.
                            if (!frames[0].seq_parameter_set.vui_parameters_present_flag)
                            {
                                ewl.Add(new FieldNotPresentButNeedForCalculateLogItem("vui_parameters_present_flag"));
                                throw new NotExistValueException("vui_parameters_present_flag is needed for MOM creating but in this video it does not present");
                            }
                            if (!frames[0].seq_parameter_set.vui_parameter.timing_info_present_flag)
                            {
                                ewl.Add(new FieldNotPresentButNeedForCalculateLogItem("timing_info_present_flag"));
                                throw new NotExistValueException("timing_info_present_flag is needed for MOM creating but in this video it does not present");
                            }

                            // Warnings only; mapping continues.
                            if (!frames[0].seq_parameter_set.vui_parameter.fixed_frame_rate_flag)
                                ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.fixed_frame_rate_flag,
                                    "fixed_frame_rate_flag", 0, 1));

                            if (frames[0].seq_parameter_set.gaps_in_frame_num_value_allowed_flag)
                                ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.gaps_in_frame_num_value_allowed_flag,
                                    "gaps_in_frame_num_value_allowed_flag", 1, 0));

                            if (frames[0].seq_parameter_set.vui_parameter.nal_hrd_parameters_present_flag)
                                if (!frames[0].seq_parameter_set.vui_parameter.fixed_frame_rate_flag)
                                    ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.low_delay_hrd_flag,
                                        "Earlier: low_delay_hrd_flag", 0, 1));

                            // Ticks per index unit come from these two: num_units_in_tick 1001 and
                            // time_scale 60000 give 90,090,000 / 60000 = 1501.5 ticks per unit,
                            // 3003 per frame.
                            FrameRateMultiplier = (Int64)frames[0].seq_parameter_set.vui_parameter.num_units_in_tick * 2 * 45000;
                            FrameRateDivisor = (Int64)frames[0].seq_parameter_set.vui_parameter.time_scale;
                            // The first unit's display position becomes time zero for all
                            // timestamps.
                            first_frame_order_length = frames[0].p_index;
                            start_time = frames[0].time;

                            progressive = frames[0].seq_parameter_set.frame_mbs_only_flag;

                            // Chooses a code from the coded size in macroblocks, (minus1 + 1) × 16
                            // pixels, per field when interlaced: width 44 is 720 pixels, height 14
                            // is 240 lines per field and 29 is 480 progressive lines. A matching
                            // size with the other scan type still gets its code, with the flag
                            // cleared and a warning; an unknown size gets a fallback code.
                            switch (frames[0].seq_parameter_set.pic_width_in_mbs_minus1)
                            {
                                case 44:
                                    switch (frames[0].seq_parameter_set.pic_height_in_map_units_minus1)
                                    {
                                        case 14:
                                            if (!progressive)
                                            {
                                                video_format = 1;
                                            }
                                            else
                                            {
                                                video_format = 1;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        case 17:
                                            if (!progressive)
                                            {
                                                video_format = 2;
                                            }
                                            else
                                            {
                                                video_format = 2;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        case 29:
                                            if (progressive)
                                            {
                                                video_format = 3;
                                                can_be_primary = false;
                                            }
                                            else
                                            {
                                                video_format = 3;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        case 35:
                                            if (progressive)
                                            {
                                                video_format = 7;
                                                can_be_primary = false;
                                            }
                                            else
                                            {
                                                video_format = 7;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        default:
                                            if (progressive)
                                                video_format = 3;
                                            else
                                                video_format = 1;
                                            video_format_correct = false;
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                    new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                    new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                    new NameValue("progressive", progressive)));

                                            break;
                                    }
                                    break;
                                // 80 × 16 = 1280 pixels wide; 45 × 16 = 720 progressive lines is
                                // the expected height.
                                case 79:
                                    if (frames[0].seq_parameter_set.pic_height_in_map_units_minus1 == 44 && progressive)
                                        video_format = 5;
                                    else
                                    {
                                        video_format = 5;
                                        video_format_correct = false;
                                        ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                            "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                new NameValue("progressive", progressive)));
                                    }
                                    break;
                                // 90 × 16 = 1440 pixels wide; height 33 is 544 lines per field and
                                // 67 is 1088 progressive lines.
                                case 89:
                                    switch (frames[0].seq_parameter_set.pic_height_in_map_units_minus1)
                                    {
                                        case 33:
                                            if (!progressive)
                                                video_format = 4;
                                            else
                                            {
                                                video_format = 4;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        case 67:
                                            if (progressive)
                                                video_format = 6;
                                            else
                                            {
                                                video_format = 6;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        default:
                                            if (progressive)
                                                video_format = 6;
                                            else
                                                video_format = 4;
                                            video_format_correct = false;
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                    new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                    new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                    new NameValue("progressive", progressive)));
                                            break;
                                    }
                                    break;
                                // 120 × 16 = 1920 pixels wide, with the same height rules as the
                                // 1440 case.
                                case 119:
                                    switch (frames[0].seq_parameter_set.pic_height_in_map_units_minus1)
                                    {
                                        case 33:
                                            if (!progressive)
                                                video_format = 4;
                                            else
                                            {
                                                video_format = 4;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        case 67:
                                            if (progressive)
                                                video_format = 6;
                                            else
                                            {
                                                video_format = 6;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        default:
                                            if (progressive)
                                                video_format = 6;
                                            else
                                                video_format = 4;
                                            video_format_correct = false;
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                    new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                    new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                    new NameValue("progressive", progressive)));
                                            break;
                                    }
                                    break;
                                // 240 × 16 = 3840 pixels wide; height 134 is 135 × 16 = 2160
                                // lines.
                                case 239://UHD
                                    switch (frames[0].seq_parameter_set.pic_height_in_map_units_minus1)
                                    {
                                        case 33:
                                            if (!progressive)
                                                video_format = 4;
                                            else
                                            {
                                                video_format = 4;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        case 67:
                                            if (progressive)
                                                video_format = 6;
                                            else
                                            {
                                                video_format = 6;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        case 134:
                                            if (progressive)
                                                video_format = 6;
                                            else
                                            {
                                                video_format = 6;
                                                video_format_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                    "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                        new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                        new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                        new NameValue("progressive", progressive)));
                                            }
                                            break;
                                        default:
                                            if (progressive)
                                                video_format = 6;
                                            else
                                                video_format = 4;
                                            video_format_correct = false;
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                                "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                                    new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                                    new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                                    new NameValue("progressive", progressive)));
                                            break;
                                    }
                                    break;
                                default:
                                    if (frames[0].seq_parameter_set.frame_mbs_only_flag)
                                    {
                                        video_format = 3;
                                    }
                                    else
                                        video_format = 1;
                                    video_format_correct = false;
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format,
                                        "Video Format", MediaFile.VideoFormatText(video_format), 1,
                                            new NameValue("pic_width_in_mbs_minus1", frames[0].seq_parameter_set.pic_width_in_mbs_minus1),
                                            new NameValue("pic_height_in_map_units_minus1", frames[0].seq_parameter_set.pic_height_in_map_units_minus1),
                                            new NameValue("progressive", progressive)));

                                    break;
                            }

                            // Crop units: 1 horizontally and 2 - frame_mbs_only vertically without
                            // chroma, otherwise the chroma subsampling factors, the vertical one
                            // doubled for field coding.
                            int frame_mbs_only = frames[0].seq_parameter_set.frame_mbs_only_flag ? 1 : 0;

                            byte crop_unit_x, crop_unit_y;
                            if (frames[0].seq_parameter_set.chroma_format_idc == 0)
                            {
                                crop_unit_x = 1;
                                crop_unit_y = (byte)(2 - frame_mbs_only);
                            }
                            else
                            {
                                byte SubWidthC = 0, SubHeightC = 0;
                                if (frames[0].seq_parameter_set.chroma_format_idc == 3)
                                    SubWidthC = 1;
                                else
                                    SubWidthC = 2;

                                if (frames[0].seq_parameter_set.chroma_format_idc == 1)
                                    SubHeightC = 2;
                                else
                                    SubHeightC = 1;

                                crop_unit_x = SubWidthC;
                                crop_unit_y = (byte)(SubHeightC * (2 - frame_mbs_only));

                            }

                            // Example: width minus1 119 gives 1920; with chroma_format_idc 1 and
                            // progressive height minus1 67 the height is 1088, and crop bottom 4
                            // with crop_unit_y 2 leaves 1080.
                            width = (int)(frames[0].seq_parameter_set.pic_width_in_mbs_minus1 * 16UL + 16);
                            width -= (int)(frames[0].seq_parameter_set.frame_crop_left_offset + frames[0].seq_parameter_set.frame_crop_right_offset) * crop_unit_x;
                            height = (2 - frame_mbs_only) * (int)(frames[0].seq_parameter_set.pic_height_in_map_units_minus1 * 16UL + 16);
                            height -= (int)(frames[0].seq_parameter_set.frame_crop_top_offset + frames[0].seq_parameter_set.frame_crop_bottom_offset) * crop_unit_y;

                            // Rate = time_scale / (2 × num_units_in_tick), matched in narrow
                            // windows: 60000 / 2002 = 29.97 gives 4 and 50 / 2 = 25 gives 3; an
                            // unmatched rate stores 1 and logs a warning.
                            UInt32 time_scale_value = frames[0].seq_parameter_set.vui_parameter.time_scale;
                            int num_units_in_tick_value = (int)frames[0].seq_parameter_set.vui_parameter.num_units_in_tick;
                            float RealFrameRate = (float)(int)time_scale_value / (float)(num_units_in_tick_value * 2);
                            if (RealFrameRate > 23.975024627685546 && RealFrameRate < 23.977024627685548)
                                frame_rate = 1;
                            else if (RealFrameRate > 23.999 && RealFrameRate < 24.001)
                                frame_rate = 2;
                            else if (RealFrameRate > 24.999 && RealFrameRate < 25.001)
                                frame_rate = 3;
                            else if (RealFrameRate > 29.969029830932616 && RealFrameRate < 29.97102983093262)
                                frame_rate = 4;
                            else if (RealFrameRate > 29.999 && RealFrameRate < 30.001)
                                frame_rate = 5;
                            else if (RealFrameRate > 49.999 && RealFrameRate < 50.001)
                                frame_rate = 6;
                            else if (RealFrameRate > 59.93905966186524 && RealFrameRate < 59.94105966186523)  //59.94
                                frame_rate = 7;
                            else if (RealFrameRate > 59.999 && RealFrameRate < 60.001)
                                frame_rate = 8;
                            else if (RealFrameRate > 99.999 && RealFrameRate < 100.001)
                                frame_rate = 9;
                            else if (RealFrameRate > 119.999 && RealFrameRate < 120.001)
                                frame_rate = 10;
                            else
                            {
                                frame_rate = 1;
                                frame_rate_correct = false;
                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.frame_rate,
                                    "Frame Rate", MediaFile.FrameRateText(frame_rate), 1,
                                        new NameValue("time_scale", frames[0].seq_parameter_set.vui_parameter.time_scale),
                                        new NameValue("num_units_in_tick", frames[0].seq_parameter_set.vui_parameter.num_units_in_tick)));

                            }

                            // These copies only feed the .mes summary.
                            if (frames[0].pic_parameter_set != null)
                                entropy_coding_mode_flag = frames[0].pic_parameter_set.entropy_coding_mode_flag;
                            if (frames[0].seq_parameter_set != null)
                            {
                                constraint_set0_flag = frames[0].seq_parameter_set.constraint_set0_flag;
                                constraint_set1_flag = frames[0].seq_parameter_set.constraint_set1_flag;
                                constraint_set2_flag = frames[0].seq_parameter_set.constraint_set2_flag;
                                constraint_set3_flag = frames[0].seq_parameter_set.constraint_set3_flag;
                                if (frames[0].seq_parameter_set.vui_parameter != null)
                                {
                                    timing_info_present_flag = frames[0].seq_parameter_set.vui_parameter.timing_info_present_flag;
                                    num_units_in_tick = frames[0].seq_parameter_set.vui_parameter.num_units_in_tick;
                                    time_scale = frames[0].seq_parameter_set.vui_parameter.time_scale;
                                    fixed_frame_rate_flag = frames[0].seq_parameter_set.vui_parameter.fixed_frame_rate_flag;
                                    colour_description_present_flag = frames[0].seq_parameter_set.vui_parameter.colour_description_present_flag;
                                    colour_primaries = frames[0].seq_parameter_set.vui_parameter.colour_primaries;
                                    transfer_characteristics = frames[0].seq_parameter_set.vui_parameter.transfer_characteristics;
                                    matrix_coefficients = frames[0].seq_parameter_set.vui_parameter.matrix_coefficients;
                                }
                            }

                            // First guess: 2 for aspect_ratio_idc 2 or 3, otherwise 3; refined per
                            // video format below.
                            if (frames[0].seq_parameter_set.vui_parameter.aspect_ratio_info_present_flag)
                            {
                                aspect_ration = frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc == 2 ||
                                    frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc == 3 ? 2 : 3;
                                aspect_ratio_idc = frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc;
                                sar_width = frames[0].seq_parameter_set.vui_parameter.sar_width;
                                sar_height = frames[0].seq_parameter_set.vui_parameter.sar_height;
                            }
                            else
                                aspect_ration = 3;


                            // Each video format accepts certain aspect_ratio_idc values; others
                            // store 3, clear the flag and log. For formats 1 and 3, value 255
                            // clears the flag without a log item. For formats 4 and 6 a cropped
                            // width of 1920 needs 1, and other widths accept 14 or 255.
                            if (frames[0].seq_parameter_set.vui_parameter.aspect_ratio_info_present_flag)
                            {
                                switch (video_format)
                                {

                                    case 1:
                                    case 3:
                                        switch (frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc)
                                        {
                                            case 3:
                                                aspect_ration = 2; break;
                                            case 4:
                                            case 5:
                                                aspect_ration = 3; break;
                                            case 255:
                                                aspect_ration = 3;
                                                aspect_ration_correct = false;
                                                break;
                                            default:
                                                aspect_ration = 3;
                                                aspect_ration_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                    "Aspect Ration", MediaFile.AspectRatioText(aspect_ration), 1,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("aspect_ratio_idc", frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc)));
                                                break;
                                        }
                                        break;
                                    case 2:
                                    case 7:
                                        switch (frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc)
                                        {
                                            case 2:
                                                aspect_ration = 2; break;
                                            case 4:
                                                aspect_ration = 3; break;
                                            default:
                                                aspect_ration = 3;
                                                aspect_ration_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                    "Aspect Ration", MediaFile.AspectRatioText(aspect_ration), 1,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("aspect_ratio_idc", frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc)));
                                                break;
                                        }
                                        break;
                                    case 5:
                                        if (frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc == 1)
                                            aspect_ration = 3;
                                        else
                                        {
                                            aspect_ration = 3;
                                            aspect_ration_correct = false;
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                    "Aspect Ration", MediaFile.AspectRatioText(aspect_ration), 1,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("aspect_ratio_idc", frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc)));
                                        }
                                        break;
                                    case 6:
                                    case 4:
                                        if (width == 1920)
                                        {
                                            if (frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc == 1)
                                                aspect_ration = 3;
                                            else
                                            {
                                                aspect_ration = 3;
                                                aspect_ration_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                        "Aspect Ration", MediaFile.AspectRatioText(aspect_ration), 1,
                                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                            new NameValue("aspect_ratio_idc", frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc)));
                                            }

                                        }
                                        else
                                        {
                                            if (frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc == 14 || frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc == 255)
                                                aspect_ration = 3;
                                            else
                                            {
                                                aspect_ration = 3;
                                                aspect_ration_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                        "Aspect Ration", MediaFile.AspectRatioText(aspect_ration), 1,
                                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                            new NameValue("aspect_ratio_idc", frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc)));
                                            }
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                // Without aspect info the flag is cleared and the missing flag is
                                // logged.
                                aspect_ration_correct = false;
                                if (frames[0].seq_parameter_set.vui_parameter.aspect_ratio_info_present_flag)
                                {
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                        "Aspect Ration", MediaFile.AspectRatioText(aspect_ration), 1,
                                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                            new NameValue("aspect_ratio_idc", frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc)));
                                }
                                else
                                {
                                    ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                        "Aspect Ration", MediaFile.AspectRatioText(aspect_ration), 1,
                                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                            new NameValue("aspect_ratio_info_present_flag", frames[0].seq_parameter_set.vui_parameter.aspect_ratio_info_present_flag)));
                                }
                            }
                            // Warnings for profiles other than 77 and 100 and for levels outside
                            // 30, 31, 32, 40 and 41; formats 4 to 6 additionally need level 40 or
                            // 41.
                            Profile = frames[0].seq_parameter_set.profile_idc;
                            Level = frames[0].seq_parameter_set.level_idc;
                            if (
                                (frames[0].seq_parameter_set.profile_idc != 77) &&
                                (frames[0].seq_parameter_set.profile_idc != 100))
                            {
                                ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.Profile,
                                    "Profile", frames[0].seq_parameter_set.profile_idc, 1, 77, 100));

                            }
                            if (
                                (frames[0].seq_parameter_set.level_idc != 41) &&
                                (frames[0].seq_parameter_set.level_idc != 40) &&
                                (frames[0].seq_parameter_set.level_idc != 32) &&
                                (frames[0].seq_parameter_set.level_idc != 31) &&
                                (frames[0].seq_parameter_set.level_idc != 30))
                            {
                                ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.Level,
                                    "Level", frames[0].seq_parameter_set.level_idc, 1, new object[] { 41, 40, 32, 31, 30 }));

                            }

                            if (video_format == 4 || video_format == 5 || video_format == 6)
                                if ((Level != 41) && (Level != 40))
                                    ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.profile_level_video_format,
                                        new NameValue("Profile", Profile), new NameValue("Level", Level),
                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format))));

                            // Bit rate and CPB size above 40,000,000 and 30,000,000 are flagged,
                            // but the values are kept.
                            frames[0].seq_parameter_set.GetBitRateAndCpbSize(out bit_rate, out cpb_size, out bit_rate_scale, out cpb_size_scale);

                            if (bit_rate > 40000000)
                            {
                                bit_rate_is_correct = false;
                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.bit_rate,
                                    "bit rate", bit_rate, 1, 40000000));
                            }

                            if (cpb_size > 30000000)
                            {
                                cpb_size_is_correct = false;
                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.cpb_size,
                                    "CPB Size",  cpb_size, 1, 30000000));
                            }

                            firstTimeParametersSet = true;
                        }
                        #endregion

                        #region Other GOP Check parameters
                        else
                        {
                            // Compares this GOP with the previous one and logs each difference
                            // with this GOP's number; the values kept for the summary stay those
                            // of the first GOP.
                            if (profile_idc_temp != frames[0].seq_parameter_set.profile_idc)
                                ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.profile_idc, "Profile",
                                    frames[0].seq_parameter_set.profile_idc, (int)countOfGOPs + 1, profile_idc_temp));
                            if (level_idc_temp != frames[0].seq_parameter_set.level_idc)
                                ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.level_idc, "Level",
                                    frames[0].seq_parameter_set.level_idc, (int)countOfGOPs + 1, level_idc_temp));
                            if (pic_width_in_mbs_minus1_temp != frames[0].seq_parameter_set.pic_width_in_mbs_minus1)
                                ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.pic_width_in_mbs_minus1, "pic_width_in_mbs_minus1",
                                    frames[0].seq_parameter_set.pic_width_in_mbs_minus1, (int)countOfGOPs + 1, pic_width_in_mbs_minus1_temp));
                            if (pic_height_in_map_units_minus1_temp != frames[0].seq_parameter_set.pic_height_in_map_units_minus1)
                                ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.pic_height_in_map_units_minus1, "pic_height_in_map_units_minus1",
                                    frames[0].seq_parameter_set.pic_height_in_map_units_minus1, (int)countOfGOPs + 1, pic_height_in_map_units_minus1_temp));
                            if (frames[0].seq_parameter_set.vui_parameter != null)
                            {
                                if (aspect_ratio_idc_temp != frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc)
                                    ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.aspect_ratio_idc, "aspect_ratio_idc",
                                        frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc, (int)countOfGOPs + 1, aspect_ratio_idc_temp));

                                // Frame rates are compared as reduced fractions, so 50/2 and 100/4
                                // both become 25/1 and count as equal.
                                int temp_time_scale = (int)frames[0].seq_parameter_set.vui_parameter.time_scale;
                                int temp_num_units_in_tick = (int)frames[0].seq_parameter_set.vui_parameter.num_units_in_tick;
                                int d = GetGcd(temp_time_scale, temp_num_units_in_tick);
                                temp_time_scale /= d;
                                temp_num_units_in_tick /= d;
                                if (time_scale_temp != temp_time_scale || num_units_in_tick_temp != temp_num_units_in_tick)
                                    ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.frame_rate, "Frame Rate",
                                        temp_time_scale.ToString() + "/" + temp_num_units_in_tick.ToString(), (int)countOfGOPs + 1,
                                        time_scale_temp.ToString() + "/" + num_units_in_tick_temp.ToString()));

                            }

                            UInt64 temp_bit_rate;
                            UInt64 temp_cpb_size;
                            Byte temp_bit_rate_scale;
                            Byte temp_cpb_size_scale;
                            frames[0].seq_parameter_set.GetBitRateAndCpbSize(out temp_bit_rate, out temp_cpb_size, out temp_bit_rate_scale, out temp_cpb_size_scale);

                            if (bit_rate_temp != temp_bit_rate)
                                ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.bit_rate, "bit rate",
                                    temp_bit_rate, (int)countOfGOPs + 1, bit_rate_temp));
                            if (cpb_size_temp != temp_cpb_size)
                                ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.cpb_size, "CPB Size",
                                    temp_cpb_size, (int)countOfGOPs + 1, cpb_size_temp));

                            if (frame_mbs_only_flag_temp != frames[0].seq_parameter_set.frame_mbs_only_flag)
                                ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.frame_mbs_only_flag, "Frame MBs Only Flag",
                                    frames[0].seq_parameter_set.frame_mbs_only_flag, (int)countOfGOPs + 1, frame_mbs_only_flag_temp));

                            if (frames[0].pic_parameter_set != null)
                                if (entropy_coding_mode_flag_temp != frames[0].pic_parameter_set.entropy_coding_mode_flag)
                                    ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.entropy_coding_mode_flag, "Entropy Coding Mode Flag",
                                        frames[0].pic_parameter_set.entropy_coding_mode_flag, (int)countOfGOPs + 1, entropy_coding_mode_flag_temp));
                        }
                        #endregion

                        Int64 size_gop = 0;

                        #region Check number of fields in GOP
                        // The GOP length limit depends on video format and frame rate and doubles
                        // when the bit rate is at or below 15,000,000: format 1 at rate 4 allows
                        // 60 units above that bit rate and 120 otherwise. frames.Length counts
                        // access units. The check runs for every GOP, so a bad format and rate
                        // pair is logged once per GOP.
                        if (bit_rate > 15000000)
                        {
                            switch (video_format)
                            {
                                case 1:
                                    if (frame_rate == 4)
                                    {
                                        if (frames.Length > 60)
                                        {
                                            ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 60,
                                                    new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                    new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                    new NameValue("bit rate", bit_rate)));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                        }
                                    }
                                    else
                                    {
                                        ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                            new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                        max_numbers_of_fields_in_GOP_correct = false;
                                    }
                                    break;
                                case 2:
                                    if (frame_rate == 3)
                                    {
                                        if (frames.Length > 50)
                                        {
                                            ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 50,
                                                    new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                    new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                    new NameValue("bit rate", bit_rate)));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                        }
                                    }
                                    else
                                    {
                                        ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                            new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                        max_numbers_of_fields_in_GOP_correct = false;
                                    }
                                    break;
                                case 3:
                                    if (frame_rate != 1 && frame_rate != 2 && frame_rate != 4)
                                        ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                            new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                    break;
                                case 7:
                                    if (frame_rate != 3)
                                        ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                            new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                    break;
                                case 4:
                                    switch (frame_rate)
                                    {
                                        case 3:
                                            if (frames.Length > 50)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 50,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        case 4:
                                            if (frames.Length > 60)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 60,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        default:
                                            ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                                new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                            break;
                                    }
                                    break;
                                case 6:
                                    switch (frame_rate)
                                    {
                                        case 1:
                                        case 2:
                                            if (frames.Length > 24)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 24,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        default:
                                            ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                                new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                            break;
                                    }
                                    break;
                                case 5:
                                    switch (frame_rate)
                                    {
                                        case 7:
                                            if (frames.Length > 60)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 60,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        case 6:
                                            if (frames.Length > 50)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 50,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        case 1:
                                        case 2:
                                            if (frames.Length > 24)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 24,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        default:
                                            ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                                new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                            break;
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            switch (video_format)
                            {
                                case 1:
                                    if (frame_rate == 4)
                                    {
                                        if (frames.Length > 120)
                                        {
                                            ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 120,
                                                    new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                    new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                    new NameValue("bit rate", bit_rate)));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                        }
                                    }
                                    else
                                    {
                                        ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                            new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                        max_numbers_of_fields_in_GOP_correct = false;
                                    }
                                    break;
                                case 2:
                                    if (frame_rate == 3)
                                    {
                                        if (frames.Length > 100)
                                        {
                                            ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 100,
                                                    new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                    new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                    new NameValue("bit rate", bit_rate)));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                        }
                                    }
                                    else
                                    {
                                        ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                            new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                        max_numbers_of_fields_in_GOP_correct = false;
                                    }
                                    break;
                                case 3:
                                    if (frame_rate != 1 && frame_rate != 2 && frame_rate != 4)
                                        ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                            new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                    break;
                                case 7:
                                    if (frame_rate != 3)
                                        ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                            new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                            new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                    break;
                                case 4:
                                    switch (frame_rate)
                                    {
                                        case 3:
                                            if (frames.Length > 100)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 100,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        case 4:
                                            if (frames.Length > 120)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 120,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        default:
                                            ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                                new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                            break;
                                    }
                                    break;
                                case 6:
                                    switch (frame_rate)
                                    {
                                        case 1:
                                        case 2:
                                            if (frames.Length > 48)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 48,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        default:
                                            ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                                new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                            break;
                                    }
                                    break;
                                case 5:
                                    switch (frame_rate)
                                    {
                                        case 7:
                                            if (frames.Length > 120)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 120,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        case 6:
                                            if (frames.Length > 100)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 100,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        case 1:
                                        case 2:
                                            if (frames.Length > 48)
                                            {
                                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP,
                                                    "Number of fields in GOP", frames.Length, (int)countOfGOPs + 1, 48,
                                                        new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                        new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate)),
                                                        new NameValue("bit rate", bit_rate)));
                                                max_numbers_of_fields_in_GOP_correct = false;
                                            }
                                            break;
                                        default:
                                            ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate,
                                                new NameValue("Video Format", MediaFile.VideoFormatText(video_format)),
                                                new NameValue("Frame Rate", MediaFile.FrameRateText(frame_rate))));
                                            max_numbers_of_fields_in_GOP_correct = false;
                                            break;
                                    }
                                    break;
                            }
                        }
                        #endregion

                        // After a GOP that ended a sequence, the SPI entry replaces the actual
                        // index gap. Example: last d_index 1000, this GOP starts at 1002, SPI
                        // value 600: spiShift grows by 1200 - 2 = 1198, so this GOP's times start
                        // 1200 units after the previous last unit. Running out of SPI entries
                        // throws.
                        if (haveSeqSermination)
                        {
                            if (spi.Finish)
                                throw new Exception(string.Format("SPI is defective.\r\nNeed frames: {0}", spi.Count));
                            spiShift += 2L * spi.GetCurrentAndJumpToNext() - (frames[0].d_index - lastDIndex);
                        }

                        foreach (frame_info frame in frames)
                        {
                            // Display position in frame steps: p_index 6 with divisor 2 gives 2.
                            BPyr.fullPicOrder = frame.p_index / frame.DeltaTfiDivisor - 1;

                            // Logged per unit, with the GOP number.
                            if (frame.b_after_count > max_numbers_of_B_frames_between_I_and_P)
                                max_numbers_of_B_frames_between_I_and_P = frame.b_after_count;

                            if (frame.b_after_count > 3)
                            {
                                ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_B_frames,
                                    "Number of B frames",  max_numbers_of_B_frames_between_I_and_P, (int)countOfGOPs + 1, 3));
                                max_numbers_of_B_frames_between_I_and_P_is_correct = false;
                            }

                            UInt64 DTS;

                            // Before the rewrite twoFrameShift is 0, so the second form is the
                            // plain DTS; afterwards the index moves back 2 units, about one frame,
                            // in line with the shift applied to the stored records.
                            if (twoFrameShift > 0)
                                DTS = CalculateTS(frame.d_index + allframesOffset + spiShift, 2);
                            else
                                DTS = CalculateTS(frame.d_index + allframesOffset + spiShift) - twoFrameShift;

                            // Kept for the SPI gap at the next GOP.
                            lastDIndex = frame.d_index;

                            // PTS from p_index; it never takes the B-pyramid shift.
                            UInt64 o = CalculateTS(frame.p_index + spiShift);

                            // DTS values past the 5000th are not kept, so a rewrite can only move
                            // those first records.
                            if (DTSArr.Length < 5000)
                            {
                                Array.Resize(ref DTSArr, DTSArr.Length + 1);
                                DTSArr[DTSArr.Length - 1] = DTS;
                            }

                            size_gop += frame.size;

                            if (mom != null)
                            {
                                bool dtsShifted = BPyramidesDTSShifted && DTS != o;
                                mom.Write((byte)((((frame.seq_parameter_set != null) ? 1 : 0) << 4) | (((frame.access_unit_delimiter.primary_pic_type == 0 || frame.access_unit_delimiter.primary_pic_type == 1) || dtsShifted) ? 1 : 0)));
                                // Record layout, 25 bytes: flags, size as a high byte plus
                                // little-endian low 32 bits, 8-byte file offset, DTS and PTS each
                                // as a high byte plus low 32 bits, and one zero byte. DTS starts
                                // 14 bytes into the record.
                                mom.Write((byte)(frame.size >> 32));
                                mom.Write((uint)frame.size);
                                mom.Write(frame.offset);
                                mom.Write((byte)(DTS >> 32));
                                mom.Write((uint)DTS);
                                mom.Write((byte)(o >> 32));
                                mom.Write((uint)o);
                                mom.Write((byte)(0));
                            }


                            if (momtxt != null)
                            {
                                bool dtsShifted = BPyramidesDTSShifted && DTS != o;
                                // Text row: two X or _ flags matching the binary flags, then size,
                                // offset, DTS in decimal and 16 hex digits, PTS the same way, and
                                // the stream-end flag.
                                momtxt.WriteLine((frame.seq_parameter_set != null ? "X" : "_") + ((frame.access_unit_delimiter.primary_pic_type == 0 || frame.access_unit_delimiter.primary_pic_type == 1 || dtsShifted) ? "X" : "_") +
                                    frame.size.ToString().PadLeft(13) + " " + frame.offset.ToString().PadLeft(20) + " " +
                                    DTS.ToString().PadLeft(13) + " " + DTS.ToString("X16") + " " + o.ToString().PadLeft(12) + " " +
                                    o.ToString("X16") + " " + (frame.end_of_stream ? "Yes" : "No"));

                                // Picture type letter for the .tmp file; any type other than 1 or
                                // 2 prints I.
                                string strPPT = "I";
                                if (frame.access_unit_delimiter.primary_pic_type == 1)
                                    strPPT = "P";
                                if (frame.access_unit_delimiter.primary_pic_type == 2)
                                    strPPT = "B";
                                momtxtstream.Write(strPPT);

                                // Rows are kept only until the shift happens, since rows written
                                // afterwards already carry shifted values.
                                if (!BPyramidesDTSShifted && options.AVCOptions.ShiftDTSForBPyramides)
                                {
                                    Array.Resize(ref MTxtArr, MTxtArr.Length + 1);
                                    MTxtArr[MTxtArr.Length - 1].SPSPresent = frame.seq_parameter_set != null;
                                    MTxtArr[MTxtArr.Length - 1].primary_pic_type = frame.access_unit_delimiter.primary_pic_type;
                                    MTxtArr[MTxtArr.Length - 1].size = frame.size;
                                    MTxtArr[MTxtArr.Length - 1].offset = frame.offset;
                                    MTxtArr[MTxtArr.Length - 1].DTS = DTS;
                                    MTxtArr[MTxtArr.Length - 1].PTS = o;
                                    MTxtArr[MTxtArr.Length - 1].end_of_stream = frame.end_of_stream;
                                }
                            }
                            // B-pyramid check: when a unit is written more than frameDepth units
                            // after its display position (capped at 3), every stored DTS is moved
                            // back one frame. It runs at most once, since BPyramidesDTSShifted is
                            // then set.
                            if (mom != null && options.AVCOptions.ShiftDTSForBPyramides)
                            {
                                if (frame.seq_parameter_set != null)
                                    if (frame.seq_parameter_set.pic_order_cnt_type == 2)
                                        BPyr.frameDepth = 0;

                                // Example: the fifth unit (frameNum 4) with p_index 2 and divisor
                                // 2 has fullPicOrder 0 and depth 4, capped to 3, which is above
                                // the threshold 1.
                                Int64 BPyrFrameDepth = BPyr.frameNum - BPyr.fullPicOrder;
                                if (BPyrFrameDepth > 3)
                                    BPyrFrameDepth = 3;
                                if (BPyrFrameDepth > BPyr.frameDepth && BPyramidesDTSShifted == false)
                                {
                                    if (momtxt != null)
                                    {
                                        // Pending text is flushed before seeking, so none of it
                                        // lands at the new position. Rewritten rows have the same
                                        // padded widths as the originals while the numbers fit
                                        // their padding, so writing afterwards continues at the
                                        // old end.
                                        momtxt.Flush();
                                        momtxt.BaseStream.Position = 0;
                                        momtxt.WriteLine("Size         Offset                     DTS           DTS SubTC              PTS           PTS SubTC EOS");
                                    }
                                    // The current position is saved here and restored after
                                    // patching.
                                    Int64 CurPos = mom.BaseStream.Position;
                                    // The first DTS field is at 7 + 14 = 21: the header plus the
                                    // bytes before DTS in a record.
                                    Int64 filePosition = 21;
                                    twoFrameShift = GetOneFrameLen(2);
                                    for (Int64 i = 0; i < DTSArr.Length; i++)
                                    {
                                        UInt64 oldTS = DTSArr[i];
                                        // Each stored DTS moves back by twoFrameShift, 3003 ticks
                                        // in the 1001/60000 example.
                                        UInt64 newTS = oldTS - twoFrameShift;
                                        mom.BaseStream.Position = filePosition;
                                        mom.Write((byte)(newTS >> 32));
                                        mom.Write((uint)newTS);
                                        // 25 bytes on is the same field of the next record.
                                        filePosition += 1 + 1 + 4 + 8 + 1 + 4 + 1 + 4 + 1;

                                        if (momtxt != null)
                                            momtxt.WriteLine((MTxtArr[i].SPSPresent ? "X" : "_") +
                                                                ((MTxtArr[i].primary_pic_type == 0 || MTxtArr[i].primary_pic_type == 1) ? "X" : "_") +
                                                           MTxtArr[i].size.ToString().PadLeft(13) + " " + MTxtArr[i].offset.ToString().PadLeft(20) + " " +
                                                            newTS.ToString().PadLeft(13) + " " + newTS.ToString("X16") + " " + MTxtArr[i].PTS.ToString().PadLeft(12) + " " +
                                                            MTxtArr[i].PTS.ToString("X16") + " " + (MTxtArr[i].end_of_stream ? "Yes" : "No"));
                                    }
                                    mom.BaseStream.Position = CurPos;
                                    BPyramidesDTSShifted = true;
                                }
                            }

                            BPyr.frameNum++;
                        }

                        if (momtxt != null)
                        {
                            momtxtstream.WriteLine("");
                        }
                        {
                            UInt64 DTS = CalculateTS(frames[0].d_index + spiShift);
                            UInt64 o = CalculateTS(frames[0].p_index + spiShift);
                        }

                        // Only with SPI present does a sequence end trigger the gap correction at
                        // the next GOP.
                        haveSeqSermination = spi != null && frames[frames.Length - 1].end_of_stream;

                        profile_idc_temp = frames[0].seq_parameter_set.profile_idc;
                        level_idc_temp = frames[0].seq_parameter_set.level_idc;
                        pic_width_in_mbs_minus1_temp = frames[0].seq_parameter_set.pic_width_in_mbs_minus1;
                        pic_height_in_map_units_minus1_temp = frames[0].seq_parameter_set.pic_height_in_map_units_minus1;
                        if (frames[0].seq_parameter_set.vui_parameter != null)
                        {
                            aspect_ratio_idc_temp = frames[0].seq_parameter_set.vui_parameter.aspect_ratio_idc;
                            time_scale_temp = (int)frames[0].seq_parameter_set.vui_parameter.time_scale;
                            num_units_in_tick_temp = (int)frames[0].seq_parameter_set.vui_parameter.num_units_in_tick;
                            int d = GetGcd(time_scale_temp, num_units_in_tick_temp);
                            time_scale_temp /= d;
                            num_units_in_tick_temp /= d;
                        }

                        // Values for comparing the next GOP.
                        frames[0].seq_parameter_set.GetBitRateAndCpbSize(out bit_rate_temp, out cpb_size_temp, out bit_rate_scale_temp, out cpb_size_scale_temp);
                        frame_mbs_only_flag_temp = frames[0].seq_parameter_set.frame_mbs_only_flag;
                        if (frames[0].pic_parameter_set != null)
                            entropy_coding_mode_flag_temp = frames[0].pic_parameter_set.entropy_coding_mode_flag;

                        // Progress in MiB, matching MaxProgress. The warning list is handed over
                        // and replaced; a cancel answer returns at once, without the EOF record or
                        // a duration.
                        if (progress != null)
                        {
                            bool cancel;
                            progress((int)(bsr.Position >> 20), out cancel, ewl);
                            ewl = new ErrorWarningList();
                            if (cancel)
                                return;
                        }
                        // Serves pending messages of the calling thread between GOPs.
                        Application.DoEvents();
                        countOfGOPs++;
                    } while (not_finish);

                    UInt64 CalculateDts;
                    {
                        // Finds the last GOP's unit with the latest display position; its end is
                        // the stream's end time.
                        int maxpoc = 0;
                        long maxpic = frames[0].p_index;
                        for (int i = 0; i < frames.Length; i++)
                            if (frames[i].p_index > maxpic)
                            {
                                maxpoc = i;
                                maxpic = frames[i].p_index;
                            }

                        // A stream that does not end with type 10 or 11 still closes its last
                        // sequence here.
                        if (!frames[frames.Length - 1].end_of_stream)
                            seqsTermination++;

                        // With SPI, every entry must have been used; otherwise mapping stops with
                        // both counts in the message.
                        if (spi != null)
                        {
                            if (!spi.Finish)
                                throw new Exception(string.Format("SPI is defective.\r\nNeed frames: {0}, but found: {1}", spi.Count, seqsTermination));


                            CalculateDts = CalculateTS(frames[maxpoc].p_index + frames[maxpoc].DeltaTfiDivisor + spiShift);
                        }
                        else
                            CalculateDts = CalculateTS(frames[maxpoc].p_index + frames[maxpoc].DeltaTfiDivisor);
                    }
                    // duration = (end - 131070) × 1000 / 9 in TimeSpan ticks. Example: with 1800
                    // ticks per unit and the last unit's p_index plus divisor 500 units past the
                    // first, the end is 131070 + 900000, giving 100,000,000 ticks, 10 seconds.
                    duration = new TimeSpan((Int64)((CalculateDts - 131070) * 1000) / 9);
                    sequence_end = frames[frames.Length - 1].end_of_stream;

                    // EOF record in the same 25-byte layout: flags 0x20, zero size, offset and
                    // DTS, and the end time in the PTS field.
                    if (mom != null)
                    {
                        mom.Write((byte)(0x20));
                        mom.Write((byte)(0));
                        mom.Write((uint)0);
                        mom.Write((Int64)0);
                        mom.Write((byte)(0));
                        mom.Write((uint)0);
                        mom.Write((byte)(CalculateDts >> 32));
                        mom.Write((uint)CalculateDts);
                        mom.Write((byte)(0));                        
                    }

                    if (momtxt != null)
                    {
                        // Matching EOF row, with the end time in the PTS columns.
                        momtxt.WriteLine("EOF" + (0).ToString().PadLeft(13) + " " + (0).ToString().PadLeft(20) + " " +
                            (0).ToString().PadLeft(13) + " " + (0).ToString("X16") + " " +
                            CalculateDts.ToString().PadLeft(13) + " " + CalculateDts.ToString("X16"));
                    }

                    // The .tmp file is closed only on this successful path.
                    if (momtxt != null)
                    {
                        momtxtstream.Close();
                        momtxtfile.Close();
                    }
                }
                catch (UeofException ueo)
                {
                    // UeofException is logged with false and any other exception with true; either
                    // way the EOF record is not written and the .mom keeps the records written so
                    // far.
                    ewl.Add(new ExceptionLogItem(false, ueo));
                }
                catch (Exception e)
                {
                    ewl.Add(new ExceptionLogItem(true, e));
                }
                finally
                {
                    // The input is closed on success, cancel and error alike.
                    bsr.Close();
                }
                // Final report with value 0 and the warnings since the last report, including any
                // exception logged above.
                if (progress != null)
                {
                    bool cancel;
                    progress(0, out cancel, ewl);
                    ewl = new ErrorWarningList();
                    if (cancel)
                        return;
                }
                Application.DoEvents();
            }
        };

        /// <summary>
        /// One cached .mom.txt row, kept so the table can be rewritten with shifted DTS values.
        /// </summary>
        private struct MOMTxtItem
        {
            public bool SPSPresent;
            public byte primary_pic_type;
            public Int64 size;
            public Int64 offset;
            public UInt64 DTS;
            public UInt64 PTS;
            public bool end_of_stream;
        };
    }
}
