/*
 * Parses HEVC parameter-set structures and related metadata from a NAL unit's bit reader, reading
 * each field in bitstream order with fixed-width GetBits or Exp-Golomb GetUe calls. The sequence
 * parameter set pulls in nested structures (profile/tier/level, scaling lists, short-term
 * reference sets, VUI) and then creates its optional extension blocks. After parsing, it derives
 * coding-tree-block geometry and can report bit rate and buffer size from its HRD data. The video
 * parameter set follows the same pattern. The metadata classes (mastering display volume, ST
 * 2094-10 blocks, HDR10+ window) read everything in their constructors. Every read moves the
 * shared reader, so reordering, adding or skipping a read shifts every later field.
 */
using System;
using System.IO;

namespace Muxer.Mom
{
    public partial class Hevc : MediaFile
    {
        partial class video_sequence
        {
            public partial class sps_range_extension : rbsp

            {
                /// <summary>
                /// Reads nine one-bit flags back to back, nine bits in all, in exactly this order.
                /// A missing or swapped read shifts every later flag.
                /// </summary>
                public override void Load(nal_unit unit)
                {
                    transform_skip_rotation_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    transform_skip_context_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    implicit_rdpcm_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    explicit_rdpcm_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    extended_precision_processing_flag = (byte)unit.bitReader.GetBits(1);
                    intra_smoothing_disabled_flag = (byte)unit.bitReader.GetBits(1);
                    high_precision_offsets_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    persistent_rice_adaptation_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    cabac_bypass_alignment_enabled_flag = (byte)unit.bitReader.GetBits(1);

                }
            }

            /// <summary>
            /// Holds the single flag carried by the multilayer SPS extension.
            /// </summary>
            public class sps_multilayer_extension : rbsp
            {
                public byte inter_view_mv_vert_constraint_flag;

                public sps_multilayer_extension(nal_unit unit):
                    base(unit)
                {
                }

                /// <summary>
                /// Consumes exactly one bit from the reader.
                /// </summary>
                public override void Load(nal_unit unit)
                {
                    inter_view_mv_vert_constraint_flag = (byte)unit.bitReader.GetBits(1);
                }
            }

            /// <summary>
            /// Holds 3D extension settings as two-entry arrays indexed by the depth pass, 0 or 1.
            /// Each array is filled on only one of the two passes, so its other entry stays 0.
            /// </summary>
            public class sps_3d_extension : rbsp
            {
                public byte[] iv_di_mc_enabled_flag;
                public byte[] iv_mv_scal_enabled_flag;
                public UInt64[] log2_ivmc_sub_pb_size_minus3;
                public byte[] iv_res_pred_enabled_flag;
                public byte[] depth_ref_enabled_flag;
                public byte[] vsp_mc_enabled_flag;
                public byte[] dbbp_enabled_flag;
                public byte[] tex_mc_enabled_flag;
                public UInt64[] log2_texmc_sub_pb_size_minus3;
                public byte[] intra_contour_enabled_flag;
                public byte[] intra_dc_only_wedge_enabled_flag;
                public byte[] cqt_cu_part_pred_enabled_flag;
                public byte[] inter_dc_only_enabled_flag;
                public byte[] skip_intra_enabled_flag;

                /// <summary>
                /// Allocates every array up front so that Load can index entries 0 and 1 without
                /// checking for null.
                /// </summary>
                public sps_3d_extension(nal_unit unit)
                    : base(unit)
                {
                    iv_di_mc_enabled_flag = new byte[2];
                    iv_mv_scal_enabled_flag = new byte[2];
                    log2_ivmc_sub_pb_size_minus3 = new UInt64[2];
                    iv_res_pred_enabled_flag = new byte[2];
                    depth_ref_enabled_flag = new byte[2];
                    vsp_mc_enabled_flag = new byte[2];
                    dbbp_enabled_flag = new byte[2];
                    tex_mc_enabled_flag = new byte[2];
                    log2_texmc_sub_pb_size_minus3 = new UInt64[2];
                    intra_contour_enabled_flag = new byte[2];
                    intra_dc_only_wedge_enabled_flag = new byte[2];
                    cqt_cu_part_pred_enabled_flag = new byte[2];
                    inter_dc_only_enabled_flag = new byte[2];
                    skip_intra_enabled_flag = new byte[2];
                }

                /// <summary>
                /// Runs two passes: 0 for texture-related fields, 1 for depth-related fields. For
                /// example, log2_ivmc_sub_pb_size_minus3[1] and tex_mc_enabled_flag[0] are never
                /// written and stay 0.
                /// </summary>
                public override void Load(nal_unit unit)
                {
                    for (int vps_depth_flag = 0; vps_depth_flag <= 1; vps_depth_flag++)
                    {
                        iv_di_mc_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                        iv_mv_scal_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                        // The two branches read different fields, and the bit order inside each
                        // branch is the wire order.
                        if (vps_depth_flag == 0)
                        {
                            log2_ivmc_sub_pb_size_minus3[vps_depth_flag] = unit.bitReader.GetUe();
                            iv_res_pred_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                            depth_ref_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                            vsp_mc_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                            dbbp_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                        }
                        else
                        {
                            tex_mc_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                            log2_texmc_sub_pb_size_minus3[vps_depth_flag] = unit.bitReader.GetUe();
                            intra_contour_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                            intra_dc_only_wedge_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                            cqt_cu_part_pred_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                            inter_dc_only_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                            skip_intra_enabled_flag[vps_depth_flag] = (byte)unit.bitReader.GetBits(1);
                        }
                    }
                }
            }
            /// <summary>
            /// Parses a sequence parameter set and keeps its derived CTB geometry. NumDeltaPocs and
            /// its sibling arrays are shared with the st_ref_pic_set objects, which receive this
            /// instance while they are built.
            /// </summary>
            public class seq_parameter_set_rbsp : rbsp

            {
                /// <summary>
                /// Read as four bits, so the value is 0 to 15.
                /// </summary>
                public byte sps_video_parameter_set_id;
                /// <summary>
                /// Read as three bits (0 to 7). The per-sub-layer arrays get this value plus one
                /// entries, so at most 8.
                /// </summary>
                public byte sps_max_sub_layers_minus1;
                public byte sps_temporal_id_nesting_flag;
                public profile_tier_level profile_tier_level;
                public UInt64 sps_seq_parameter_set_id;
                public UInt64 chroma_format_idc;
                public byte separate_colour_plane_flag;
                public UInt64 pic_width_in_luma_samples;
                public UInt64 pic_height_in_luma_samples;
                public byte conformance_window_flag;
                public UInt64 conf_win_left_offset;
                public UInt64 conf_win_right_offset;
                public UInt64 conf_win_top_offset;
                public UInt64 conf_win_bottom_offset;
                public UInt64 bit_depth_luma_minus8;
                public UInt64 bit_depth_chroma_minus8;
                public UInt64 log2_max_pic_order_cnt_lsb_minus4;
                public byte sps_sub_layer_ordering_info_present_flag;
                public UInt64[] sps_max_dec_pic_buffering_minus1;
                public UInt64[] sps_max_num_reorder_pics;
                public UInt64[] sps_max_latency_increase_plus1;
                public UInt64 log2_min_luma_coding_block_size_minus3;
                public UInt64 log2_diff_max_min_luma_coding_block_size;
                public UInt64 log2_min_luma_transform_block_size_minus2;
                public UInt64 log2_diff_max_min_luma_transform_block_size;
                public UInt64 max_transform_hierarchy_depth_inter;
                public UInt64 max_transform_hierarchy_depth_intra;
                public byte scaling_list_enabled_flag;
                public byte sps_scaling_list_data_present_flag;
                public scaling_list_data scaling_list_data;
                public byte amp_enabled_flag;
                public byte sample_adaptive_offset_enabled_flag;
                public byte pcm_enabled_flag;
                public byte pcm_sample_bit_depth_luma_minus1;
                public byte pcm_sample_bit_depth_chroma_minus1;
                public UInt64 log2_min_pcm_luma_coding_block_size_minus3;
                public UInt64 log2_diff_max_min_pcm_luma_coding_block_size;
                public byte pcm_loop_filter_disabled_flag;
                public UInt64 num_short_term_ref_pic_sets;
                public st_ref_pic_set[] st_ref_pic_set;
                public byte long_term_ref_pics_present_flag;
                public UInt64 num_long_term_ref_pics_sps;
                public UInt64[] lt_ref_pic_poc_lsb_sps;
                public byte[] used_by_curr_pic_lt_sps_flag;
                public byte sps_temporal_mvp_enabled_flag;
                public byte strong_intra_smoothing_enabled_flag;
                public byte vui_parameters_present_flag;
                public vui_parameters vui_parameters;
                public byte sps_extension_present_flag;
                public byte sps_range_extension_flag;
                public byte sps_multilayer_extension_flag;
                public byte sps_3d_extension_flag;
                public byte sps_extension_5bits;
                public sps_range_extension sps_range_extension;
                public sps_multilayer_extension sps_multilayer_extension;
                public sps_3d_extension sps_3d_extension;
                
                /// <summary>
                /// Per-reference-set counters with 65 slots, indices 0 to 64. They are allocated in
                /// the constructor because st_ref_pic_set receives this SPS during Load.
                /// </summary>
                public int[] NumDeltaPocs;
                public UInt64[] NumNegativePics;
                public UInt64[] NumPositivePics;
                /// <summary>
                /// Derived in Load from the picture size and CTB size, not read from the stream.
                /// </summary>
                public int ctb_height;
                /// <summary>
                /// Holds the total number of CTBs in a picture (width times height in CTBs), not a
                /// size in samples.
                /// </summary>
                public int ctb_size;
                public int ctb_width;
                public int log2_ctb_size;

                /// <summary>
                /// Computes bit rate as (value+1) &lt;&lt; (6+scale) and CPB size as (value+1)
                /// &lt;&lt; (4+scale), using the first entry of the NAL HRD arrays. Example:
                /// bit_rate_value_minus1 9999 with scale 2 gives 10000 &lt;&lt; 8 = 2,560,000.
                /// cpb_size_value_minus1 4999 with scale 3 gives 5000 &lt;&lt; 7 = 640,000.
                /// </summary>
                public void GetBitRateAndCpbSize(out UInt64 bit_rate, out UInt64 cpb_size, out byte bit_rate_scale, out byte cpb_size_scale)
                {
                    UInt64 bit_rate_value_minus1 = 0;
                    UInt64 cpb_size_value_minus1 = 0;
                    bit_rate_scale = 0;
                    cpb_size_scale = 0;

                    // Without VUI or HRD data the values stay 0, so the outputs come out as 1 << 6
                    // = 64 and 1 << 4 = 16.
                    if (vui_parameters != null && vui_parameters.hrd_parameters != null)
                    {
                        bit_rate_scale = vui_parameters.hrd_parameters.bit_rate_scale;
                        bit_rate_value_minus1 = vui_parameters.hrd_parameters.nal_hrd_parameters.bit_rate_value_minus1[0];
                        cpb_size_scale = vui_parameters.hrd_parameters.cpb_size_scale;
                        cpb_size_value_minus1 = vui_parameters.hrd_parameters.nal_hrd_parameters.cpb_size_value_minus1[0];
                    }

                    bit_rate = (bit_rate_value_minus1 + 1) << (6 + bit_rate_scale);
                    cpb_size = (cpb_size_value_minus1 + 1) << (4 + cpb_size_scale);
                }

				/// <summary>
				/// Sized for 65 entries so that indices up to 64 are valid. Load rejects more than
				/// 64 short-term reference sets.
				/// </summary>
				public seq_parameter_set_rbsp(nal_unit unit)
                    : base(unit)
                {
                    NumDeltaPocs = new int[65];
                    NumNegativePics = new UInt64[65];
                    NumPositivePics = new UInt64[65];
                }

                /// <summary>
                /// Reads the SPS fields in wire order, validates the two reference-set counts
                /// before allocating, derives CTB geometry once the block sizes are known, and
                /// finally creates the extension blocks the flags call for.
                /// </summary>
                public override void Load(nal_unit unit)
                {
                    sps_video_parameter_set_id = (byte)unit.bitReader.GetBits(4);
                    sps_max_sub_layers_minus1 = (byte)unit.bitReader.GetBits(3);
                    sps_temporal_id_nesting_flag = (byte)unit.bitReader.GetBits(1);
                    // The profile/tier/level block sits between the nesting flag and the SPS id
                    // and consumes a variable number of bits that depend on the sub-layer count.
                    profile_tier_level = new profile_tier_level(unit, 1, sps_max_sub_layers_minus1);
                    sps_seq_parameter_set_id = unit.bitReader.GetUe();
                    chroma_format_idc = unit.bitReader.GetUe();

                    // The separate-colour-plane flag appears only for chroma_format_idc 3.
                    // Otherwise it is not read and keeps its value of 0.
                    if (chroma_format_idc == 3)
                    {
                        separate_colour_plane_flag = (byte)unit.bitReader.GetBits(1);
                    }

                    pic_width_in_luma_samples = unit.bitReader.GetUe();
                    pic_height_in_luma_samples = unit.bitReader.GetUe();
                    conformance_window_flag = (byte)unit.bitReader.GetBits(1);

                    // When the conformance window flag is clear, all four offsets are left
                    // untouched at 0.
                    if (conformance_window_flag != 0)
                    {
                        conf_win_left_offset = unit.bitReader.GetUe();
                        conf_win_right_offset = unit.bitReader.GetUe();
                        conf_win_top_offset = unit.bitReader.GetUe();
                        conf_win_bottom_offset = unit.bitReader.GetUe();
                    }

                    bit_depth_luma_minus8 = unit.bitReader.GetUe();
                    bit_depth_chroma_minus8 = unit.bitReader.GetUe();
                    log2_max_pic_order_cnt_lsb_minus4 = unit.bitReader.GetUe();
                    sps_sub_layer_ordering_info_present_flag = (byte)unit.bitReader.GetBits(1);

                    // The arrays are allocated for every sub-layer even when only the highest one
                    // is read below.
                    sps_max_dec_pic_buffering_minus1 = new UInt64[sps_max_sub_layers_minus1 + 1];
                    sps_max_num_reorder_pics = new UInt64[sps_max_sub_layers_minus1 + 1];
                    sps_max_latency_increase_plus1 = new UInt64[sps_max_sub_layers_minus1 + 1];

                    int i;
                    
                    // When ordering info is absent, only the top sub-layer's triple is read. For
                    // sps_max_sub_layers_minus1 = 2 with the flag 0, only index 2 is filled and
                    // indices 0 and 1 stay 0.
                    if (sps_sub_layer_ordering_info_present_flag == 0)
                    {
                        i = sps_max_sub_layers_minus1;
                    }
                    else
                    {
                        i = 0;
                    }

                    for (; i <= sps_max_sub_layers_minus1; i++)
                    {
                        sps_max_dec_pic_buffering_minus1[i] = unit.bitReader.GetUe();
                        sps_max_num_reorder_pics[i] = unit.bitReader.GetUe();
                        sps_max_latency_increase_plus1[i] = unit.bitReader.GetUe();
                    }

                    log2_min_luma_coding_block_size_minus3 = unit.bitReader.GetUe();
                    log2_diff_max_min_luma_coding_block_size = unit.bitReader.GetUe();
                    log2_min_luma_transform_block_size_minus2 = unit.bitReader.GetUe();
                    log2_diff_max_min_luma_transform_block_size = unit.bitReader.GetUe();
                    max_transform_hierarchy_depth_inter = unit.bitReader.GetUe();
                    max_transform_hierarchy_depth_intra = unit.bitReader.GetUe();
                    scaling_list_enabled_flag = (byte)unit.bitReader.GetBits(1);

                    // The data-present flag exists only when scaling lists are enabled. Scaling
                    // list data is parsed only when both flags are set, so scaling_list_data can
                    // stay null.
                    if (scaling_list_enabled_flag != 0)
                    {
                        sps_scaling_list_data_present_flag = (byte)unit.bitReader.GetBits(1);
                        if (sps_scaling_list_data_present_flag != 0)
                        {
                            scaling_list_data = new scaling_list_data(unit);
                        }
                    }

                    amp_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    sample_adaptive_offset_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    pcm_enabled_flag = (byte)unit.bitReader.GetBits(1);

                    // The PCM fields are read only when PCM is enabled. Both bit depths are fixed
                    // four-bit fields, while the block sizes are Exp-Golomb coded.
                    if (pcm_enabled_flag != 0)
                    {
                        pcm_sample_bit_depth_luma_minus1 = (byte)unit.bitReader.GetBits(4);
                        pcm_sample_bit_depth_chroma_minus1 = (byte)unit.bitReader.GetBits(4);
                        log2_min_pcm_luma_coding_block_size_minus3 = unit.bitReader.GetUe();
                        log2_diff_max_min_pcm_luma_coding_block_size = unit.bitReader.GetUe();
                        pcm_loop_filter_disabled_flag = (byte)unit.bitReader.GetBits(1);
                    }

                    num_short_term_ref_pic_sets = unit.bitReader.GetUe();                    
                    // The count is checked before the array is allocated, so a corrupt Exp-Golomb
                    // value cannot size a huge array. A count of 0 gives an empty array and no
                    // sets.
                    if (num_short_term_ref_pic_sets > 64)
                    {
                        throw new InvalidDataException("num_short_term_ref_pic_sets out of range: " + num_short_term_ref_pic_sets);
                    }
                    st_ref_pic_set = new st_ref_pic_set[num_short_term_ref_pic_sets];

                    // Sets must be built in index order, because each receives its index and this
                    // SPS, along with the counters filled for earlier sets.
                    for (int stRpsIdx = 0; stRpsIdx < (int)num_short_term_ref_pic_sets; stRpsIdx++)
                    {
                        st_ref_pic_set[stRpsIdx] = new st_ref_pic_set(unit, stRpsIdx, this);
                    }

                    long_term_ref_pics_present_flag = (byte)unit.bitReader.GetBits(1);

                    if (long_term_ref_pics_present_flag != 0)
                    {
                        num_long_term_ref_pics_sps = unit.bitReader.GetUe();
                        // Limited to 32 before allocation, in the same way as the short-term
                        // count.
                        if (num_long_term_ref_pics_sps > 32)
                        {
                            throw new InvalidDataException("num_long_term_ref_pics_sps out of range: " + num_long_term_ref_pics_sps);
                        }
                        lt_ref_pic_poc_lsb_sps = new UInt64[num_long_term_ref_pics_sps];
                        used_by_curr_pic_lt_sps_flag = new byte[num_long_term_ref_pics_sps];

                        for (int j = 0; j < (int)num_long_term_ref_pics_sps; j++)
                        {
                            // Each POC LSB value is log2_max_pic_order_cnt_lsb_minus4 + 4 bits
                            // wide. For example, a stored 4 means eight bits per entry.
                            lt_ref_pic_poc_lsb_sps[j] = (byte)unit.bitReader.GetBits((byte)(log2_max_pic_order_cnt_lsb_minus4 + 4));
                            used_by_curr_pic_lt_sps_flag[j] = (byte)unit.bitReader.GetBits(1);
                        }
                    }

                    sps_temporal_mvp_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    strong_intra_smoothing_enabled_flag = (byte)unit.bitReader.GetBits(1);
                    vui_parameters_present_flag = (byte)unit.bitReader.GetBits(1);

                    // The VUI is parsed with the sub-layer count because its HRD part repeats per
                    // sub-layer. When the VUI is absent, vui_parameters stays null, and
                    // GetBitRateAndCpbSize relies on that check.
                    if (vui_parameters_present_flag != 0)
                    {
                        vui_parameters = new vui_parameters(unit, sps_max_sub_layers_minus1);
                    }

                    sps_extension_present_flag = (byte)unit.bitReader.GetBits(1);

                    // Reads the three extension flags and five reserved bits as one group. When
                    // the group is absent, every extension flag stays 0 and no extension is
                    // created.
                    if (sps_extension_present_flag != 0)
                    {
                        sps_range_extension_flag = (byte)unit.bitReader.GetBits(1);
                        sps_multilayer_extension_flag = (byte)unit.bitReader.GetBits(1);
                        sps_3d_extension_flag = (byte)unit.bitReader.GetBits(1);
                        sps_extension_5bits = (byte)unit.bitReader.GetBits(5);
                    }

                    // Log2 CTB size is the minimum coding block log2 plus the max-min difference.
                    // For example, minus3 = 0 and diff = 3 give 6, which is 64 samples.
                    log2_ctb_size = (int)(log2_min_luma_coding_block_size_minus3 + 3 + log2_diff_max_min_luma_coding_block_size);
                    // Rounds up so that partial CTBs count. With 1920x1080 and 64-sample CTBs,
                    // width is (1920+63)>>6 = 30, height is (1080+63)>>6 = 17, and ctb_size is
                    // 510.
                    ctb_width = ((int)pic_width_in_luma_samples + (1 << log2_ctb_size) - 1) >> log2_ctb_size;
                    ctb_height = ((int)pic_height_in_luma_samples + (1 << log2_ctb_size) - 1) >> log2_ctb_size;
                    ctb_size = (int)ctb_width * (int)ctb_height;

                    // The extension objects are created only after all preceding SPS fields, so
                    // any reads they make start right after the reserved extension bits.
                    if (sps_range_extension_flag != 0)
                    {
                        sps_range_extension = new sps_range_extension(unit);
                    }

                    if (sps_multilayer_extension_flag != 0)
                    {
                        sps_multilayer_extension = new sps_multilayer_extension(unit);
                    }

                    if (sps_3d_extension_flag != 0)
                    {
                        sps_3d_extension = new sps_3d_extension(unit);
                    }
                }

            }

            /// <summary>
            /// Parses a video parameter set: a 32-bit fixed header, profile/tier/level, sub-layer
            /// ordering, layer-set membership, and optional timing with HRD sets.
            /// </summary>
            class video_parameter_set_rbsp : rbsp

            {
                public byte vps_video_parameter_set_id;
                public byte vps_base_layer_internal_flag;
                public byte vps_base_layer_available_flag;
                public byte vps_max_layers_minus1;
                public byte vps_max_sub_layers_minus1;
                public byte vps_temporal_id_nesting_flag;
                public int vps_reserved_0xffff_16bits;
                public profile_tier_level profile_tier_level;
                public byte vps_sub_layer_ordering_info_present_flag;
                public UInt64[] vps_max_dec_pic_buffering_minus1;
                public UInt64[] vps_max_num_reorder_pics;
                public UInt64[] vps_max_latency_increase_plus1;
                public byte vps_max_layer_id;
                public UInt64 vps_num_layer_sets_minus1;
                /// <summary>
                /// Indexed as [layer set, layer id]. Row 0 is never read and stays all zeros.
                /// </summary>
                public byte[,] layer_id_included_flag;
                public byte vps_timing_info_present_flag;
                public UInt32 vps_num_units_in_tick;
                public UInt32 vps_time_scale;
                public byte vps_poc_proportional_to_timing_flag;
                public UInt64 vps_num_ticks_poc_diff_one_minus1;
                public UInt64 vps_num_hrd_parameters;
                public UInt64[] hrd_layer_set_idx;
                public byte[] cprms_present_flag;
                public hrd_parameters[] hrd_parameters;
                public byte vps_extension_flag;

                public video_parameter_set_rbsp(nal_unit unit)
                    : base(unit)
                {
                }

                /// <summary>
                /// Reads the VPS in wire order. Each count is validated before it sizes an array.
                /// </summary>
                public override void Load(nal_unit unit)
                {
                    // These seven header fields take 4+1+1+6+3+1+16 = 32 bits before the
                    // profile/tier/level block.
                    vps_video_parameter_set_id = (byte)unit.bitReader.GetBits(4); 
                    vps_base_layer_internal_flag = (byte)unit.bitReader.GetBits(1);
                    vps_base_layer_available_flag = (byte)unit.bitReader.GetBits(1);
                    vps_max_layers_minus1 = (byte)unit.bitReader.GetBits(6);
                    vps_max_sub_layers_minus1 = (byte)unit.bitReader.GetBits(3);
                    vps_temporal_id_nesting_flag = (byte)unit.bitReader.GetBits(1);
                    vps_reserved_0xffff_16bits = (int)unit.bitReader.GetBits(16);
                    profile_tier_level = new profile_tier_level(unit, 1, vps_max_sub_layers_minus1);
                    vps_sub_layer_ordering_info_present_flag = (byte)unit.bitReader.GetBits(1);
                    vps_max_dec_pic_buffering_minus1 = new UInt64[vps_max_sub_layers_minus1 + 1];
                    vps_max_num_reorder_pics = new UInt64[vps_max_sub_layers_minus1 + 1];
                    vps_max_latency_increase_plus1 = new UInt64[vps_max_sub_layers_minus1 + 1];

                    int i;

                    // Same rule as the SPS: without ordering info, only the highest sub-layer
                    // entry is read and the lower entries stay 0.
                    if (vps_sub_layer_ordering_info_present_flag == 0)
                    {
                        i = vps_max_sub_layers_minus1;
                    }
                    else
                    {
                        i = 0;
                    }

                    for (; i <= vps_max_sub_layers_minus1; i++)
                    {
                        vps_max_dec_pic_buffering_minus1[i] = unit.bitReader.GetUe();
                        vps_max_num_reorder_pics[i] = unit.bitReader.GetUe();
                        vps_max_latency_increase_plus1[i] = unit.bitReader.GetUe();
                    }

                    vps_max_layer_id = (byte)unit.bitReader.GetBits(6);
                    vps_num_layer_sets_minus1 = unit.bitReader.GetUe();
                    // Bounds the layer-set count at 1023 before it sizes the two-dimensional flag
                    // array.
                    if (vps_num_layer_sets_minus1 > 1023)
                    {
                        throw new InvalidDataException("vps_num_layer_sets_minus1 out of range: " + vps_num_layer_sets_minus1);
                    }
                    layer_id_included_flag = new byte[vps_num_layer_sets_minus1 + 1, vps_max_layer_id + 1];

                    // Starts at layer set 1. With vps_num_layer_sets_minus1 = 2 and
                    // vps_max_layer_id = 1, rows 1 and 2 are read, which is four bits.
                    for (int i2 = 1; i2 <= (int)vps_num_layer_sets_minus1; i2++)
                    {
                        for (int j = 0; j <= vps_max_layer_id; j++)
                        {
                            layer_id_included_flag[i2, j] = (byte)unit.bitReader.GetBits(1);
                        }
                    }

                    vps_timing_info_present_flag = (byte)unit.bitReader.GetBits(1);

                    // Without timing info, the timing fields stay 0 and the three HRD arrays stay
                    // null.
                    if (vps_timing_info_present_flag != 0)
                    {
                        vps_num_units_in_tick = (UInt32)unit.bitReader.GetBits(32);
                        vps_time_scale = (UInt32)unit.bitReader.GetBits(32);
                        vps_poc_proportional_to_timing_flag = (byte)unit.bitReader.GetBits(1);

                        if (vps_poc_proportional_to_timing_flag != 0)
                        {
                            vps_num_ticks_poc_diff_one_minus1 = unit.bitReader.GetUe();
                        }

                        vps_num_hrd_parameters = unit.bitReader.GetUe();
                        // An HRD set count above the number of layer sets is rejected before the
                        // HRD arrays are allocated.
                        if (vps_num_hrd_parameters > vps_num_layer_sets_minus1 + 1)
                        {
                            throw new InvalidDataException("vps_num_hrd_parameters out of range: " + vps_num_hrd_parameters);
                        }
                        hrd_layer_set_idx = new UInt64[vps_num_hrd_parameters];
                        cprms_present_flag = new byte[vps_num_hrd_parameters];
                        hrd_parameters = new hrd_parameters[vps_num_hrd_parameters];

                        // Reuses the loop variable i from the sub-layer loop, which has finished
                        // by this point.
                        for (i = 0; i < (int)vps_num_hrd_parameters; i++)
                        {
                            hrd_layer_set_idx[i] = unit.bitReader.GetUe();

                            // The first HRD set always carries the common parameters. Its flag
                            // is set to 1 here, because it is never read from the stream.
                            if (i > 0)
                            {
                                cprms_present_flag[i] = (byte)unit.bitReader.GetBits(1);
                            }
                            else
                            {
                                cprms_present_flag[i] = 1;
                            }

                            // Each HRD block gets its common-parameters flag and the sub-layer
                            // count, which decide how many bits it consumes.
                            hrd_parameters[i] = new hrd_parameters(unit, cprms_present_flag[i], vps_max_sub_layers_minus1);
                        }
                    }

                    vps_extension_flag = (byte)unit.bitReader.GetBits(1);
                }
            }


            /// <summary>
            /// Stores the VUI before calling Load from the constructor, so an override can consult
            /// vui_parameters while parsing. Because Load runs inside the base constructor, it sees
            /// derived field initializers but nothing set in a derived constructor body.
            /// </summary>
            abstract class rbsp_with_vui

            {
                protected vui_parameters vui_parameters;
			
                public rbsp_with_vui(nal_unit unit, vui_parameters vui_parameters)
                {
                    this.vui_parameters = vui_parameters;
                    Load(unit);
                }

                public abstract void Load(nal_unit unit);
            }

            /// <summary>
            /// Reads every field directly in its constructor, and the Load override does nothing.
            /// The structure takes 6×16 + 2×16 + 2×32 = 192 bits.
            /// </summary>
            public class mastering_display_colour_volume : rbsp
            {
                public UInt32[] display_primaries_x;
                public UInt32[] display_primaries_y;
                public UInt32 white_point_x;
                public UInt32 white_point_y;
                public UInt32 max_display_mastering_luminance;
                public UInt32 min_display_mastering_luminance;

                public mastering_display_colour_volume(nal_unit unit)
                {
                    display_primaries_x = new UInt32[3];
                    display_primaries_y = new UInt32[3];

                    // Primaries are interleaved on the wire as x then y for each of the three
                    // entries, not all x values followed by all y values.
                    for (int c = 0; c < 3; c++)
                    {
                        display_primaries_x[c] = (UInt32)unit.bitReader.GetBits(16);
                        display_primaries_y[c] = (UInt32)unit.bitReader.GetBits(16);
                    }

                    white_point_x = (UInt32)unit.bitReader.GetBits(16);
                    white_point_y = (UInt32)unit.bitReader.GetBits(16);
                    max_display_mastering_luminance = (UInt32)unit.bitReader.GetBits(32);
                    min_display_mastering_luminance = (UInt32)unit.bitReader.GetBits(32);
                }

                public override void Load(nal_unit unit)
                {
                }
            }

            /// <summary>
            /// Parses one display-management extension block and skips any bits it does not use, so
            /// the next block starts where its length says.
            /// </summary>
            public class ext_dm_data_block
            {
                public int min_PQ;
                public int max_PQ;
                public int avg_PQ;

                public int target_max_PQ;
                public int trim_slope;
                public int trim_offset;
                public int trim_power;
                public int trim_chroma_weight;
                public int trim_saturation_gain;
                public int ms_weight;

                public int active_area_left_offset;
                public int active_area_right_offset;
                public int active_area_top_offset;
                public int active_area_bottom_offset;

                /// <summary>
                /// The block length is given in bytes, so len is the block size in bits. Levels 1,
                /// 2 and 5 consume 36, 85 and 52 bits. Any other level reads no fields, and its
                /// whole payload is skipped.
                /// </summary>
                public ext_dm_data_block(nal_unit unit, UInt64 ext_block_length, int ext_block_level)
                {
                    Int64 len = 8 * (int)ext_block_length;
                    int i = 0;

                    if (ext_block_level == 1)
                    {
                        min_PQ = (Int16)unit.bitReader.GetBits(12);
                        max_PQ = (Int16)unit.bitReader.GetBits(12);
                        avg_PQ = (Int16)unit.bitReader.GetBits(12);
                        i += 36;
                    }
                    if (ext_block_level == 2)
                    {
                        target_max_PQ = (Int16)unit.bitReader.GetBits(12);
                        trim_slope = (Int16)unit.bitReader.GetBits(12);
                        trim_offset = (Int16)unit.bitReader.GetBits(12);
                        trim_power = (Int16)unit.bitReader.GetBits(12);
                        trim_chroma_weight = (Int16)unit.bitReader.GetBits(12);
                        trim_saturation_gain = (Int16)unit.bitReader.GetBits(12);
                        ms_weight = (Int16)unit.bitReader.GetBits(13);
                        // Six 12-bit fields plus one 13-bit field gives 85 bits.
                        i += 85;
                    }
                    if (ext_block_level == 5)
                    {
                        active_area_left_offset = (Int16)unit.bitReader.GetBits(13);
                        active_area_right_offset =  (Int16)unit.bitReader.GetBits(13); 
                        active_area_top_offset = (Int16)unit.bitReader.GetBits(13);
                        active_area_bottom_offset = (Int16)unit.bitReader.GetBits(13);
                        i += 52;
                    }

                    // Discards the rest of the block one bit at a time. For level 1 with a length
                    // of 5, len is 40, 36 bits were read, and 4 are skipped. If the fields already
                    // used up len or more, nothing is skipped.
                    while(i++<len)
                        unit.bitReader.GetBits(1);
                }
            }

            /// <summary>
            /// Reads the block header (Exp-Golomb length, eight-bit level) and then the data block,
            /// which uses both values to decide how many bits to consume.
            /// </summary>
            public class ext_dm_metadata_block
            {
                public UInt64 ext_block_length;
                public int ext_block_level;
                public ext_dm_data_block ext_dm_data_block;

                public ext_dm_metadata_block(nal_unit unit)
                {
                    ext_block_length = unit.bitReader.GetUe();
                    ext_block_level = (int)unit.bitReader.GetBits(8);
                    ext_dm_data_block = new ext_dm_data_block(unit, ext_block_length, ext_block_level);
                }
            }

            /// <summary>
            /// Reads an ST 2094-10 payload: application id and version, then an optional list of
            /// extension blocks when metadata_refresh_flag is set.
            /// </summary>
            public class ST2094_10_data
            {
                public UInt64 app_identifier;
                public UInt64 app_version;
                public byte metadata_refresh_flag;
                public UInt64 num_ext_blocks;
                public byte dm_alignment_zero_bit;
                public ext_dm_metadata_block[] ext_dm_metadata_blocks;

                public ST2094_10_data(nal_unit unit)
                {
                    app_identifier = unit.bitReader.GetUe();
                    app_version = unit.bitReader.GetUe();
                    metadata_refresh_flag = (byte)unit.bitReader.GetBits(1);

                    if (metadata_refresh_flag != 0)
                    {
                        num_ext_blocks = unit.bitReader.GetUe();

                        // More than 254 blocks is rejected before the array is allocated.
                        if (num_ext_blocks > 254)
                        {
                            throw new InvalidDataException("num_ext_blocks out of range: " + num_ext_blocks);
                        }

                        // With a count of 0, no array is created and ext_dm_metadata_blocks stays
                        // null, as it also does when the refresh flag is clear.
                        if (num_ext_blocks != 0)
                        {
                            // Single bits are discarded until GetBufferPosAdditional returns 0,
                            // which places the first block at that alignment point.
                            while (unit.bitReader.GetBufferPosAdditional() != 0)
                            {
                                unit.bitReader.GetBits(1);
                            }

                            ext_dm_metadata_blocks = new ext_dm_metadata_block[num_ext_blocks];

                            for (int i = 0; i < (int)num_ext_blocks; i++)
                            {
                                ext_dm_metadata_blocks[i] = new ext_dm_metadata_block(unit);
                            }
                        }
                    }

                    // The same alignment skip runs at the end whether or not any blocks were read,
                    // leaving the reader at the same kind of boundary for the caller.
                    while (unit.bitReader.GetBufferPosAdditional() != 0)
                    {
                        unit.bitReader.GetBits(1);
                    }
                }
            }

            /// <summary>
            /// Reads one HDR10+ processing window in a fixed order totalling 16×6 + 8 + 16×3 + 1 =
            /// 153 bits. That total is not a multiple of eight, so the next read starts mid-byte.
            /// </summary>
            public class HDR10PlusWindow
            {
                public Int32 window_upper_left_corner_x;
                public Int32 window_upper_left_corner_y;
                public Int32 window_lower_right_corner_x;
                public Int32 window_lower_right_corner_y;
                public Int32 center_of_ellipse_x;
                public Int32 center_of_ellipse_y;
                public Int32 rotation_angle;
                public Int32 semimajor_axis_internal_ellipse;
                public Int32 semimajor_axis_external_ellipse;
                public Int32 semiminor_axis_external_ellipse;
                public Int32 overlap_process_option;

                public HDR10PlusWindow(nal_unit unit)
                {
                    window_upper_left_corner_x = (Int32)unit.bitReader.GetBits(16);
                    window_upper_left_corner_y = (Int32)unit.bitReader.GetBits(16);
                    window_lower_right_corner_x = (Int32)unit.bitReader.GetBits(16);
                    window_lower_right_corner_y = (Int32)unit.bitReader.GetBits(16);
                    center_of_ellipse_x = (Int32)unit.bitReader.GetBits(16);
                    center_of_ellipse_y = (Int32)unit.bitReader.GetBits(16);
                    // The rotation angle is the only eight-bit field. The ellipse axes that follow
                    // return to 16 bits.
                    rotation_angle = (Int32)unit.bitReader.GetBits(8);
                    semimajor_axis_internal_ellipse = (Int32)unit.bitReader.GetBits(16);
                    semimajor_axis_external_ellipse = (Int32)unit.bitReader.GetBits(16);
                    semiminor_axis_external_ellipse = (Int32)unit.bitReader.GetBits(16);
                    // The overlap option is a single bit, so it is 0 or 1.
                    overlap_process_option = (byte)unit.bitReader.GetBits(1);
                }
            }
        }
    }
}
