/*
 * Reads an HEVC stream one GOP at a time and turns every frame into a fixed-size timing record
 * written to `mom`, with optional text listings alongside. GOPsMaker supplies `frame_info` arrays.
 * Stream-wide parameters (SPS/PPS, frame rate, aspect ratio, HDR metadata, profile, bit rate) are
 * taken from the first GOP only. Each frame's DTS and PTS come from its decode and presentation
 * indices plus `GOP_dtsShift`, which grows at each splice point read from `spi` when the stream is
 * segmented. With B-pyramid shifting on, early DTS values kept in `DTSArr` and `MTxtArr` are
 * rewritten in place once the pyramid depth is known. After the last GOP an end record carrying
 * the final PTS is written and `duration` is set; `bsr` is closed on every exit path.
 */
using Muxer.Common;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows.Forms;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace Muxer.Mom
{
    public partial class Hevc : MediaFile
    {
        private partial class video_sequence
        {
            /// <summary>
            /// Fills this sequence's fields from `bsr`. `mom`, `momtxt` and `spi` may each be null,
            /// which switches off the binary records, the text listings and splice handling
            /// respectively. Log entries gathered in `ewl` are handed to `progress` after each GOP
            /// and once more at the end, when `progress` is set.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Load(BufferedStream bsr, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName, SpiReader spi)
            {
                // Both stay null unless `momtxt` is given, and both the normal end and the general
                // catch close them only under that same condition.
                FileStream momtxtFileStream = null;
                StreamWriter momtxtStreamWriter = null;

                if (momtxt != null)
                {
                    // The side file is named from `FileBase` and is created or truncated.
                    // `FileShare.Read` lets other processes read it while it is open, and a 64 KiB
                    // buffer sits under its writer.
                    momtxtFileStream = new FileStream(FileBase + ".HEVC.MOM.txt", FileMode.Create,
                        FileAccess.Write, FileShare.Read);
                    momtxtStreamWriter = new StreamWriter(new BufferedStream(momtxtFileStream, 65536));
                    // Header of the CSV-like listing; the same header is written again if the
                    // B-pyramid rewrite rewinds the listing.
                    momtxtStreamWriter.WriteLine("TypeSlice;Size;Offset;DTS;DTSSource;PTS;PTSSource;EOS");
                }

                // Counts processed GOPs (incremented at the end of each loop pass) and is passed
                // to log items as their position. It is still 0 while the first-GOP parameters are
                // read.
                long n_units_count = 0;
                ulong DTS, PTS;
                // Created lazily at the first frame written to `mom`, because its window is sized
                // from `fd`, which is only known once the first GOP has been read.
                FramesFIFO par = null;
                GOPsMaker gopsMaker = new GOPsMaker(bsr, this);
                try
                {
                    bool more_data;
                    // Keeps the last complete GOP after the loop ends; the end PTS and
                    // `sequence_end` are taken from it.
                    frame_info[] gop = null;
                    // Becomes true after a GOP whose last frame is end_of_stream while `spi` is
                    // present. The next GOP then consumes one splice point.
                    bool streamSegmented = false;
                    // Holds the `d_index` of the most recently processed frame, so when a new GOP
                    // starts it is the last `d_index` of the previous GOP.
                    long MOMSpiSegmentFirstOrder = 0;
                    // Added to both decode and presentation indices of every frame. It only grows
                    // at splice points, so it carries over across all later GOPs.
                    long GOP_dtsShift = 0;
                    // Counts GOPs ending in end_of_stream, plus one if the final GOP does not. It
                    // only appears in the message thrown when splice points do not match.
                    int NumNonBlankFinished = 0;
                    // Frame rate computed as time_scale / units_in_tick. It stays 0 when
                    // units_in_tick is 0, and the per-frame code then substitutes 23.976.
                    float fd = 0;

                    do
                    {
                        frame_info[] nextGop = gopsMaker.GetNextGOP(out more_data);
                        // A truncated final GOP yields null with no data left; the previous GOP
                        // stays the last one. An abort within a GOP yields null with data left.
                        if (nextGop == null)
                        {
                            if (more_data) return;
                            break;
                        }
                        gop = nextGop;
                        // Totals across the whole stream: `GOP_count` per GOP, `units_count` per
                        // frame, and the largest GOP length seen.
                        GOP_count++;
                        if (gop[gop.Length - 1].end_of_stream)
                            NumNonBlankFinished++;


                        units_count += gop.Length;
                        if (gop.Length > max_numbers_of_fields_in_GOP)
                            max_numbers_of_fields_in_GOP = gop.Length;

                        int i_units = 0;

                        // Runs for the first GOP only. `firstTimeParametersSet` is set at the end
                        // of the block, so later SPS changes do not update these fields.
                        if (!firstTimeParametersSet)
                        {
                            SPS = gop[0].seq_parameter_set;
                            PPS = gop[0].pic_parameter_set;
                            chroma_format_idc = gop[0].seq_parameter_set.chroma_format_idc;
                            pic_width_in_luma_samples = gop[0].seq_parameter_set.pic_width_in_luma_samples;
                            pic_height_in_luma_samples = gop[0].seq_parameter_set.pic_height_in_luma_samples;
                            pic_struct = gop[0].pic_struct;

                            if (gop[0].mastering_display_colour_value != null)
                            {
                                mastering_display_colour_volume_present = true;
                                mastering_display_colour_value = gop[0].mastering_display_colour_value;
                            }

                            if (gop[0].content_light_info_value != null)
                            {
                                content_light_info_present = true;
                                content_light_info_value = gop[0].content_light_info_value;
                            }

                            if (gop[0].user_data_registered_itu_t_t35 != null
                                && gop[0].user_data_registered_itu_t_t35.st2094_40_Data != null)
                            {
                                hdr10_plus_present = true;
                                st2094_40_data = gop[0].user_data_registered_itu_t_t35.st2094_40_Data;
                            }

                            // Logged when neither VUI nor a VPS can supply timing information.
                            if (gop[0].seq_parameter_set.vui_parameters_present_flag == 0
                                && gop[0].video_parameter_set == null)
                                ewl.Add(new FieldNotPresentButNeedForCalculateLogItem("vui_timing_info_present_flag"));

                            // Gives the SPS a blank `vui_parameters` so the many reads of its
                            // fields below never dereference null.
                            if (gop[0].seq_parameter_set.vui_parameters == null)
                                gop[0].seq_parameter_set.vui_parameters = new vui_parameters(null, 0);

                            // The ratio Multiplier/Divisor is 90 kHz ticks per half frame period.
                            // For example, `vui_num_units_in_tick` 1001 and `vui_time_scale` 24000
                            // give 90090000 / 48000 = 1876.875, which is half of 3753.75 ticks per
                            // frame.
                            if (gop[0].seq_parameter_set.vui_parameters_present_flag != 0)
                            {
                                FrameRateMultiplier = gop[0].seq_parameter_set.vui_parameters.vui_num_units_in_tick * 90000;
                                FrameRateDivisor = gop[0].seq_parameter_set.vui_parameters.vui_time_scale * 2;
                            }

                            // Falls back to VPS timing when the VUI is absent or gave a zero time
                            // scale.
                            if (FrameRateDivisor == 0 && gop[0].video_parameter_set != null)
                            {
                                FrameRateMultiplier = gop[0].video_parameter_set.vps_num_units_in_tick * 90000;
                                FrameRateDivisor = gop[0].video_parameter_set.vps_time_scale * 2;
                            }

                            // A divisor of 1 with a multiplier of 0 is the "no timing found" state
                            // that the per-frame code later replaces with a fixed pair.
                            if (FrameRateDivisor == 0)
                                FrameRateDivisor = 1;

                            // Presentation index and time of the first frame of the first GOP,
                            // kept as the sequence's starting point.
                            first_frame_order_length = gop[0].p_index;
                            start_time = gop[0].time;

                            // Colour description is taken only when the VUI flag is set; otherwise
                            // these fields keep their prior values.
                            if (gop[0].seq_parameter_set.vui_parameters_present_flag != 0 && gop[0].seq_parameter_set.vui_parameters != null)
                            {
                                colour_primaries = gop[0].seq_parameter_set.vui_parameters.colour_primaries;
                                transfer_characteristics = gop[0].seq_parameter_set.vui_parameters.transfer_characteristics;
                            }

                            // Bit depth follows the chroma depth: `bit_depth_chroma_minus8` = 2
                            // gives 10.
                            bit_depth = (int)gop[0].seq_parameter_set.bit_depth_chroma_minus8 + 8;
                            // A stream not flagged interlaced counts as progressive even when its
                            // progressive flag is 0. With both flags set, both fields end up true.
                            progressive = gop[0].seq_parameter_set.profile_tier_level.general_progressive_source_flag != 0;
                            interlaced = gop[0].seq_parameter_set.profile_tier_level.general_interlaced_source_flag != 0;
                            if (!interlaced) progressive = true;

                            // `video_format` is guessed only while it is still 0, and only for
                            // progressive 2160- or 1080-line pictures. Other heights leave it 0.
                            if (video_format == 0 && pic_height_in_luma_samples == 2160 && progressive)
                            {
                                video_format = 8; // UHD_2160_Zero
                                video_format_correct = true;
                            }
                            if (video_format == 0 && pic_height_in_luma_samples == 1080 && progressive)
                            {
                                video_format = 6; // HD_1080_ProgZero
                                video_format_correct = true;
                            }

                            byte sub_width_c = 0, sub_height_c = 0;
                            if (chroma_format_idc != 0)
                            {
                                /*SubWidthC*/
                                sub_width_c = (byte)(chroma_format_idc == 3 ? 1 : 2);
                                /*SubHeightC*/
                                sub_height_c = (byte)(chroma_format_idc == 1 ? 2 : 1);

                            }



                            int frame_mbs_only_flag_i = frame_mbs_only_flag ? 1 : 0;

                            // Width and height are the SPS luma sample counts.
                            width = (int)pic_width_in_luma_samples;
                            height = (int)pic_height_in_luma_samples;

                            // Same source order as above: VUI values by default, VPS values only
                            // when the VUI flag is 0 and a VPS exists.
                            int time_scale_ = (int)gop[0].seq_parameter_set.vui_parameters.vui_time_scale;
                            int units_in_tick_ = (int)gop[0].seq_parameter_set.vui_parameters.vui_num_units_in_tick;

                            if (gop[0].seq_parameter_set.vui_parameters_present_flag == 0
                                && gop[0].video_parameter_set != null)
                            {
                                time_scale_ = (int)gop[0].video_parameter_set.vps_time_scale;
                                units_in_tick_ = (int)gop[0].video_parameter_set.vps_num_units_in_tick;
                            }

                            // For example, time scale 24000 over 1001 units gives fd ≈ 23.976. A
                            // zero `units_in_tick` leaves fd at 0 rather than dividing by zero.
                            if (units_in_tick_ != 0)
                                fd = (float)time_scale_ / (float)units_in_tick_;

                            // Each branch accepts fd within ±0.001 of one listed rate. 24000/1001
                            // = 23.97602 lands in the first band, and 25.0 in the third. Anything
                            // between bands falls to the else branch.
                            if (fd > (float)(24000.0 / 1001) - 0.001 && fd < (float)(24000.0 / 1001) + 0.001)     //23,976 //24000/1001
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_23_976;
                            else if (fd > 23.999 && fd < 24.001)//24
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_24;
                            else if (fd > 24.999 && fd < 25.001)//25
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_25;
                            else if (fd > (float)(30000.0 / 1001) - 0.001 && fd < (float)(30000.0 / 1001) + 0.001)//29,97 // 30000/1001
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_29_97;
                            else if (fd > 29.999 && fd < 30.001)//30
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_30;
                            else if (fd > 49.999 && fd < 50.001)//50
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_50;
                            else if (fd > (float)(60000.0 / 1001) - 0.001 && fd < (float)(60000.0 / 1001) + 0.001)//59,94 // 60000/1001
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_59_94;
                            else if (fd > 59.999 && fd < 60.001)//60
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_60;
                            else if (fd > 99.999 && fd < 100.001)//100
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_100;
                            else if (fd > 119.999 && fd < 120.001)//120
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_120;
                            else
                            {
                                // An unmatched rate takes the 23.976 slot, is marked not correct,
                                // and is logged with the VUI time scale and tick values, even when
                                // the VPS supplied fd.
                                frame_rate = (int)HevcFrameRateDefinition.frame_rate_23_976;
                                frame_rate_correct = false;
                                ewl.Add(new IndefiniteValueForFieldLogItem(
                                    options.HEVCOptions.IndefiniteValueForField.frame_rate,
                                    "frame_rate",
                                    FrameRateText(frame_rate),
                                    1,
                                    new NameValue[] { new NameValue("vui_time_scale", gop[0].seq_parameter_set.vui_parameters.vui_time_scale),
                                    new NameValue("vui_num_units_in_tick", gop[0].seq_parameter_set.vui_parameters.vui_num_units_in_tick) }));
                            }

                            // Initial choice: `aspect_ratio_idc` 2 or 3 gives 4:3, any other value
                            // gives 16:9. The SAR fields are copied only when aspect info is
                            // present.
                            if (gop[0].seq_parameter_set.vui_parameters.aspect_ratio_info_present_flag)
                            {
                                aspect_ration = (int)(
                                    gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc == 2
                                    || gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc == 3
                                    ? AspectRatioDefinition.aspect_ratio_4_3
                                    : AspectRatioDefinition.aspect_ratio_16_9);
                                aspect_ratio_idc = gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc;
                                sar_width = gop[0].seq_parameter_set.vui_parameters.sar_width;
                                sar_height = gop[0].seq_parameter_set.vui_parameters.sar_height;
                            }
                            else aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9;

                            // Refines the choice per `video_format` when aspect info exists.
                            // Values 1 to 7 are checked against the idc codes accepted for them.
                            // Any other value, such as 0 or 8, keeps the result from above.
                            if (gop[0].seq_parameter_set.vui_parameters.aspect_ratio_info_present_flag)
                                switch (video_format)
                                {
                                    // Formats 1 and 3 accept idc 3 (4:3) and 5 (16:9). Any other
                                    // idc falls back to 16:9, marked not correct and logged.
                                    case 1:
                                    case 3:
                                        switch (gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc)
                                        {
                                            case 3:
                                                aspect_ration = (int)AspectRatioDefinition.aspect_ratio_4_3;
                                                break;
                                            case 5:
                                                aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9;
                                                break;
                                            default:
                                                aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9; // Значение по умолчанию?
                                                aspect_ration_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(
                                                    options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                    "aspect_ration",
                                                    AspectRatioText(aspect_ration),
                                                    1,
                                                    new NameValue[] { new NameValue("video_format", VideoFormatText(video_format)),
                                                    new NameValue("aspect_ratio_idc", gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc) }));
                                                break;
                                        }
                                        break;

                                    // Formats 2 and 7 accept idc 2 as 4:3 and idc 4 as 16:9. Other
                                    // values are defaulted to 16:9 and logged.
                                    case 2:
                                    case 7:
                                        switch (gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc)
                                        {
                                            case 2/*PAR_12_11*/:
                                                aspect_ration = (int)AspectRatioDefinition.aspect_ratio_4_3;
                                                break;
                                            case 4/*PAR_16_11*/:
                                                aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9;
                                                break;
                                            default:
                                                aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9; // Значение по умолчанию
                                                aspect_ration_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(
                                                    options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                    "aspect_ration",
                                                    AspectRatioText(aspect_ration),
                                                    1,
                                                    new NameValue[] { new NameValue("video_format", VideoFormatText(video_format)),
                                                    new NameValue("aspect_ratio_idc", gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc) }));
                                                break;
                                        }
                                        break;

                                    // Format 5 accepts only square samples (idc 1), read as 16:9.
                                    // Every other idc is still 16:9 but is marked not correct.
                                    case 5:
                                        switch (gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc)
                                        {
                                            case 1/*ASPECT_SQUARE*/:
                                                aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9; // Значение по умолчанию
                                                break;
                                            default:
                                                aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9; // Значение по умолчанию
                                                aspect_ration_correct = false;
                                                ewl.Add(new IndefiniteValueForFieldLogItem(
                                                    options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                    "aspect_ration",
                                                    AspectRatioText(aspect_ration),
                                                    1,
                                                    new NameValue[] { new NameValue("video_format", VideoFormatText(video_format)),
                                                    new NameValue("aspect_ratio_idc", gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc) }));
                                                break;
                                        }
                                        break;

                                    // Formats 4 and 6 depend on width. At 1920 only square samples
                                    // pass; at any other width only idc 14 or 255 pass. All cases
                                    // end as 16:9, and the unaccepted ones are flagged.
                                    case 4:
                                    case 6:
                                        switch (width)
                                        {
                                            case 1920:
                                                switch (gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc)
                                                {
                                                    case 1/*ASPECT_SQUARE*/:
                                                        aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9;
                                                        break;
                                                    default:
                                                        aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9; // Значение по умолчанию
                                                        aspect_ration_correct = false;
                                                        ewl.Add(new IndefiniteValueForFieldLogItem(
                                                            options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                            "aspect_ration_1920",
                                                            AspectRatioText(aspect_ration),
                                                            1,
                                                            new NameValue[] { new NameValue("video_format", VideoFormatText(video_format)),
                                                            new NameValue("aspect_ratio_idc", gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc) }));
                                                        break;
                                                }
                                                break;

                                            default:
                                                switch (gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc)
                                                {
                                                    case 14:
                                                    case 255/*EXTENDED_SAR*/:
                                                        aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9;
                                                        break;
                                                    default:
                                                        aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9; // Значение по умолчанию
                                                        aspect_ration_correct = false;
                                                        ewl.Add(new IndefiniteValueForFieldLogItem(
                                                            options.AVCOptions.IndefiniteValueForField.aspect_ration,
                                                            "aspect_ration_1920",
                                                            AspectRatioText(aspect_ration),
                                                            1,
                                                            new NameValue[] { new NameValue("video_format", VideoFormatText(video_format)),
                                                            new NameValue("aspect_ratio_idc", gop[0].seq_parameter_set.vui_parameters.aspect_ratio_idc) }));
                                                        break;
                                                }
                                                break;
                                        }
                                        break;
                                }
                            else
                            {
                                // Without aspect info the ratio is inferred from the picture size.
                                if (width == 0 || height == 0)
                                {
                                    ewl.Add(new AspectRatioMissingLogItem(false, n_units_count));
                                    aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9;
                                    aspect_ration_correct = false;
                                }
                                // An exact float comparison: 1920/1080 and 3840/2160 both equal
                                // (float)(16/9) and pass silently. 1440x1080 gives 1.333, which is
                                // logged, defaulted to 16:9 and flagged.
                                if (((float)width / (float)height) == (float)(16.0 / 9.0))
                                {
                                    aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9;
                                }
                                else
                                {
                                    ewl.Add(new AspectRatioMissingLogItem(false, n_units_count));
                                    aspect_ration = (int)AspectRatioDefinition.aspect_ratio_16_9;
                                    aspect_ration_correct = false;
                                }
                            }


                            // Profile, level and the frame-only constraint come from the general
                            // profile_tier_level of the first SPS.
                            if (gop[0].seq_parameter_set.profile_tier_level != null)
                            {
                                Profile = gop[0].seq_parameter_set.profile_tier_level.general_profile_idc;
                                Level = gop[0].seq_parameter_set.profile_tier_level.general_level_idc;
                                general_frame_only_constraint_flag = gop[0].seq_parameter_set.profile_tier_level.general_frame_only_constraint_flag;
                            }

                            // Bit rate, CPB size and their scales are filled through out
                            // parameters from the first SPS.
                            gop[0].seq_parameter_set.GetBitRateAndCpbSize(out bit_rate, out cpb_size, out bit_rate_scale, out cpb_size_scale);

                            // Closes the first-GOP block so it never runs again for this sequence.
                            firstTimeParametersSet = true;
                        }

                        long pic_num = 0;
                        long grain = 0;
                        if (mom != null)
                        {
                            grain = mom.BaseStream.Position;
                        }

                        // At a segment boundary one splice point is consumed. For example, a
                        // splice value of 10, a new GOP starting at `d_index` 0 and a previous
                        // last `d_index` of 40 add 20 - (0 - 40) = 60 to the shift.
                        if (streamSegmented)
                        {
                            // A new segment with no splice point left in `spi` stops the load with
                            // an exception, which the general catch logs.
                            if (spi.Finish)
                                throw new Exception(String.Format("Ошибка считывания Splicing Point. Найдено {0} точек.", spi.Count));
                            GOP_dtsShift += (2 * spi.GetCurrentAndJumpToNext() - (gop[0].d_index - MOMSpiSegmentFirstOrder));
                        }

                        // Reset for each GOP, so frames before the first SPS-bearing frame of a
                        // GOP take the else path below.
                        seq_parameter_set_rbsp cur_seq = null;

                        // Neighbour picture types are reset for each GOP. The first frame sees 0
                        // as its previous type. At the last frame the next type keeps the value
                        // read on the previous pass, which is the last frame's own type (0 for a
                        // one-frame GOP).
                        byte pic_type_next = 0, pic_type_present = 0, needDTS_cur = 1;
                        for (int i = 0; i < gop.Length; i++)
                        {
                            frame_info frame = gop[i];
                            if (i != gop.Length - 1)
                                pic_type_next = gop[i + 1].access_unit_delimiter.primary_pic_type;
                            if (i != 0)
                                pic_type_present = gop[i - 1].access_unit_delimiter.primary_pic_type;

                            // Rebuilds `p_index` from the full picture order count using the SPS's
                            // LSB bit count (minus4 = 4 gives 8 bits). For example, `fullPicOrder`
                            // 4 with `DeltaTfiDivisor` 2 gives `p_index` 10. Without an SPS, 10 /
                            // 2 - 1 = 4 is derived back.
                            if (options.HEVCOptions.ShiftDTSForBPyramides)
                            {
                                if (frame.PresentSPS)
                                    cur_seq = frame.seq_parameter_set;

                                if (cur_seq != null)
                                {
                                    BPyr.fullPicOrder = toFullPicOrder(frame, (int)cur_seq.log2_max_pic_order_cnt_lsb_minus4 + 4);
                                    frame.p_index = BPyr.fullPicOrder * frame.DeltaTfiDivisor + frame.DeltaTfiDivisor;
                                }
                                else
                                {
                                    BPyr.fullPicOrder = frame.p_index / frame.DeltaTfiDivisor - 1;
                                }

                            }

                            // Each warning type is added only if the current list lacks it.
                            // Because `ewl` is replaced after every progress call, a warning can
                            // be logged again in later GOPs.
                            if (frame.ErrorWarn_PicTypeNotSame
                                && !ewl.IsInList(typeof(PicTypeNotSameLogItem)))
                                ewl.Add(new PicTypeNotSameLogItem(false, n_units_count));

                            if (frame.ErrorWarn_AUDUnitMissing
                                && !ewl.IsInList(typeof(AUDUnitMissingLogItem)))
                                ewl.Add(new AUDUnitMissingLogItem(false, n_units_count));

                            if (frame.ErrorWarn_OpenGOPDetectd
                                && !ewl.IsInList(typeof(OpenGOPLogItem)))
                                ewl.Add(new OpenGOPLogItem(false, n_units_count));

                            // A missing frame rate is logged and fd set to 23.976, so `FramesFIFO`
                            // below gets a nonzero window.
                            if (fd == 0
                                && !ewl.IsInList(typeof(FrameRateMissingLogItem)))
                            {
                                fd = 23.976f;
                                ewl.Add(new FrameRateMissingLogItem(false, n_units_count));
                            }

                            // Tracks the longest run of B frames after a reference; more than 3
                            // marks that maximum as not correct.
                            if (frame.b_after_count > max_numbers_of_B_frames_between_I_and_P)
                                max_numbers_of_B_frames_between_I_and_P = frame.b_after_count;

                            if (frame.b_after_count > 3)
                                max_numbers_of_B_frames_between_I_and_P_is_correct = false;


                            // Used only when neither VUI nor VPS gave timing (multiplier 0,
                            // divisor forced to 1). This pair's ratio, about 1876.87, is close to
                            // the 1001/24000 example above.
                            if (FrameRateMultiplier == 0 && FrameRateDivisor == 1)
                            {
                                FrameRateMultiplier = 24000000000;
                                FrameRateDivisor = 12787213;
                            }

                            firstFrame = false;
                            // Before any B-pyramid rewrite the second argument is 1. Afterwards it
                            // is `maxShift` + 1, as set in the rewrite block.
                            if (twoFrameShift > 0)
                                DTS = CalculateTS(frame.d_index + i_units + GOP_dtsShift, (long)twoFrameShift);
                            else
                                DTS = CalculateTS(frame.d_index + i_units + GOP_dtsShift, 1);
                            // Remembered for the next splice computation; after the loop over a
                            // GOP it holds that GOP's last `d_index`.
                            MOMSpiSegmentFirstOrder = frame.d_index;
                            PTS = CalculateTS(frame.p_index + GOP_dtsShift);


                            // Only the first 5000 DTS values are kept, and only these can be
                            // adjusted by the one-time B-pyramid rewrite.
                            if (DTSArr.Length < 5000)
                            {
                                Array.Resize(ref DTSArr, DTSArr.Length + 1);
                                DTSArr[DTSArr.Length - 1] = DTS;
                            }

                            pic_num += frame.size;

                            // The DTS-needed flag is derived from this frame's picture type and
                            // its neighbours' types.
                            needDTS_cur = needDTS(frame.access_unit_delimiter.primary_pic_type, pic_type_present, pic_type_next);

                            if (PTS != DTS) needDTS_cur = 1; // При включенном неопорном кадре DTS не будет корректным

                            if (mom != null)
                            {
                                // The window is sized from the rounded frame rate (23.976 gives
                                // 24). The largest value `Size()` reports is kept in `maxBitRate`.
                                if (par == null)
                                    par = new FramesFIFO((int)Math.Round(fd));
                                par.Add((ulong)frame.size);

                                ulong math = par.Size();

                                if (math > maxBitRate)
                                    maxBitRate = math;

                                // An open-GOP frame of picture type 0 is recorded as carrying an
                                // SPS and counted as an extra GOP, so `GOP_count` is then marked
                                // not exact.
                                if (frame.ErrorWarn_OpenGOPDetectd && frame.access_unit_delimiter.primary_pic_type == 0)
                                {
                                    frame.PresentSPS = true;
                                    GOP_count++;
                                    GOP_count_correct = false;
                                }

                                // Record layout: a flags byte (bit 4 = SPS present, low bits =
                                // DTS-needed), then size as a high byte plus a low 32-bit value,
                                // the offset, DTS and PTS each split the same way, and a zero
                                // byte. For example, size 0x1_0000_0010 writes byte 0x01 then uint
                                // 0x10.
                                mom.Write((byte)(
                                    (frame.PresentSPS ? 1 << 4 : 0)
                                    | needDTS_cur));
                                mom.Write((byte)(frame.size >> 32));
                                mom.Write((uint)frame.size); // size
                                // Negative offsets are stored as 0, and the frame itself is
                                // changed too, so the text listing shows 0 as well.
                                if (frame.offset < 0)
                                    frame.offset = 0;
                                mom.Write(frame.offset);  // offset
                                mom.Write((byte)(DTS >> 32));
                                mom.Write((uint)DTS);  // DTS
                                mom.Write((byte)(PTS >> 32));
                                mom.Write((uint)PTS);    // PTS
                                mom.Write((byte)0);
                            }

                            if (momtxt != null)
                            {
                                // Picture order number shown in the listing, derived back from
                                // `p_index`: `p_index` 10 with divisor 2 gives 4.
                                long detectNumber = (frame.p_index / frame.DeltaTfiDivisor - 1);

                                // One line per frame: an SPS marker, DTS-needed flag, size,
                                // offset, DTS and PTS in decimal and 12-digit hex, and EOS.
                                momtxt.WriteLine(
                                   (frame.seq_parameter_set != null ? "<SPS>" : "     ")
                                   + needDTS_cur + ";" + frame.size.ToString().PadLeft(13) + ";" + frame.offset.ToString().PadLeft(20)
                                   + ";" + DTS.ToString().PadLeft(13) + " " + DTS.ToString("X12") + " 0x"
                                   + PTS.ToString().PadLeft(12) + " " + PTS.ToString("X12") + ";" + (frame.end_of_stream ? "EOS" : "   "));

                                // Picture type 1 is labelled P, 2 is labelled B, and any other
                                // type gets the non-reference label.
                                string align = "                    NON-REFERENCE Slice: 1; POC: " + detectNumber + "; ";

                                if (frame.access_unit_delimiter.primary_pic_type == 1)
                                {
                                    align = "           REFERENCE Slice: P; POC: " + detectNumber + "; ";
                                }

                                if (frame.access_unit_delimiter.primary_pic_type == 2)
                                {
                                    align = "           REFERENCE Slice: B; POC: " + detectNumber + "; ";
                                }

                                momtxtStreamWriter.Write(align);

                                // The line's fields are saved until the rewrite has run, so the
                                // listing can be regenerated with adjusted DTS values.
                                if (!BPyramidesDTSShifted && options.HEVCOptions.ShiftDTSForBPyramides)
                                {
                                    Array.Resize(ref MTxtArr, MTxtArr.Length + 1);
                                    MTxtArr[MTxtArr.Length - 1].SPSPresent = frame.seq_parameter_set != null;
                                    MTxtArr[MTxtArr.Length - 1].primary_pic_type = frame.access_unit_delimiter.primary_pic_type;
                                    MTxtArr[MTxtArr.Length - 1].needDTS = needDTS_cur;
                                    MTxtArr[MTxtArr.Length - 1].size = frame.size;
                                    MTxtArr[MTxtArr.Length - 1].offset = frame.offset;
                                    MTxtArr[MTxtArr.Length - 1].DTS = DTS;
                                    MTxtArr[MTxtArr.Length - 1].PTS = PTS;
                                    MTxtArr[MTxtArr.Length - 1].end_of_stream = frame.end_of_stream;
                                }
                            }

                            // How far the decode count runs ahead of the full picture order,
                            // capped at 3. For example, `frameNum` 7 and `fullPicOrder` 2 give 5,
                            // which is capped to 3.
                            if (mom != null && options.HEVCOptions.ShiftDTSForBPyramides)
                            {
                                long maxShift = BPyr.frameNum - BPyr.fullPicOrder;

                                if (maxShift > 3)
                                    maxShift = 3;

                                // Triggers at most once per load, when the lead exceeds
                                // `BPyr.frameDepth`; `BPyramidesDTSShifted` then blocks further
                                // rewrites.
                                if (maxShift > BPyr.frameDepth && !BPyramidesDTSShifted)
                                {
                                    // Rewinds the text listing to its start and re-emits the
                                    // header. The saved lines are written again with new DTS
                                    // values, and later frames continue after them.
                                    if (momtxt != null)
                                    {
                                        momtxt.Flush();
                                        momtxt.BaseStream.Position = 0;
                                        momtxt.WriteLine("TypeSlice;Size;Offset;DTS;DTSSource;PTS;PTSSource;EOS");
                                    }

                                    long curPosition = mom.BaseStream.Position;
                                    // Position 21 is taken as the DTS field of the first record,
                                    // and each later record is 25 bytes further on. This matches
                                    // the record size, as the end record below (1+1+4+8+1+4+1+4+1
                                    // bytes) shows.
                                    long DTSPosition = 21;
                                    twoFrameShift = GetOneFrameLen((int)maxShift);

                                    for (long j = 0; j < DTSArr.Length; j++)
                                    {
                                        // Each stored DTS is lowered by one shift length, and only
                                        // its five DTS bytes are overwritten in place.
                                        ulong newDTS = DTSArr[j] - twoFrameShift;
                                        mom.BaseStream.Position = DTSPosition;
                                        mom.Write((byte)(newDTS >> 32));
                                        mom.Write((uint)newDTS);  // DTS
                                        DTSPosition += 25;

                                        if (momtxt != null)
                                        {
                                            momtxt.WriteLine(
                                              (MTxtArr[j].SPSPresent ? "<SPS>" : "     ")
                                              + MTxtArr[j].needDTS + ";" + MTxtArr[j].size.ToString().PadLeft(13)
                                              + ";" + MTxtArr[j].offset.ToString().PadLeft(20)
                                              + ";" + newDTS.ToString().PadLeft(13) + " " + newDTS.ToString("X12") + " 0x"
                                              + MTxtArr[j].PTS.ToString().PadLeft(12) + " " + MTxtArr[j].PTS.ToString("X12") + ";" + (MTxtArr[j].end_of_stream ? "EOS" : "   "));
                                        }
                                    }

                                    // Returns to the end of the written records so later frames
                                    // append normally.
                                    mom.BaseStream.Position = curPosition;


                                    twoFrameShift = (ulong)(maxShift + 1);

                                    BPyramidesDTSShifted = true;
                                }
                            }

                            // Counts frames across all GOPs; it is compared against `fullPicOrder`
                            // to measure pyramid depth.
                            BPyr.frameNum++;
                        }

                        // A blank line separates GOPs in the side file.
                        if (momtxt != null) momtxtStreamWriter.WriteLine("");

                        DTS = CalculateTS(gop[0].d_index + GOP_dtsShift);
                        PTS = CalculateTS(gop[0].p_index + GOP_dtsShift);

                        // Decided after each GOP: only a GOP ending in end_of_stream, with `spi`
                        // present, starts a new segment.
                        streamSegmented = ((spi != null) && gop[gop.Length - 1].end_of_stream);

                        if (progress != null)
                        {
                            // Progress is reported in whole MiB of input read (a position of 5 MiB
                            // reports 5). The list just passed is replaced with a fresh one, and
                            // an abort returns at once.
                            progress((int)(bsr.Position >> 20), out bool abort, ewl);
                            ewl = new ErrorWarningList();
                            if (abort) return;
                        }
                        // Processes pending Windows Forms messages between GOPs.
                        Application.DoEvents();
                        n_units_count++;
                    } while (more_data);

                    // Finds the frame with the highest `p_index` in the final GOP, with the
                    // earliest winning ties. For example, `p_index` values 2, 8, 4, 6 give index
                    // 1.
                    int finishIndex = 0;
                    long finishPosition = gop[0].p_index;
                    for (int z = 0; z < gop.Length; z++)
                    {
                        if (gop[z].p_index > finishPosition)
                        {
                            finishIndex = z;
                            finishPosition = gop[z].p_index;
                        }
                    }

                    // A final GOP that does not end in end_of_stream still counts toward the
                    // splice points required.
                    if (!gop[gop.Length - 1].end_of_stream)
                        NumNonBlankFinished++;

                    // Every splice point must have been consumed. The end PTS is one frame step
                    // past the last-presented frame, plus the accumulated shift.
                    if (spi != null)
                    {
                        if (!spi.Finish)
                            throw new Exception(String.Format("Ошибка считывания Splicing Point(s). Найдено {0} точек. А для Non Blanking требуется {1}.", spi.Count, NumNonBlankFinished));
                        PTS = CalculateTS(gop[finishIndex].p_index + gop[finishIndex].DeltaTfiDivisor + GOP_dtsShift);
                    }
                    else
                    {
                        PTS = CalculateTS(gop[finishIndex].p_index + gop[finishIndex].DeltaTfiDivisor);
                    }

                    // `duration` takes PTS minus a fixed 131070 in 90 kHz units and converts it to
                    // 100 ns ticks (×1000/9). For example, a difference of 90000 gives 10,000,000
                    // ticks, or 1 s.
                    duration = TimeSpan.FromTicks((long)(PTS - 131070) * 1000 / 9);
                    // True only when the last frame read carried end_of_stream.
                    sequence_end = gop[gop.Length - 1].end_of_stream;

                    if (mom != null)
                    {
                        // End record: flags bit 5 set, zero size, offset and DTS, and the end PTS.
                        // It has the same 25-byte layout as the frame records.
                        mom.Write((byte)(1 << 5));
                        mom.Write((byte)0);
                        mom.Write((uint)0);  // size
                        mom.Write((ulong)0);  // offset

                        mom.Write((byte)0);
                        mom.Write((uint)0);  // DTS
                        mom.Write((byte)(PTS >> 32));
                        mom.Write((uint)PTS);    // PTS
                        mom.Write((byte)0);
                    }

                    // Closing line of the listing, carrying only the end PTS.
                    if (momtxt != null)
                    {
                        momtxt.WriteLine("END" + ";" + 0.ToString().PadLeft(13) + ";" + 0.ToString().PadLeft(20) + ";" + 0.ToString().PadLeft(13) + " " + 0.ToString("X12") + " 0x"
                            + PTS.ToString().PadLeft(13) + " " + PTS.ToString("X12") + ";" + "   ");
                    }

                    // The side file is closed only on this normal path or in the general catch.
                    if (momtxt != null)
                    {
                        momtxtStreamWriter.Close();
                        momtxtFileStream.Close();
                    }
                }
                catch (UeofException e)
                {
                    // Running out of input is logged with the false flag only. The fields read so
                    // far stay set, and execution continues to the final progress call.
                    ewl.Add(new ExceptionLogItem(false, e));
                }
                catch (Exception e)
                {
                    // Any other exception is logged twice, with true and with false. The side file
                    // is closed and `GlobalException` is set.
                    ewl.Add(new ExceptionLogItem(true, e));
                    ewl.Add(new ExceptionLogItem(false, e));
                    if (momtxt != null)
                    {
                        momtxtStreamWriter.Close();
                        momtxtFileStream.Close();
                    }
                    GlobalException = true;
                }
                finally
                {
                    // Runs on every path, including the early returns inside the try, so `bsr`
                    // cannot be reused after `Load`.
                    bsr.Close();
                }

                // A final report with position 0 hands over the log entries left from the end of
                // loading or from a caught exception.
                if (progress != null)
                {
                    progress(0, out bool abort, ewl);
                    ewl = new ErrorWarningList();
                    if (abort) return;
                }
                // Lets the Windows Forms UI process pending messages once more after loading ends.
                Application.DoEvents();
            }
        }
    }
}
