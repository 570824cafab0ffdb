/*
 * Reads an HEVC input file and turns it into side files named from a common base: an optional
 * binary .mom map, an optional .momtxt CSV trace and an optional .mes text summary. The
 * constructor opens the input. CreateMaps chooses the base path, opens whichever map writers the
 * options ask for and hands them, the input and any .spi data to video_sequence.Load. It then
 * closes every stream and, from the fields Load filled on the video_sequence, writes the summary.
 * If Load sets GlobalException, the outputs are deleted instead. video_sequence also holds the
 * timestamp, GCD, GOP-size and picture-order helpers that the parsing relies on.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Utils = Muxer.Utils;

namespace Muxer.Mom
{
    public partial class Hevc : MediaFile
    {
        /// <summary>
        /// Opened by the constructor and closed by CreateMaps once Load returns, so MaxProgress
        /// must be called while the stream is still open.
        /// </summary>
        protected BufferedStream InFile;
        /// <summary>
        /// Copied from the video_sequence only inside the .mes block, so it keeps its default false
        /// when .mes output is off or the parse failed.
        /// </summary>
        public bool BPyramidesDTSShifted;
        public bool HDR10PlusPresent;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnProgress(int value, out bool abort, ErrorWarningList ewl)
        {
            // An out parameter must be set before any return, so abort defaults to false and stays
            // false when no progress handler is attached.
            abort = false;

            if (progress != null)
                progress(value, out abort, ewl);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MaxProgress()
        {
            // Shifting the length right by 20 gives whole mebibytes, so progress units are MiB. A
            // 5 GiB input gives 5120, and anything under 1 MiB gives 0.
            return (int)(InFile.Length >> 20);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Hevc(string FileName) : base(FileName)
        {
            // The input is opened read-only behind a 64 KB buffer, and FileShare.Read lets other
            // readers open the file while it is being parsed.
            InFile = new BufferedStream(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read), 0x10000);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
        {
            // Create map files
            string file_base = FileName;
            // When the manager is used, outputs go into a subdirectory of its temp directory named
            // after the first two characters of the file-name hash, and the full hash is the file
            // base. Paths are joined with backslashes.
            if (UseMESManager)
            {
                if (MESManagerDir != null)
                    MESManager.MESManager.TempDir = MESManagerDir;
                var FileHash = MESManager.MESManager.GetHashFileName(FileName);
                string Dir = FileHash.Substring(0, 2);
                Directory.CreateDirectory(MESManager.MESManager.TempDir + "\\" + Dir);
                file_base = MESManager.MESManager.TempDir + "\\" + Dir + "\\" + FileHash;
            }

            video_sequence vs = new video_sequence();
            // Routing progress through OnProgress lets Load report without knowing whether a
            // handler is attached.
            vs.progress = OnProgress;

            FileStream mom_f = null;
            BinaryWriter mom_w = null;
            if (options.OutputFilesOptions.Mom)
            {
                mom_f = new FileStream(file_base + ".mom", FileMode.Create, FileAccess.Write, FileShare.Read);

                mom_w = new BinaryWriter(new BufferedStream(mom_f, 0x10000));
                // The .mom output starts with the seven ASCII bytes m, o, m, 0, 2, 0, 0 before
                // Load appends anything to the writer.
                mom_w.Write((byte)'m');
                mom_w.Write((byte)'o');
                mom_w.Write((byte)'m');
                mom_w.Write((byte)'0');
                mom_w.Write((byte)'2');
                mom_w.Write((byte)'0');
                mom_w.Write((byte)'0');
            }

            FileStream momtxt_f = null;
            StreamWriter momtxt_w = null;
            if (options.OutputFilesOptions.MomTxt)
            {
                momtxt_f = new FileStream(file_base + ".momtxt", FileMode.Create, FileAccess.Write, FileShare.Read);
                momtxt_w = new StreamWriter(new BufferedStream(momtxt_f, 0x10000));
                // The header row fixes the column order that each CSV line written during Load
                // must follow.
                momtxt_w.WriteLine("count,frame_type,size,frame_order,ExtraFrameShift,TS");
            }

            // spi may be null. It is passed to Load and later decides whether the decoder line
            // shows a type number or "-".
            SpiReader spi = SpiReader.TestSpiExistAndLoadIfIs(FileName);

            vs.FileBase = file_base;
            vs.Load(InFile, mom_w, momtxt_w, options, FileName, spi);

            // The input is closed whether or not parsing failed, so this instance cannot run
            // CreateMaps a second time.
            InFile.Close();

            if (options.OutputFilesOptions.Mom)
            {
                // The writer is closed first so its buffered bytes are flushed before the file
                // stream closes.
                mom_w.Close();
                mom_f.Close();
            }

            if (options.OutputFilesOptions.MomTxt)
            {
                momtxt_w.Close();
                momtxt_f.Close();
            }

            // After a failed parse, every output that may exist under the base, including .mes and
            // .splice, is deleted. Delete errors are swallowed, and the method returns before any
            // summary is written.
            if (vs.GlobalException)
            {
                try
                {
                    if (File.Exists(file_base + ".mom"))
                        File.Delete(file_base + ".mom");

                    if (File.Exists(file_base + ".momtxt"))
                        File.Delete(file_base + ".momtxt");

                    if (File.Exists(file_base + ".mes"))
                        File.Delete(file_base + ".mes");

                    if (File.Exists(file_base + ".splice"))
                        File.Delete(file_base + ".splice");
                }
                catch { };

                return;
            }

            if (options.OutputFilesOptions.Mes)
            {
                using (StreamWriter mes_w = new StreamWriter(file_base + ".mes"))
                {
                    mes_w.WriteLine("[General Info]");
                    mes_w.WriteLine("Movie Format Version = V1.0");
                    mes_w.WriteLine("[Elementary Stream Info]");
                    mes_w.WriteLine("Used Elementary Decoder = " + (spi == null ? "-" : ((int)spi.Type).ToString()));
                    mes_w.WriteLine("Can Be Primary = " + (vs.can_be_primary ? "true" : "-"));
                    mes_w.WriteLine("Can Be Secondary = " + (vs.can_be_secondary ? "true" : "-"));
                    mes_w.WriteLine("GOP Count = " + vs.GOP_count);
                    mes_w.WriteLine("GOP Count Correct = " + (vs.GOP_count_correct ? "true" : "-"));
                    mes_w.WriteLine("Unit Count = " + vs.units_count);
                    mes_w.WriteLine("Video Format = " + vs.video_format);
                    mes_w.WriteLine("Frame Rate = " + vs.frame_rate);
                    mes_w.WriteLine("Aspect Ratio = " + vs.aspect_ration);
                    mes_w.WriteLine("Video Format Correct = " + (vs.video_format_correct ? "true" : "-"));
                    mes_w.WriteLine("Frame Rate Correct = " + (vs.frame_rate_correct ? "true" : "-"));
                    mes_w.WriteLine("Aspect Ratio Correct = " + (vs.aspect_ration_correct ? "true" : "-"));
                    mes_w.WriteLine("Horizontal Size = " + vs.width);
                    mes_w.WriteLine("Vertical Size = " + vs.height);
                    mes_w.WriteLine("Progressive Sequence = " + (vs.progressive ? "true" : "-"));
                    mes_w.WriteLine("Interlaced Sequence = " + (vs.interlaced ? "true" : "-"));
                    // When Load left the duration at zero, it is estimated from the frame count.
                    // frame_rate indexes the fps table. For example, 1000 units at index 3 (25
                    // fps) gives 40 s, times 90000 is 3,600,000, and times 1000/9 is 400,000,000
                    // TimeSpan ticks, which is 40 s. The quotient is cast to long before scaling,
                    // so 1001 units still gives 40 s. An index outside the table throws, the
                    // exception is caught and the duration stays zero.
                    if (vs.duration.TotalMilliseconds == 0)
                    {
                        try
                        {
                            double fps = new double[] { 23, 23.976, 24, 25, 29.97, 30, 50, 59.94, 60 }[vs.frame_rate];
                            long duration90k = (long)(vs.units_count / fps) * 90000;
                            vs.duration = new TimeSpan(duration90k * 1000 / 9);
                        }
                        catch { }
                    }
                    mes_w.WriteLine("Duration = " + Utils.TimeSpanConverter.ToString(vs.duration));
                    mes_w.WriteLine("Start Time = " + vs.start_time);
                    // Profile and level are written as hexadecimal with no prefix.
                    mes_w.WriteLine("profile_idc  = " + vs.Profile.ToString("X"));
                    mes_w.WriteLine("level_idc  = " + vs.Level.ToString("X"));
                    mes_w.WriteLine("Sequence End = " + (vs.sequence_end ? "true" : "-"));
                    mes_w.WriteLine("Bit Rate Scale = " + vs.bit_rate_scale);
                    mes_w.WriteLine("Bit Rate Val = " + vs.bit_rate);
                    // The value written is maxBitRate multiplied by eight, so 1,250,000 is written
                    // as 10,000,000.
                    mes_w.WriteLine("VBR Min Bit-Rate = " + vs.maxBitRate * 8);
                    mes_w.WriteLine("Bit Rate Is Correct = " + (vs.bit_rate_is_correct ? "true" : "-"));
                    mes_w.WriteLine("VBV Buffer Size Scale = " + vs.cpb_size_scale);
                    mes_w.WriteLine("VBV Buffer Size Val = " + vs.cpb_size);
                    mes_w.WriteLine("VBV Buffer Size Is Correct = " + (vs.cpb_size_is_correct ? "true" : "-"));
                    mes_w.WriteLine("Max Numbers of Fields in GOP = " + vs.max_numbers_of_fields_in_GOP);
                    mes_w.WriteLine("Max Numbers of Fields in GOP Is Correct = " + (vs.max_numbers_of_fields_in_GOP_correct ? "true" : "-"));
                    mes_w.WriteLine("Max Numbers of B Frames between I and P = " + vs.max_numbers_of_B_frames_between_I_and_P);
                    mes_w.WriteLine("Max Numbers of B Frames between I and P Is Correct = " + (vs.max_numbers_of_B_frames_between_I_and_P_is_correct ? "true" : "-"));
                    mes_w.WriteLine("B Pyramides DTS Shifted = " + (vs.BPyramidesDTSShifted ? "true" : "-"));
                    mes_w.WriteLine("[Extended Data]");
                    mes_w.WriteLine("chroma_format_idc = " + vs.chroma_format_idc);
                    mes_w.WriteLine("pic_width_in_luma_samples = " + vs.pic_width_in_luma_samples);
                    mes_w.WriteLine("pic_height_in_luma_samples = " + vs.pic_height_in_luma_samples);
                    mes_w.WriteLine("frame_cropping_flag = " + (vs.frame_cropping_flag ? "true" : "-"));
                    mes_w.WriteLine("frame_crop_left_offset = " + vs.frame_crop_left_offset);
                    mes_w.WriteLine("frame_crop_right_offset = " + vs.frame_crop_right_offset);
                    mes_w.WriteLine("frame_crop_top_offset = " + vs.frame_crop_top_offset);
                    mes_w.WriteLine("frame_crop_bottom_offset = " + vs.frame_crop_bottom_offset);
                    mes_w.WriteLine("");
                    mes_w.WriteLine("frame_mbs_only_flag = " + (vs.frame_mbs_only_flag ? "true" : "-"));
                    mes_w.WriteLine("mb_adaptive_frame_field_flag = " + (vs.mb_adaptive_frame_field_flag ? "true" : "-"));
                    mes_w.WriteLine("pic_struct = " + vs.pic_struct);
                    mes_w.WriteLine("colour_primaries = " + vs.colour_primaries);
                    mes_w.WriteLine("transfer_characteristic = " + vs.transfer_characteristics);
                    mes_w.WriteLine("bit_depth_minus8 = " + vs.bit_depth);
                    mes_w.WriteLine("aspect_ratio_idc = " + vs.aspect_ratio_idc);
                    mes_w.WriteLine("sar_width = " + vs.sar_width);
                    mes_w.WriteLine("sar_height = " + vs.sar_height);
                    mes_w.WriteLine("general_frame_only_constraint_flag  = " + vs.general_frame_only_constraint_flag);
                    mes_w.WriteLine("mastering_display_colour_volume_present = " + (vs.mastering_display_colour_volume_present ? "true" : "-"));
                    // The mastering-display values are written only when present, each using fixed
                    // indexes 0 to 2 of its primaries arrays.
                    if (vs.mastering_display_colour_volume_present)
                    {
                        mes_w.WriteLine("display_primaries_x_0 = " + vs.mastering_display_colour_value.display_primaries_x[0]);
                        mes_w.WriteLine("display_primaries_y_0 = " + vs.mastering_display_colour_value.display_primaries_y[0]);
                        mes_w.WriteLine("display_primaries_x_1 = " + vs.mastering_display_colour_value.display_primaries_x[1]);
                        mes_w.WriteLine("display_primaries_y_1 = " + vs.mastering_display_colour_value.display_primaries_y[1]);
                        mes_w.WriteLine("display_primaries_x_2 = " + vs.mastering_display_colour_value.display_primaries_x[2]);
                        mes_w.WriteLine("display_primaries_y_2 = " + vs.mastering_display_colour_value.display_primaries_y[2]);
                        mes_w.WriteLine("white_point_x = " + vs.mastering_display_colour_value.white_point_x);
                        mes_w.WriteLine("white_point_y = " + vs.mastering_display_colour_value.white_point_y);
                        mes_w.WriteLine("max_display_mastering_luminance = " + vs.mastering_display_colour_value.max_display_mastering_luminance);
                        mes_w.WriteLine("min_display_mastering_luminance = " + vs.mastering_display_colour_value.min_display_mastering_luminance);
                    }
                    mes_w.WriteLine("content_light_info_present = " + (vs.content_light_info_present ? "true" : "-"));
                    if (vs.content_light_info_present)
                    {
                        mes_w.WriteLine("max_content_light_level = " + vs.content_light_info_value.max_content_light_level);
                        mes_w.WriteLine("max_pic_average_light_level = " + vs.content_light_info_value.max_pic_average_light_level);
                    }
                    mes_w.WriteLine("hdr10_plus_present = " + (vs.hdr10_plus_present ? "true" : "-"));
                    // The window count is written only when HDR10+ data was seen and its window
                    // array exists. Otherwise only the presence flag line appears.
                    if (vs.hdr10_plus_present && vs.st2094_40_data.HDR10PlusWindows != null)
                        mes_w.WriteLine("hdr10_plus_windows = " + vs.st2094_40_data.HDR10PlusWindows.Length);

                    mes_w.Close();

                    // These copies run only on the successful .mes path, so callers see the parsed
                    // flags only when summary output is enabled.
                    BPyramidesDTSShifted = vs.BPyramidesDTSShifted;
                    HDR10PlusPresent = vs.hdr10_plus_present;
                }
            }
        }

        private partial class video_sequence
        {
            /// <summary>
            /// Holds parsed stream properties plus the running counters and picture-order state
            /// used while Load walks the stream.
            /// </summary>
            protected ErrorWarningList ewl;

            public OnProgressDelegate progress;

            public bool can_be_primary;
            public bool can_be_secondary;
            public long units_count;
            public long GOP_count;
            public bool GOP_count_correct;
            public int video_format;
            public bool video_format_correct;
            public int frame_rate;
            public bool frame_rate_correct;
            public int aspect_ration;
            public bool aspect_ration_correct;
            public int width;
            public int height;
            public bool progressive;
            public bool interlaced;

            public int colour_primaries;
            public int transfer_characteristics;
            public int bit_depth;

            public byte general_frame_only_constraint_flag;

            public int max_numbers_of_fields_in_GOP;
            public bool max_numbers_of_fields_in_GOP_correct;
            public double max_numbers_of_B_frames_between_I_and_P;
            public bool max_numbers_of_B_frames_between_I_and_P_is_correct;
            public bool BPyramidesDTSShifted;

            /// <summary>
            /// Per-frame arrays stored alongside the sequence properties.
            /// </summary>
            public ulong[] DTSArr;
            public MOMTxtItem[] MTxtArr;
            ulong twoFrameShift;

            public bool sequence_end;
            public TimeSpan duration;

            public byte bit_rate_scale;
            public ulong bit_rate;
            public bool bit_rate_is_correct;
            public byte cpb_size_scale;
            public ulong cpb_size;
            public bool cpb_size_is_correct;
            public ulong maxBitRate;
            public ulong chroma_format_idc;
            public ulong pic_width_in_luma_samples;
            public ulong pic_height_in_luma_samples;
            public bool frame_mbs_only_flag;
            public bool mb_adaptive_frame_field_flag;
            public byte pic_struct;
            public int aspect_ratio_idc;
            public int sar_width;
            public int sar_height;

            public bool frame_cropping_flag;
            public ulong frame_crop_left_offset;
            public ulong frame_crop_right_offset;
            public ulong frame_crop_top_offset;
            public ulong frame_crop_bottom_offset;

            public bool mastering_display_colour_volume_present;
            public mastering_display_colour_volume mastering_display_colour_value;

            public bool content_light_info_present;
            public content_light_info content_light_info_value;

            public bool hdr10_plus_present;
            public ST2094_40_data st2094_40_data;

            /// <summary>
            /// Running picture-order counters, both starting at zero for each new video_sequence.
            /// </summary>
            int poc = 0;
            int pocTid0 = 0;
            public string FileBase;

            /// <summary>
            /// Their ratio is the timestamp length of one frame, used by both CalculateTS overloads
            /// and GetOneFrameLen. A zero divisor gives infinite or undefined doubles there.
            /// </summary>
            long FrameRateMultiplier;
            long FrameRateDivisor;

            public byte Profile;
            public byte Level;

            public TimeWithFrames start_time;

            /// <summary>
            /// Frame-order value subtracted inside CalculateTS so that this frame maps to the base
            /// timestamp.
            /// </summary>
            long first_frame_order_length;
            bool firstTimeParametersSet = false;
            /// <summary>
            /// Shared state for toFullPicOrder: an IDR resets all three, and every other frame
            /// updates the previous value and may move the MSB. Calls must therefore come in stream
            /// order.
            /// </summary>
            long m_picOrderBase = 0;
            long m_picOrderMsb = 0;
            long m_prevPicOrder = 0;

            /// <summary>
            /// toFullPicOrder reads frameNum from here as the new picture-order base at each IDR.
            /// </summary>
            BPyrDetection BPyr;

            public bool GlobalException = false;

            /// <summary>
            /// The frame's distance from first_frame_order_length is multiplied by the per-frame
            /// length in double precision, 131070 is added and the result is truncated to ulong.
            /// With a multiplier of 3750, a divisor of 1 and a distance of 10, the result is 37500
            /// + 131070 = 168570, and the first frame maps to exactly 131070.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            ulong CalculateTS(long frame_order) => (ulong)((frame_order - first_frame_order_length) * ((double)FrameRateMultiplier / (double)FrameRateDivisor) + 131070d);

            /// <summary>
            /// Same as the other overload, but the frame is moved shiftFrames frames earlier first.
            /// With the values above and shiftFrames 2, the distance becomes 8 and the result
            /// 161070.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            ulong CalculateTS(long frame_order, long shiftFrames) => (ulong)((frame_order - first_frame_order_length - shiftFrames) * ((double)FrameRateMultiplier / (double)FrameRateDivisor) + 131070d);

            /// <summary>
            /// Gives the length of multi frames, rounded to the nearest integer with Math.Round's
            /// default ties-to-even. With a multiplier of 3003 and a divisor of 2, one frame is
            /// 1501.5, which rounds to 1502, and two frames give exactly 3003.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            ulong GetOneFrameLen(int multi) => (ulong)Math.Round(FrameRateMultiplier * (double)multi / FrameRateDivisor);

            [MethodImpl(MethodImplOptions.NoInlining)]
            int GetGcd(int a, int b)  //greatest common divisor algorithm
            {
                if (b == 0)
                    return a;
                else
                    return GetGcd(b, a % b);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            long GopSize(frame_info[] GOP) //calculate GopSize
            {
                long size = 0;

                if (GOP == null)
                    return size;

                foreach (frame_info fi in GOP)
                    size += fi.size;

                return size;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            long toFullPicOrder(frame_info fi, int pic_bits) //calculate frame number
            {
                if (fi.IsIDR())
                {
                    m_picOrderBase = BPyr.frameNum;
                    m_picOrderMsb = 0;
                    m_prevPicOrder = 0;
                    return m_picOrderMsb + m_picOrderBase;
                }
                else
                {
                    int maxPicOrder = (1 << pic_bits);

                    if (((long)fi.sliceheader.slice_pic_order_cnt_lsb < m_prevPicOrder) && ((m_prevPicOrder - (long)fi.sliceheader.slice_pic_order_cnt_lsb) >= maxPicOrder / 2))
                        m_picOrderMsb = m_picOrderMsb + maxPicOrder;
                    else if (((long)fi.sliceheader.slice_pic_order_cnt_lsb > m_prevPicOrder) && ((long)fi.sliceheader.slice_pic_order_cnt_lsb - m_prevPicOrder) >= maxPicOrder / 2)
                        m_picOrderMsb = m_picOrderMsb - maxPicOrder;

                    // The raw LSB, not the full order, is stored, because the next call compares
                    // LSB to LSB.
                    m_prevPicOrder = (long)fi.sliceheader.slice_pic_order_cnt_lsb;

                    return (long)fi.sliceheader.slice_pic_order_cnt_lsb + m_picOrderMsb + m_picOrderBase;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            byte needDTS(byte pic_type, byte prev_pic_type, byte next_pic_type) //DTS detection
            {
                byte needDTS1 = 1;
                if (pic_type > 1)
                {
                    if (prev_pic_type > 1 && next_pic_type > 1)
                        needDTS1 = 0;

                    if (prev_pic_type == 0 && next_pic_type == 1)
                        needDTS1 = 0;

                    if (prev_pic_type == 1 && next_pic_type == 0)
                        needDTS1 = 0;
                }
                return needDTS1;
            }

            /// <summary>
            /// Parameter sets kept on the sequence so later slices can be read against them.
            /// </summary>
            seq_parameter_set_rbsp SPS;
            pic_parameter_set_rbsp PPS;

            bool firstFrame = true;
        }
    }
}
