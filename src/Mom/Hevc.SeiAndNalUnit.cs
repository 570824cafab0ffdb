/*
 * Parses HEVC NAL unit headers and a few SEI payload kinds into plain field objects, and lets a
 * frame_info answer questions about colour volume, light levels, registered user data and picture
 * structure. A nal_unit is built from raw bytes that begin with a start code. Its constructor
 * finds the two-byte header, removes emulation-prevention bytes, and gives the rest to the
 * BitArrayReader that every parser here reads from. sei_rbsp.Load reads sei_message entries one
 * after another. Each message reads its payload type and size, then either hands the payload to
 * pic_timing, user_data_registered_itu_t_t35, mastering_display_colour_volume or
 * content_light_info, or skips it by size. The parsed objects are copied up into sei_rbsp and then
 * searched across a frame's sei list by frame_info's properties, so the order of GetBits calls in
 * each parser must match the bitstream layout exactly.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Muxer.Mom
{
    public partial class Hevc : MediaFile
    {
        private partial class video_sequence
        {
            /// <summary>
            /// Holds per-picture dynamic metadata read in the constructor. The arrays are sized by
            /// num_windows, and the presence of later fields depends on flags and counts read
            /// earlier.
            /// </summary>
            public class ST2094_40_data
            {
                public byte app_identifier;

                public byte app_version;

                /// <summary>
                /// Read as a 2-bit value, so it ranges from 0 to 3. Every per-window array below
                /// has this length.
                /// </summary>
                public byte num_windows;

                /// <summary>
                /// The constructor fills only indexes 1 and up, so element 0 is null.
                /// </summary>
                public HDR10PlusWindow[] HDR10PlusWindows;

                /// <summary>
                /// A 27-bit value read straight after the window objects.
                /// </summary>
                public int targeted_system_display_maximum_luminance;

                public int targeted_system_display_actual_peak_luminance_flag;

                /// <summary>
                /// Both counts are 5-bit, so each is 0 to 31. They size the array below and stay 0
                /// when the flag is clear.
                /// </summary>
                public int num_rows_targeted_system_display_actual_peak_luminance;

                public int num_cols_targeted_system_display_actual_peak_luminance;

                /// <summary>
                /// Stays null when the targeted-display flag is 0. Otherwise it holds rows × cols
                /// 4-bit values, read row by row.
                /// </summary>
                public int[,] targeted_system_display_actual_peak_luminance;

                /// <summary>
                /// Holds three 17-bit values per window.
                /// </summary>
                public int[,] maxscl;

                public int[] average_maxrgb;

                /// <summary>
                /// A 4-bit count per window, so at most 15. It always fits the 16 columns of the
                /// two arrays below.
                /// </summary>
                public int[] num_distribution_maxrgb_percentiles;

                /// <summary>
                /// Only the columns below the window's count are filled; the rest stay 0.
                /// </summary>
                public int[,] distribution_maxrgb_percentages;

                public int[,] distribution_maxrgb_percentiles;

                public int[] fraction_bright_pixels;

                public byte mastering_display_actual_peak_luminance_flag;

                /// <summary>
                /// Both counts are 5-bit values, so byte is wide enough. They stay 0 when the
                /// mastering-display flag is clear.
                /// </summary>
                public byte num_rows_mastering_display_actual_peak_luminance;

                public byte num_cols_mastering_display_actual_peak_luminance;

                /// <summary>
                /// Stays null unless the mastering-display flag is set. Each entry is a 4-bit
                /// value.
                /// </summary>
                public byte[,] mastering_display_actual_peak_luminance;

                public byte[] tone_mapping_flag;

                /// <summary>
                /// knee_point_x and knee_point_y stay 0 for any window whose tone_mapping_flag is
                /// 0.
                /// </summary>
                public int[] knee_point_x;

                public int[] knee_point_y;

                /// <summary>
                /// A 4-bit count, at most 15, so bezier_curve_anchors' 16 columns always suffice.
                /// </summary>
                public int[] num_bezier_curve_anchors;

                public int[,] bezier_curve_anchors;

                public byte[] color_saturation_mapping_flag;

                /// <summary>
                /// A 6-bit weight, read only when that window's saturation flag is set; otherwise
                /// it stays 0.
                /// </summary>
                public byte[] color_saturation_weight;


                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public ST2094_40_data(nal_unit unit)
                {
                    // user_data_registered_itu_t_t35 only peeked at this byte with NextBits before
                    // constructing this object, so it is read here as app_identifier.
                    app_identifier = (byte)unit.bitReader.GetBits(8);
                    app_version = (byte)unit.bitReader.GetBits(8);
                    // Example: num_windows = 1 gives per-window arrays of length 1, and no window
                    // object is built because the loop below starts at 1.
                    num_windows = (byte)unit.bitReader.GetBits(2);
                    HDR10PlusWindows = new HDR10PlusWindow[num_windows];

                    // Window 0 is the whole picture and carries no window parameters, so its slot
                    // stays null.
                    for (int window = 1; window < num_windows; window++)
                    {
                        HDR10PlusWindows[window] = new HDR10PlusWindow(unit);
                    }

                    // From here on the widths are fixed by the syntax. A wrong width would shift
                    // every later field, including those of any following SEI message.
                    targeted_system_display_maximum_luminance = (int)unit.bitReader.GetBits(27);
                    targeted_system_display_actual_peak_luminance_flag = (int)unit.bitReader.GetBits(1);

                    if (targeted_system_display_actual_peak_luminance_flag != 0)
                    {
                        num_rows_targeted_system_display_actual_peak_luminance = (int)unit.bitReader.GetBits(5);
                        num_cols_targeted_system_display_actual_peak_luminance = (int)unit.bitReader.GetBits(5);
                        // Example: 2 rows and 3 cols give a 2×3 array filled with six 4-bit reads,
                        // 24 bits in all.
                        targeted_system_display_actual_peak_luminance = new int[num_rows_targeted_system_display_actual_peak_luminance, num_cols_targeted_system_display_actual_peak_luminance];
                        for (int row = 0; row < num_rows_targeted_system_display_actual_peak_luminance; row++)
                        {
                            for (int col = 0; col < num_cols_targeted_system_display_actual_peak_luminance; col++)
                            {
                                targeted_system_display_actual_peak_luminance[row, col] = (int)unit.bitReader.GetBits(4);
                            }
                        }
                    }

                    // The per-window scene statistics follow whatever the targeted-display
                    // flag is.
                    maxscl = new int[num_windows, 3];
                    average_maxrgb = new int[num_windows];
                    num_distribution_maxrgb_percentiles = new int[num_windows];
                    distribution_maxrgb_percentages = new int[num_windows, 16];
                    distribution_maxrgb_percentiles = new int[num_windows, 16];
                    fraction_bright_pixels = new int[num_windows];

                    // Each window's statistics are read in full before the next window starts.
                    // Example: a window with 3 percentile pairs takes 3×17 + 17 + 4 + 3×(7+17) +
                    // 10 = 154 bits.
                    for (int window = 0; window < num_windows; window++)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            maxscl[window, i] = (int)unit.bitReader.GetBits(17);
                        }
                        average_maxrgb[window] = (int)unit.bitReader.GetBits(17);
                        num_distribution_maxrgb_percentiles[window] = (int)unit.bitReader.GetBits(4);
                        // The signalled count bounds the reads. Columns from the count up to 15
                        // keep their default 0.
                        for (int i = 0; i < num_distribution_maxrgb_percentiles[window]; i++)
                        {
                            distribution_maxrgb_percentages[window, i] = (int)unit.bitReader.GetBits(7);
                            distribution_maxrgb_percentiles[window, i] = (int)unit.bitReader.GetBits(17);
                        }
                        fraction_bright_pixels[window] = (int)unit.bitReader.GetBits(10);
                    }

                    // This flag is read after the statistics of every window.
                    mastering_display_actual_peak_luminance_flag = (byte)unit.bitReader.GetBits(1);

                    if (mastering_display_actual_peak_luminance_flag != 0)
                    {
                        num_rows_mastering_display_actual_peak_luminance = (byte)unit.bitReader.GetBits(5);
                        num_cols_mastering_display_actual_peak_luminance = (byte)unit.bitReader.GetBits(5);
                        // The dimensions come from the two 5-bit counts just read, so each is at
                        // most 31.
                        mastering_display_actual_peak_luminance = new byte[num_rows_mastering_display_actual_peak_luminance,
                       num_cols_mastering_display_actual_peak_luminance];
                        for (int row = 0; row < num_rows_mastering_display_actual_peak_luminance; row++)
                        {
                            for (int col = 0; col < num_cols_mastering_display_actual_peak_luminance; col++)
                            {
                                mastering_display_actual_peak_luminance[row, col] = (byte)unit.bitReader.GetBits(4);
                            }
                        }
                    }

                    // The tone-mapping and saturation fields follow whatever the
                    // mastering-display flag is.
                    tone_mapping_flag = new byte[num_windows];
                    knee_point_x = new int[num_windows];
                    knee_point_y = new int[num_windows];
                    num_bezier_curve_anchors = new int[num_windows];
                    bezier_curve_anchors = new int[num_windows, 16];
                    color_saturation_mapping_flag = new byte[num_windows];
                    color_saturation_weight = new byte[num_windows];

                    // Each window reads its tone-mapping block and then its saturation flag before
                    // the next window begins. The fields therefore interleave per window, not per
                    // kind.
                    for (int window = 0; window < num_windows; window++)
                    {
                        tone_mapping_flag[window] = (byte)unit.bitReader.GetBits(1);
                        if (tone_mapping_flag[window] != 0)
                        {
                            // The knee point takes 12 + 12 bits, then a 4-bit anchor count, then
                            // 10 bits per anchor. Example: 2 anchors use 28 + 20 = 48 bits.
                            knee_point_x[window] = (int)unit.bitReader.GetBits(12);
                            knee_point_y[window] = (int)unit.bitReader.GetBits(12);
                            num_bezier_curve_anchors[window] = (int)unit.bitReader.GetBits(4);

                            for (int i = 0; i < num_bezier_curve_anchors[window]; i++)
                            {
                                bezier_curve_anchors[window, i] = (int)unit.bitReader.GetBits(10);
                            }
                        }

                        // The saturation flag is read whether or not tone mapping was present for
                        // this window.
                        color_saturation_mapping_flag[window] = (byte)unit.bitReader.GetBits(1);

                        if (color_saturation_mapping_flag[window] != 0)
                        {
                            color_saturation_weight[window] = (byte)unit.bitReader.GetBits(6);
                        }
                    }
                }
            }

            /// <summary>
            /// Reads the registration header of a registered user-data payload. For exactly one
            /// combination of header values it also reads the dynamic metadata that follows.
            /// </summary>
            public class user_data_registered_itu_t_t35
            {
                public byte itu_t_t35_country_code;

                public uint itu_t_t35_terminal_provider_code;

                public int itu_t_t35_terminal_provider_oriented_code;

                public byte data_type_code;

                public ST2094_10_data st2094_10_Data;

                /// <summary>
                /// Stays null unless all four values in the constructor's check match.
                /// </summary>
                public ST2094_40_data st2094_40_Data;

                public byte reserved_ff_8bits;


                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public user_data_registered_itu_t_t35(nal_unit unit)
                {
                    // The header is 8 + 16 + 16 = 40 bits: country code, provider code, then
                    // provider-oriented code.
                    itu_t_t35_country_code = (byte)unit.bitReader.GetBits(8);
                    itu_t_t35_terminal_provider_code = (uint)unit.bitReader.GetBits(16);
                    itu_t_t35_terminal_provider_oriented_code = (int)unit.bitReader.GetBits(16);
                    // This byte is taken with NextBits, not GetBits. ST2094_40_data then starts by
                    // reading its own 8-bit app_identifier.
                    int application_identifier = (int)unit.bitReader.NextBits(8);

                    // All four values must match exactly. Any other country, provider, code or
                    // application leaves st2094_40_Data null, and the constructor reads no further
                    // bits of the payload.
                    if (itu_t_t35_country_code == 181 && itu_t_t35_terminal_provider_code == 60 && itu_t_t35_terminal_provider_oriented_code == 1 && application_identifier == 4)
                    {
                        st2094_40_Data = new ST2094_40_data(unit);
                    }

                }
            }

            /// <summary>
            /// Holds two 16-bit light levels that the constructor reads directly from the unit's
            /// reader.
            /// </summary>
            public class content_light_info : rbsp
            {
                public int max_content_light_level;

                public int max_pic_average_light_level;


                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public content_light_info(nal_unit unit)
                {
                    // The maximum content level comes first, then the picture-average level, 32
                    // bits together.
                    max_content_light_level = (int)unit.bitReader.GetBits(16);
                    max_pic_average_light_level = (int)unit.bitReader.GetBits(16);


                }

                /// <summary>
                /// Reads nothing; all reading of this payload happens in the constructor.
                /// </summary>
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit)
                {

                }
            }

            /// <summary>
            /// Gathers every message of one SEI NAL unit. It keeps the timing and colour values
            /// that frame_info later searches for.
            /// </summary>
            private class sei_rbsp : rbsp_with_vui
            {
                /// <summary>
                /// These three hold the last non-null value found among this unit's messages.
                /// </summary>
                public mastering_display_colour_volume mastering_display_colour_value;

                public content_light_info content_light_info_value;

                public user_data_registered_itu_t_t35 user_data_registered_itu_t_t35;

                /// <summary>
                /// Becomes true once a message carrying pic_timing has been taken.
                /// frame_info.pic_struct checks this flag before trusting pic_struct.
                /// </summary>
                public bool time_set;

                /// <summary>
                /// Copied from pic_timing. It is true only when CPB/DPB delays were actually read
                /// there.
                /// </summary>
                public bool delays_set;

                public List<sei_message> sei_message_list;

                /// <summary>
                /// Stored as the signalled minus1 value plus one, so 0 in the stream gives 1.
                /// </summary>
                public ulong cpb_removal_delay;

                public ulong dpb_output_delay;

                public byte pic_struct;

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public sei_rbsp(nal_unit unit, vui_parameters vui_parameters)
                    : base(unit, vui_parameters)
                {
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit)
                {
                    // With nothing to read, sei_message_list stays null rather than empty.
                    if (!unit.bitReader.CanRead())
                    {
                        return;
                    }
                    sei_message_list = new List<sei_message>();
                    // Goes false only after a pic_timing is taken. Timing therefore comes from the
                    // first message that carries one, and later timing messages leave these fields
                    // alone.
                    bool first_message = true;
                    // A UeofException thrown by any payload parser ends the loop quietly. Messages
                    // and values gathered before it are kept.
                    try
                    {
                        do
                        {
                            // Each new message starts wherever the previous one left the shared
                            // reader.
                            sei_message message = new sei_message(unit, vui_parameters);
                            if (first_message && message.pic_timing_value != null)
                            {
                                time_set = true;
                                cpb_removal_delay = (ulong)message.pic_timing_value.au_cpb_removal_delay_minus1 + 1;
                                dpb_output_delay = message.pic_timing_value.pic_dpb_output_delay;
                                delays_set = message.pic_timing_value.delays_set;
                                pic_struct = message.pic_timing_value.pic_struct;
                                first_message = false;
                            }
                            // Unlike the timing fields, these three are overwritten. A later
                            // message of the same kind replaces an earlier one.
                            if (message.mastering_display_colour_value != null)
                            {
                                mastering_display_colour_value = message.mastering_display_colour_value;
                            }
                            if (message.content_light_info_value != null)
                            {
                                content_light_info_value = message.content_light_info_value;
                            }
                            if (message.user_data_registered_itu_t_t35 != null)
                            {
                                user_data_registered_itu_t_t35 = message.user_data_registered_itu_t_t35;
                            }
                            // The message is added even when its payload was skipped or its header
                            // was cut short.
                            sei_message_list.Add(message);
                            // Fewer than 8 remaining bits cannot hold another payload-type byte,
                            // so the loop stops here even when MoreRbspData would continue.
                            if (!unit.bitReader.CanRead(8))
                            {
                                return;
                            }
                        } while (unit.bitReader.MoreRbspData);
                    }
                    catch (UeofException)
                    {
                    }
                }

                /// <summary>
                /// Reads one SEI message header and hands its payload to the matching parser. At
                /// most one of the five payload fields ends up non-null.
                /// </summary>
                public class sei_message : rbsp_with_vui
                {
                    public buffering_period buffering_period_value;

                    public pic_timing pic_timing_value;

                    public mastering_display_colour_volume mastering_display_colour_value;

                    public content_light_info content_light_info_value;

                    public user_data_registered_itu_t_t35 user_data_registered_itu_t_t35;


                    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                    public sei_message(nal_unit unit, vui_parameters vui_parameters)
                        : base(unit, vui_parameters)
                    {
                    }

                    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                    public override void Load(nal_unit unit)
                    {
                        // Holds each header byte; a value of 255 means another byte follows.
                        byte byteValue;
                        // The type is the sum of a run of 255 bytes plus one final byte. Example:
                        // bytes 255, 255, 4 give 514, and a single 137 gives 137.
                        int payloadType = 0;
                        do
                        {
                            // If the header runs out partway, Load returns with every payload
                            // field still null.
                            if (!unit.bitReader.CanRead(8))
                            {
                                return;
                            }
                            byteValue = (byte)unit.bitReader.GetBits(8);
                            payloadType += byteValue;
                        }
                        while (byteValue == 255);
                        // The size uses the same 255-continuation scheme and counts bytes.
                        int payloadSize = 0;
                        do
                        {
                            if (!unit.bitReader.CanRead(8))
                            {
                                return;
                            }
                            byteValue = (byte)unit.bitReader.GetBits(8);
                            payloadSize += byteValue;
                        }
                        while (byteValue == 255);
                        switch (payloadType)
                        {
                            // Type 0 is skipped by size, exactly like unrecognised types, so no
                            // buffering_period object is built here.
                            case 0:
                                {
                                    // payloadSize counts bytes, hence the ×8. Example: a 10-byte
                                    // payload skips 80 bits.
                                    unit.bitReader.SkipBits(payloadSize * 8);
                                    break;
                                }
                            case 1:
                                {
                                    // Parsed cases consume only the bits their own parser reads;
                                    // payloadSize is used only by the skipping cases.
                                    pic_timing_value = new pic_timing(unit, vui_parameters);
                                    break;
                                }
                            case 4:
                                {
                                    // The registered user-data header is always read. The metadata
                                    // after it is read only when that header matches.
                                    user_data_registered_itu_t_t35 = new user_data_registered_itu_t_t35(unit);
                                    break;
                                }
                            case 137:
                                {
                                    // This payload is read entirely by
                                    // mastering_display_colour_volume's constructor.
                                    mastering_display_colour_value = new mastering_display_colour_volume(unit);
                                    break;
                                }
                            case 144:
                                {
                                    // This payload is exactly 32 bits, read by the
                                    // content_light_info constructor.
                                    content_light_info_value = new content_light_info(unit);
                                    break;
                                }
                            default:
                                {
                                    // Unknown payload types are stepped over whole, so the next
                                    // message header starts right after them.
                                    unit.bitReader.SkipBits(payloadSize * 8);
                                    break;
                                }
                        }
                    }

                    /// <summary>
                    /// Reads buffering-period fields whose widths and presence come from the HRD
                    /// parameters in the VUI.
                    /// </summary>
                    public class buffering_period : rbsp_with_vui
                    {
                        private byte use_alt_cpb_params_flag;

                        public ulong bp_seq_parameter_set_id;

                        public byte irap_cpb_params_present_flag;

                        public ulong cpb_delay_offset;

                        public ulong dpb_delay_offset;

                        public byte concatenation_flag;

                        public ulong au_cpb_removal_delay_delta_minus1;

                        public ulong[] nal_initial_cpb_removal_delay;

                        public ulong[] nal_initial_cpb_removal_offset;

                        public ulong[] nal_initial_alt_cpb_removal_delay;

                        public ulong[] nal_initial_alt_cpb_removal_offset;

                        public ulong[] vcl_initial_cpb_removal_delay;

                        public ulong[] vcl_initial_cpb_removal_offset;

                        public ulong[] vcl_initial_alt_cpb_removal_delay;

                        public ulong[] vcl_initial_alt_cpb_removal_offset;


                        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                        public buffering_period(nal_unit unit, vui_parameters vui_parameters)
                            : base(unit, vui_parameters)
                        {
                        }

                        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                        public override void Load(nal_unit unit)
                        {
                            // Each field width is the matching HRD length_minus1 plus one; for
                            // example, 23 gives 24 bits. While hrd_parameters is null the width
                            // stays 0.
                            byte cpb_removal_delay_length_minus = 0;
                            byte dpb_removal_delay_length_minus = 0;
                            bp_seq_parameter_set_id = unit.bitReader.GetUe();
                            // This flag is read only when sub-picture HRD parameters are absent.
                            // Otherwise it stays 0 and the two offsets below are not read.
                            if (vui_parameters.hrd_parameters.sub_pic_hrd_params_present_flag == 0)
                            {
                                irap_cpb_params_present_flag = (byte)unit.bitReader.GetBits(1);
                            }
                            if (irap_cpb_params_present_flag != 0)
                            {
                                if (vui_parameters.hrd_parameters != null)
                                {
                                    cpb_removal_delay_length_minus = (byte)(vui_parameters.hrd_parameters.au_cpb_removal_delay_length_minus1 + 1);
                                }
                                cpb_delay_offset = unit.bitReader.GetBits(cpb_removal_delay_length_minus);
                                if (vui_parameters.hrd_parameters != null)
                                {
                                    dpb_removal_delay_length_minus = (byte)(vui_parameters.hrd_parameters.dpb_output_delay_length_minus1 + 1);
                                }
                                dpb_delay_offset = unit.bitReader.GetBits(dpb_removal_delay_length_minus);
                            }
                            // The concatenation flag and the delta are read whether or not the
                            // IRAP offsets were present. The delta reuses the CPB removal delay
                            // width.
                            concatenation_flag = (byte)unit.bitReader.GetBits(1);
                            au_cpb_removal_delay_delta_minus1 = unit.bitReader.GetBits(cpb_removal_delay_length_minus);
                            // This width is shared by every initial delay and offset in both loops
                            // below.
                            byte initial_cpb_removal_delay_length_minus = 0;
                            if (vui_parameters.hrd_parameters != null)
                            {
                                initial_cpb_removal_delay_length_minus = (byte)(vui_parameters.hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                            }
                            // cpb_cnt_minus1[0] is the last schedule index, so each array gets
                            // that value plus one entries. Example: 1 gives two entries.
                            int SchedSelIdx_Upper = (int)vui_parameters.hrd_parameters.cpb_cnt_minus1[0];
                            if (vui_parameters.hrd_parameters.nal_hrd_parameters_present_flag != 0)
                            {
                                nal_initial_cpb_removal_delay = new ulong[SchedSelIdx_Upper + 1];
                                nal_initial_cpb_removal_offset = new ulong[SchedSelIdx_Upper + 1];
                                nal_initial_alt_cpb_removal_delay = new ulong[SchedSelIdx_Upper + 1];
                                nal_initial_alt_cpb_removal_offset = new ulong[SchedSelIdx_Upper + 1];
                                for (int index = 0; index <= SchedSelIdx_Upper; index++)
                                {
                                    nal_initial_cpb_removal_delay[index] = unit.bitReader.GetBits(initial_cpb_removal_delay_length_minus);
                                    nal_initial_cpb_removal_offset[index] = unit.bitReader.GetBits(initial_cpb_removal_delay_length_minus);
                                    // The alternate delay and offset are read only when
                                    // sub-picture parameters or IRAP parameters are present.
                                    // Otherwise those entries stay 0.
                                    if (vui_parameters.hrd_parameters.sub_pic_hrd_params_present_flag != 0 || irap_cpb_params_present_flag != 0)
                                    {
                                        nal_initial_alt_cpb_removal_delay[index] = unit.bitReader.GetBits(initial_cpb_removal_delay_length_minus);
                                        nal_initial_alt_cpb_removal_offset[index] = unit.bitReader.GetBits(initial_cpb_removal_delay_length_minus);
                                    }
                                }
                            }
                            // The VCL set has the same layout as the NAL set and is read after it
                            // when both flags are set.
                            if (vui_parameters.hrd_parameters.vcl_hrd_parameters_present_flag != 0)
                            {
                                vcl_initial_cpb_removal_delay = new ulong[SchedSelIdx_Upper + 1];
                                vcl_initial_cpb_removal_offset = new ulong[SchedSelIdx_Upper + 1];
                                vcl_initial_alt_cpb_removal_delay = new ulong[SchedSelIdx_Upper + 1];
                                vcl_initial_alt_cpb_removal_offset = new ulong[SchedSelIdx_Upper + 1];
                                for (int index2 = 0; index2 <= SchedSelIdx_Upper; index2++)
                                {
                                    vcl_initial_cpb_removal_delay[index2] = unit.bitReader.GetBits(initial_cpb_removal_delay_length_minus);
                                    vcl_initial_cpb_removal_offset[index2] = unit.bitReader.GetBits(initial_cpb_removal_delay_length_minus);
                                    if (vui_parameters.hrd_parameters.sub_pic_hrd_params_present_flag != 0 || irap_cpb_params_present_flag != 0)
                                    {
                                        vcl_initial_alt_cpb_removal_delay[index2] = unit.bitReader.GetBits(initial_cpb_removal_delay_length_minus);
                                        vcl_initial_alt_cpb_removal_offset[index2] = unit.bitReader.GetBits(initial_cpb_removal_delay_length_minus);
                                    }
                                }
                            }
                        }
                    }

                    /// <summary>
                    /// Reads picture timing: frame/field info, CPB/DPB delays and optional
                    /// decoding-unit data. Presence and widths come from vui_parameters.
                    /// </summary>
                    public class pic_timing : rbsp_with_vui
                    {
                        /// <summary>
                        /// Set only when the CPB/DPB delays were present and read.
                        /// </summary>
                        public bool delays_set;

                        public byte pic_struct;

                        public byte source_scan_type;

                        public byte duplicate_flag;

                        public ulong au_cpb_removal_delay_minus1;

                        public ulong pic_dpb_output_delay;

                        public ulong pic_dpb_output_du_delay;

                        public ulong num_decoding_units_minus1;

                        public byte du_common_cpb_removal_delay_flag;

                        public ulong du_common_cpb_removal_delay_increment_minus1;

                        public ulong[] num_nalus_in_du_minus1;

                        public ulong[] du_cpb_removal_delay_increment_minus1;

                        /// <summary>
                        /// Load does not assign NumClockTS.
                        /// </summary>
                        public int NumClockTS;

                        public pic_timing_loop[] pic_timings;


                        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                        public TimeWithFrames GetTime()
                        {
                            byte hours_value = 0;
                            byte minutes_value = 0;
                            byte seconds_value = 0;
                            byte n_frames = 0;
                            // With no entries the method returns null rather than a zero time.
                            if (pic_timings == null || pic_timings.Length == 0)
                            {
                                return null;
                            }
                            hours_value = pic_timings[0].hours_value;
                            minutes_value = pic_timings[0].minutes_value;
                            seconds_value = pic_timings[0].seconds_value;
                            n_frames = pic_timings[0].n_frames;
                            TimeWithFrames timeWith_Frames = new TimeWithFrames(hours_value, minutes_value, seconds_value, n_frames);
                            return timeWith_Frames;
                        }

                        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                        public pic_timing(nal_unit unit, vui_parameters vui_parameters)
                            : base(unit, vui_parameters)
                        {
                            // Sets the vui_parameters field that Load consults for its flags and
                            // field widths.
                            this.vui_parameters = vui_parameters;
                        }

                        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                        public override void Load(nal_unit unit)
                        {
                            // The three frame/field values take 4 + 2 + 1 = 7 bits. They exist
                            // only with frame_field_info_present_flag; otherwise they stay 0.
                            if (vui_parameters.frame_field_info_present_flag != 0)
                            {
                                pic_struct = (byte)unit.bitReader.GetBits(4);
                                source_scan_type = (byte)unit.bitReader.GetBits(2);
                                duplicate_flag = (byte)unit.bitReader.GetBits(1);
                            }

                            // Delays exist only when the VUI has HRD parameters and at least one
                            // of the NAL or VCL HRD flags is set.
                            bool CpbDpbDelaysPresentFlag = false;
                            if (vui_parameters.vui_hrd_parameters_present_flag != 0)
                            {
                                CpbDpbDelaysPresentFlag = (vui_parameters.hrd_parameters.nal_hrd_parameters_present_flag != 0 ||
                                    vui_parameters.hrd_parameters.vcl_hrd_parameters_present_flag != 0);
                            }

                            if (CpbDpbDelaysPresentFlag)
                            {
                                delays_set = true;
                                // Example: au_cpb_removal_delay_length_minus1 = 23 makes this a
                                // 24-bit read.
                                au_cpb_removal_delay_minus1 = unit.bitReader.GetBits((byte)(vui_parameters.hrd_parameters.au_cpb_removal_delay_length_minus1 + 1));
                                pic_dpb_output_delay = unit.bitReader.GetBits((byte)(vui_parameters.hrd_parameters.dpb_output_delay_length_minus1 + 1));
                                if (vui_parameters.hrd_parameters.sub_pic_hrd_params_present_flag != 0)
                                {
                                    // The decoding-unit output delay is read only with sub-picture
                                    // HRD parameters, using its own width.
                                    pic_dpb_output_du_delay = unit.bitReader.GetBits((byte)(vui_parameters.hrd_parameters.dpb_output_delay_du_length_minus1 + 1));
                                }

                                // Decoding-unit data requires both sub-picture flags. Without it,
                                // num_nalus_in_du_minus1 and the increment array stay null.
                                if (vui_parameters.hrd_parameters.sub_pic_hrd_params_present_flag != 0 &&
                                    vui_parameters.hrd_parameters.sub_pic_cpb_params_in_pic_timing_sei_flag != 0)
                                {
                                    num_decoding_units_minus1 = unit.bitReader.GetUe();
                                    du_common_cpb_removal_delay_flag = (byte)unit.bitReader.GetBits(1);

                                    if (du_common_cpb_removal_delay_flag != 0)
                                    {
                                        // The common increment is read only when the flag says all
                                        // units share one value.
                                        du_common_cpb_removal_delay_increment_minus1 = unit.bitReader.GetBits((byte)(vui_parameters.
                                            hrd_parameters.du_cpb_removal_delay_increment_length_minus1 + 1));
                                    }

                                    // Every ue value takes at least one bit, so N units need at
                                    // least N bits. If fewer remain, or the count doesn't fit an
                                    // int, Load returns with both arrays null.
                                    if (num_decoding_units_minus1 >= int.MaxValue || !unit.bitReader.CanRead((int)num_decoding_units_minus1 + 1))
                                    {
                                        return;
                                    }

                                    num_nalus_in_du_minus1 = new ulong[num_decoding_units_minus1 + 1];
                                    du_cpb_removal_delay_increment_minus1 = new ulong[num_decoding_units_minus1 + 1];


                                    // Example: num_decoding_units_minus1 = 2 reads three NALU
                                    // counts. When the common flag is 0, increments are read for
                                    // units 0 and 1 but not for the last unit.
                                    for (int i = 0; i <= (int)num_decoding_units_minus1; i++)
                                    {
                                        num_nalus_in_du_minus1[i] = unit.bitReader.GetUe();
                                        if (du_common_cpb_removal_delay_flag == 0 && i < (int)num_decoding_units_minus1)
                                        {
                                            du_cpb_removal_delay_increment_minus1[i] = unit.bitReader.GetBits((byte)(vui_parameters.
                                                        hrd_parameters.du_cpb_removal_delay_increment_length_minus1 + 1));
                                        }
                                    }
                                }
                            }
                        }

                        /// <summary>
                        /// Holds clock-timestamp fields. GetTime reads hours, minutes, seconds and
                        /// frames from the first entry.
                        /// </summary>
                        public class pic_timing_loop : rbsp_with_vui
                        {
                            private bool clock_timestamp_flag;

                            private byte ct_type;

                            private bool nuit_field_based_flag;

                            private byte counting_type;

                            private bool full_timestamp_flag;

                            private bool discontinuity_flag;

                            private bool cnt_dropped_flag;

                            public byte n_frames;

                            public byte seconds_value;

                            public byte minutes_value;

                            public byte hours_value;

                            private bool seconds_flag;

                            private bool minutes_flag;

                            private bool hours_flag;

                            private byte time_offset_length;

                            long time_offset;


                            /// <summary>
                            /// Sets the vui_parameters field for this entry, as pic_timing's
                            /// constructor does.
                            /// </summary>
                            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                            public pic_timing_loop(nal_unit unit, vui_parameters vui_parameters)
                                : base(unit, vui_parameters)
                            {
                                this.vui_parameters = vui_parameters;
                            }

                            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                            public override void Load(nal_unit unit)
                            {
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// One NAL unit. The constructor sets the header fields and builds a BitArrayReader
            /// over the payload after the two header bytes.
            /// </summary>
            public class nal_unit
            {
                public byte nal_unit_type;
                public byte nuh_layer_id;
                public byte nuh_temporal_id_plus1;
                /// <summary>
                /// The number of zero bytes in the start code: 2 for 00 00 01 and 3 for the
                /// four-byte form.
                /// </summary>
                public byte before0count;
                /// <summary>
                /// Every parser in this document reads from this reader in order, so whatever one
                /// parser leaves unread shifts the next.
                /// </summary>
                public BitArrayReader bitReader;
                public bool WasConsiderAsFrame;
                public long FilePos;


                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public bool IsSlice()
                {
                    if (nal_unit_type == 0 || nal_unit_type == 1
                        || nal_unit_type == 2 || nal_unit_type == 3
                        || nal_unit_type == 4 || nal_unit_type == 5
                        || nal_unit_type == 6 || nal_unit_type == 7
                        || nal_unit_type == 8 || nal_unit_type == 9
                        || nal_unit_type == 16 || nal_unit_type == 17
                        || nal_unit_type == 18 || nal_unit_type == 19
                        || nal_unit_type == 20 || nal_unit_type == 21)
                    {
                        return true;
                    }
                    return false;
                }

                public bool first_slice_segment_in_pic_flag
                {
                    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                    get
                    {
                        // Returns the top bit of the first payload byte, which is the first bit
                        // after the header. A null or empty buffer gives false.
                        return bitReader.buffer != null && bitReader.buffer.Length != 0 && bitReader.buffer[0] >> 7 != 0;
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private int Ceil_log2(int num)
                {
                    return (int)Math.Ceiling(Math.Log(num, 2));
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public int GetSlice_type()
                {
                    bitReader.GetBits(1);
                    // Types 16..23 carry an extra one-bit flag before the parameter-set id.
                    if (nal_unit_type >= 16 && nal_unit_type <= 23)
                    {
                        bitReader.GetBits(1);
                    }
                    bitReader.GetUe();
                    var res = (int)bitReader.GetUe();
                    // The result is read before bitReader.Reset() is called.
                    bitReader.Reset();
                    return res;
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public int SliceTypeToPicType(int slice_type)
                {
                    switch (slice_type)
                    {
                        case 0:
                            return 2;
                        case 1:
                            return 1;
                        case 2:
                            return 0;
                        default:
                            return 0;
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private byte[] Clear003(byte[] inArray, int startIndex)
                {
                    byte[] ret = new byte[inArray.Length];
                    int count = 0;
                    for (int i = startIndex; i < inArray.Length; i++)
                    {
                        if (inArray[i] == 3 && inArray[i - 1] == 0 && inArray[i - 2] == 0)
                        {
                            continue;
                        }
                        ret[count++] = inArray[i];
                    }

                    // The output is trimmed to the number of bytes kept.
                    Array.Resize(ref ret, count);

                    return ret;
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public nal_unit(byte[] inArray)
                {
                    int startIndex;
                    // A 1 at index 2 means a three-byte start code, 00 00 01. Anything else is
                    // taken as the four-byte form, so the header starts at 3 or 4.
                    if (inArray[2] == 1)
                    {
                        startIndex = 3;
                    }
                    else
                    {
                        startIndex = 4;
                    }
                    before0count = (byte)(startIndex - 1);
                    // Shifting right drops the lowest bit of the first header byte. Example: 0x40
                    // >> 1 = 32.
                    nal_unit_type = (byte)(inArray[startIndex] >> 1);
                    // A type-35 unit that ends at or just after its first header byte gets two
                    // extra bytes, 1 and 16, written after that byte so the header reads below
                    // have data. Example: length 5 with startIndex 4 grows to 7.
                    if (inArray.Length - 1 <= startIndex + 1 && nal_unit_type == 35)
                    {
                        Array.Resize(ref inArray, inArray.Length + 2);
                        inArray[startIndex + 1] = 1;
                        inArray[startIndex + 2] = 16;
                    }
                    // Type 36 leaves nuh_layer_id and nuh_temporal_id_plus1 at 0.
                    if (nal_unit_type != 36)
                    {
                        // The layer id is the top five bits of the second header byte, and the
                        // temporal id is its low three bits.
                        nuh_layer_id = (byte)(inArray[startIndex + 1] >> 3);
                        nuh_temporal_id_plus1 = (byte)(inArray[startIndex + 1] & 7);
                    }
                    // The reader starts after both header bytes, with emulation-prevention bytes
                    // already removed.
                    bitReader = new BitArrayReader(Clear003(inArray, startIndex + 2));
                }
            }

            private partial class frame_info
            {
                public access_unit_delimiter_rbsp access_unit_delimiter;

                public seq_parameter_set_rbsp seq_parameter_set;

                public video_parameter_set_rbsp video_parameter_set;

                public pic_parameter_set_rbsp pic_parameter_set;

                public slice_header sliceheader;

                /// <summary>
                /// The properties below search this list in order, and the first unit holding a
                /// value wins.
                /// </summary>
                public List<sei_rbsp> sei;

                /// <summary>
                /// size and offset are not set in this document.
                /// </summary>
                public long size;

                public long offset;

                public long d_index;

                public long p_index;

                public double b_after_count;

                public int BAfterCount;

                public bool end_of_stream;

                public bool dec_d;

                public bool PresentSPS;

                public bool PresentVPS;

                public bool ErrorWarn_PicTypeNotSame;

                public bool ErrorWarn_AUDUnitMissing;

                public bool ErorrWarn_IFramePTSWrong;

                public bool ErrorWarn_OpenGOPDetectd;

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public bool IsIDR()
                {
                    // A frame with no slice header counts as IDR.
                    if (sliceheader == null)
                    {
                        return true;
                    }
                    return sliceheader.IsIDR();
                }

                public mastering_display_colour_volume mastering_display_colour_value
                {
                    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                    get
                    {
                        // Returns the first non-null value across the frame's SEI units and stops
                        // there. Within a single unit, sei_rbsp already kept that unit's last
                        // value.
                        if (sei != null)
                        {
                            foreach (sei_rbsp sei_value in sei)
                            {
                                if (sei_value.mastering_display_colour_value != null)
                                {
                                    return sei_value.mastering_display_colour_value;
                                }
                            }
                        }
                        return null;
                    }
                }

                public content_light_info content_light_info_value
                {
                    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                    get
                    {
                        // Uses the same first-match search over the SEI units as the colour-volume
                        // property.
                        if (sei != null)
                        {
                            foreach (sei_rbsp sei_value in sei)
                            {
                                if (sei_value.content_light_info_value != null)
                                {
                                    return sei_value.content_light_info_value;
                                }
                            }
                        }
                        return null;
                    }
                }

                public user_data_registered_itu_t_t35 user_data_registered_itu_t_t35
                {
                    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                    get
                    {
                        // Uses the same first-match search, so a frame with several registered
                        // user-data payloads reports the earliest unit's value.
                        if (sei != null)
                        {
                            foreach (sei_rbsp sei_value in sei)
                            {
                                if (sei_value.user_data_registered_itu_t_t35 != null)
                                {
                                    return sei_value.user_data_registered_itu_t_t35;
                                }
                            }
                        }
                        return null;
                    }
                }

                public byte pic_struct
                {
                    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                    get
                    {
                        // The SEI timing wins when any unit has time_set. Example: no timing SEI
                        // and a slice header with pic_output_flag 0 gives 1.
                        if (sei != null)
                        {
                            foreach (sei_rbsp sei_value in sei)
                            {
                                if (sei_value.time_set)
                                {
                                    return sei_value.pic_struct;
                                }
                            }
                        }
                        if (sliceheader != null)
                        {
                            // Without SEI timing, the slice header gives 1 when pic_output_flag is
                            // 0 and 0 otherwise.
                            if (sliceheader.pic_output_flag == 0)
                            {
                                return 1;
                            }
                            return 0;
                        }
                        // 255 is returned when neither SEI timing nor a slice header is available.
                        return 255;
                    }
                }
            }
        }
    }
}
