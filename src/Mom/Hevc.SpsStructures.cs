/*
 * Reads the sequence-level parts of an HEVC parameter set from the bit reader carried by a
 * nal_unit: profile/tier/level, scaling lists, HRD and sub-layer HRD timing, short-term reference
 * picture sets, VUI and the range extension. Every parser advances the same reader, reading
 * fixed-width fields with GetBits and Exp-Golomb values with GetUe and GetSe. Each must consume
 * exactly the bits its syntax defines, in order, or every field read after it is misaligned.
 * Parsing is nested: vui_parameters builds hrd_parameters, which builds sub_layer_hrd_parameters
 * per sub-layer, and st_ref_pic_set reads earlier sets from the SPS to predict later ones. Types
 * that need extra context throw from the one-argument Load, so they are parsed only through their
 * constructors or the overloads that take that context.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Muxer.Mom {
    public partial class Hevc : MediaFile {
        private partial class video_sequence {
            public partial class profile_tier_level : rbsp {
                /// <summary>
                /// The general profile block is read only when profilePresentFlag is nonzero, but
                /// general_level_idc and the per-sub-layer presence flags are always read.
                /// maxNumSubLayersMinus1 sizes every sub-layer array and bounds each sub-layer
                /// loop. When it is 0, no sub-layer flags, padding or sub-layer data are read.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public void Load(nal_unit unit, byte profilePresentFlag, byte maxNumSubLayersMinus1) {
                    if (profilePresentFlag != 0) {
                        // Reads 2 + 1 + 5 bits. The 5-bit idc uses the same 0..31 numbering as the
                        // 32 compatibility flags read next, which is why later tests check both
                        // the idc and the flag at the same index.
                        general_profile_space = (byte)unit.bitReader.GetBits(2);
                        general_tier_flag = (byte)unit.bitReader.GetBits(1);
                        general_profile_idc = (byte)unit.bitReader.GetBits(5);
                        for (int j = 0; j < 32; j++)
                            general_profile_compatibility_flag[j] = (byte)unit.bitReader.GetBits(1);

                        // Four one-bit source and constraint flags follow the compatibility flags
                        // in fixed order.
                        general_progressive_source_flag = (byte)unit.bitReader.GetBits(1);
                        general_interlaced_source_flag = (byte)unit.bitReader.GetBits(1);
                        general_non_packed_constraint_flag = (byte)unit.bitReader.GetBits(1);
                        general_frame_only_constraint_flag = (byte)unit.bitReader.GetBits(1);
                        // Profiles 4 through 7, named either by the idc or by a set compatibility
                        // flag, carry nine constraint flags plus 34 reserved bits. Any other
                        // profile reads 43 reserved bits instead.
                        if (general_profile_idc == 4 || general_profile_compatibility_flag[4] != 0 ||
                           general_profile_idc == 5 || general_profile_compatibility_flag[5] != 0 ||
                           general_profile_idc == 6 || general_profile_compatibility_flag[6] != 0 ||
                           general_profile_idc == 7 || general_profile_compatibility_flag[7] != 0) {
                            /* The number of bits in this syntax structure is not affected by this condition */
                            general_max_12bit_constraint_flag = (byte)unit.bitReader.GetBits(1);
                            general_max_10bit_constraint_flag = (byte)unit.bitReader.GetBits(1);
                            general_max_8bit_constraint_flag = (byte)unit.bitReader.GetBits(1);
                            general_max_422chroma_constraint_flag = (byte)unit.bitReader.GetBits(1);
                            general_max_420chroma_constraint_flag = (byte)unit.bitReader.GetBits(1);
                            general_max_monochrome_constraint_flag = (byte)unit.bitReader.GetBits(1);
                            general_intra_constraint_flag = (byte)unit.bitReader.GetBits(1);
                            general_one_picture_only_constraint_flag = (byte)unit.bitReader.GetBits(1);
                            general_lower_bit_rate_constraint_flag = (byte)unit.bitReader.GetBits(1);
                            // The 34 reserved bits are stored unconverted, unlike the one-bit
                            // flags, which are cast to byte.
                            general_reserved_zero_34bits = unit.bitReader.GetBits(34);
                        }
                        else
                            general_reserved_zero_43bits = unit.bitReader.GetBits(43);

                        // For profiles 1 to 5, named by idc or by compatibility flag, the final
                        // bit is general_inbld_flag. Otherwise the same single bit goes into the
                        // reserved field, so one bit is read in either case.
                        if ((general_profile_idc >= 1 && general_profile_idc <= 5) ||
                        general_profile_compatibility_flag[1] != 0 || general_profile_compatibility_flag[2] != 0 ||
                        general_profile_compatibility_flag[3] != 0 || general_profile_compatibility_flag[4] != 0 ||
                        general_profile_compatibility_flag[5] != 0)
                            general_inbld_flag = (byte)unit.bitReader.GetBits(1);
                        else
                            general_reserved_zero_bit = (byte)unit.bitReader.GetBits(1);
                    }
                    // The level idc sits outside the profilePresentFlag block, so it is read even
                    // when the profile fields are not assigned.
                    general_level_idc = (byte)unit.bitReader.GetBits(8);
                    // These arrays are allocated fresh on every Load and may have length zero.
                    sub_layer_profile_present_flag = new byte[maxNumSubLayersMinus1];
                    sub_layer_level_present_flag = new byte[maxNumSubLayersMinus1];

                    // The presence flags come interleaved, profile flag then level flag, for each
                    // sub-layer.
                    for (int i = 0; i < maxNumSubLayersMinus1; i++) {
                        sub_layer_profile_present_flag[i] = (byte)unit.bitReader.GetBits(1);
                        sub_layer_level_present_flag[i] = (byte)unit.bitReader.GetBits(1);
                    }
                    // When any sub-layer exists, 2-bit slots are skipped up to eight in total, so
                    // the flag area is always 16 bits. For example, with maxNumSubLayersMinus1 = 3
                    // the flags take 6 bits, and the loop runs for i = 3..7, skipping 10 more.
                    if (maxNumSubLayersMinus1 > 0) {
                        for (int i = maxNumSubLayersMinus1; i < 8; i++)
                            unit.bitReader.GetBits(2);
                    }

                    // The per-sub-layer arrays are allocated only when sub-layers exist. With
                    // zero, the loop below never runs, so these fields are not reassigned.
                    if (maxNumSubLayersMinus1 > 0) {
                        sub_layer_profile_space = new byte[maxNumSubLayersMinus1];
                        sub_layer_tier_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_profile_idc = new byte[maxNumSubLayersMinus1];
                        // Compatibility flags form a [sub-layer, 32] matrix that mirrors the
                        // general 32-entry array.
                        sub_layer_profile_compatibility_flag = new byte[maxNumSubLayersMinus1, 32];

                        sub_layer_progressive_source_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_interlaced_source_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_non_packed_constraint_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_frame_only_constraint_flag = new byte[maxNumSubLayersMinus1];

                        sub_layer_max_12bit_constraint_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_max_10bit_constraint_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_max_8bit_constraint_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_max_422chroma_constraint_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_max_420chroma_constraint_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_max_monochrome_constraint_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_intra_constraint_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_one_picture_only_constraint_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_lower_bit_rate_constraint_flag = new byte[maxNumSubLayersMinus1];

                        sub_layer_inbld_flag = new byte[maxNumSubLayersMinus1];
                        sub_layer_reserved_zero_bit = new byte[maxNumSubLayersMinus1];
                        sub_layer_level_idc = new byte[maxNumSubLayersMinus1];
                    }

                    // Each sub-layer repeats the general layout, gated by its own presence flags.
                    // Entries for parts that are absent keep the zero that the new arrays start
                    // with.
                    for (int i = 0; i < maxNumSubLayersMinus1; i++) {
                        if (sub_layer_profile_present_flag[i] != 0) {
                            sub_layer_profile_space[i] = (byte)unit.bitReader.GetBits(2);
                            sub_layer_tier_flag[i] = (byte)unit.bitReader.GetBits(1);
                            sub_layer_profile_idc[i] = (byte)unit.bitReader.GetBits(5);
                            for (int j = 0; j < 32; j++)
                                sub_layer_profile_compatibility_flag[i, j] = (byte)unit.bitReader.GetBits(1);
                            sub_layer_progressive_source_flag[i] = (byte)unit.bitReader.GetBits(1);
                            sub_layer_interlaced_source_flag[i] = (byte)unit.bitReader.GetBits(1);
                            sub_layer_non_packed_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                            sub_layer_frame_only_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                            // This is the same profile 4..7 test as in the general block, applied
                            // per sub-layer row. Here the 34 or 43 reserved bits are read and
                            // discarded rather than stored.
                            if (sub_layer_profile_idc[i] == 4 || sub_layer_profile_compatibility_flag[i, 4] != 0 ||
                                sub_layer_profile_idc[i] == 5 || sub_layer_profile_compatibility_flag[i, 5] != 0 ||
                                sub_layer_profile_idc[i] == 6 || sub_layer_profile_compatibility_flag[i, 6] != 0 ||
                                sub_layer_profile_idc[i] == 7 || sub_layer_profile_compatibility_flag[i, 7] != 0) {
                                sub_layer_max_12bit_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                                sub_layer_max_10bit_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                                sub_layer_max_8bit_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                                sub_layer_max_422chroma_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                                sub_layer_max_420chroma_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                                sub_layer_max_monochrome_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                                sub_layer_intra_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                                sub_layer_one_picture_only_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                                sub_layer_lower_bit_rate_constraint_flag[i] = (byte)unit.bitReader.GetBits(1);
                                // Discards the reserved bits that complete the 43-bit constraint
                                // area.
                                unit.bitReader.GetBits(34);
                            }
                            else
                                unit.bitReader.GetBits(43);

                            // This follows the same one-bit rule as the general block: the bit is
                            // the inbld flag for profiles 1 to 5 and a reserved bit otherwise.
                            if ((sub_layer_profile_idc[i] >= 1 && sub_layer_profile_idc[i] <= 5) ||
                            sub_layer_profile_compatibility_flag[i, 1] != 0 || sub_layer_profile_compatibility_flag[i, 2] != 0 ||
                            sub_layer_profile_compatibility_flag[i, 3] != 0 || sub_layer_profile_compatibility_flag[i, 4] != 0 ||
                            sub_layer_profile_compatibility_flag[i, 5] != 0)
                                sub_layer_inbld_flag[i] = (byte)unit.bitReader.GetBits(1);
                            else
                                sub_layer_reserved_zero_bit[i] = (byte)unit.bitReader.GetBits(1);
                        }

                        // The level idc depends only on the level flag, so a sub-layer can signal
                        // a level without any profile data.
                        if (sub_layer_level_present_flag[i] != 0)
                            sub_layer_level_idc[i] = (byte)unit.bitReader.GetBits(8);
                    }
                }
            };

            /// <summary>
            /// Scaling lists indexed [sizeId, matrixId]. A predicted entry stores only its
            /// matrix-id delta, while an explicit entry stores up to 64 coefficients in
            /// ScalingList.
            /// </summary>
            public class scaling_list_data : rbsp {
                public byte[,] scaling_list_pred_mode_flag; /* [4] [6] */
                public ulong[,] scaling_list_pred_matrix_id_delta;  /* [4] [6] */
                public long[,] scaling_list_dc_coef_minus8; /* [4] [6] */
                public long scaling_list_delta_coef;
                public int[,,] ScalingList; /* [4] [6] [64] */

                /// <summary>
                /// Allocates all arrays and then parses immediately, so the object is fully read
                /// once construction returns.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public scaling_list_data(nal_unit unit) : base() {
                    scaling_list_pred_mode_flag = new byte[4, 6];
                    scaling_list_pred_matrix_id_delta = new ulong[4, 6];
                    scaling_list_dc_coef_minus8 = new long[4, 6];
                    ScalingList = new int[4, 6, 64];
                    Load(unit);
                }

                /// <summary>
                /// Walks four sizes by six matrices. For sizeId 3 the matrixId step is 3, so only
                /// matrices 0 and 3 are read there. Each entry is either a prediction delta (mode
                /// 0) or an explicit coefficient run.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit) {
                    for (int sizeId = 0; sizeId < 4; sizeId++) {
                        for (int matrixId = 0; matrixId < 6; matrixId += (sizeId == 3) ? 3 : 1) {
                            scaling_list_pred_mode_flag[sizeId, matrixId] = (byte)unit.bitReader.GetBits(1);
                            // Mode 0 means the matrix is predicted. Only the Exp-Golomb delta is
                            // stored, and the ScalingList row for this entry is left unwritten.
                            if (scaling_list_pred_mode_flag[sizeId, matrixId] == 0)
                                scaling_list_pred_matrix_id_delta[sizeId, matrixId] = unit.bitReader.GetUe();
                            else {
                                // Coefficient decoding starts from 8 unless a DC value replaces it
                                // below.
                                long nextCoef = 8;
                                // 1 << (4 + 2*sizeId) gives 16, 64, 256 and 1024 for sizeId 0 to
                                // 3. Capped at 64, coefNum is 16 for sizeId 0 and 64 for every
                                // larger size.
                                long coefNum = Math.Min(64, (1 << (4 + (sizeId << 1))));
                                // Sizes 2 and 3 carry a signed DC coefficient, stored at row
                                // sizeId - 2 (0 or 1) of the [4,6] array. It seeds the running
                                // value: a DC of -3 gives nextCoef 5.
                                if (sizeId > 1) {
                                    scaling_list_dc_coef_minus8[sizeId - 2, matrixId] = unit.bitReader.GetSe();
                                    nextCoef = scaling_list_dc_coef_minus8[sizeId - 2, matrixId] + 8;
                                }

                                for (int i = 0; i < coefNum; i++) {
                                    // The field keeps only the latest delta, because each delta is
                                    // applied immediately.
                                    scaling_list_delta_coef = unit.bitReader.GetSe();

                                    // Adding 256 before the modulo wraps the running value into
                                    // 0..255 while the sum stays non-negative. For example,
                                    // nextCoef 8 with delta -10 gives (8 - 10 + 256) % 256 = 254.
                                    nextCoef = (nextCoef + scaling_list_delta_coef + 256) % 256;

                                    // Coefficients are stored by scan position i, not rearranged
                                    // into a 2D layout.
                                    ScalingList[sizeId, matrixId, i] = (int)nextCoef;
                                }
                            }
                        }
                    }
                }
            };

            /// <summary>
            /// Rate and buffer-size values for one sub-layer, each array holding one entry per CPB,
            /// that is cpb_cnt_minus1 + 1 entries.
            /// </summary>
            public class sub_layer_hrd_parameters : rbsp {
                public ulong[] bit_rate_value_minus1;
                public ulong[] cpb_size_value_minus1;
                public ulong[] cpb_size_du_value_minus1;
                public ulong[] bit_rate_du_value_minus1;
                public byte[] cbr_flag;

                /// <summary>
                /// Parses at once from arguments supplied by hrd_parameters.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public sub_layer_hrd_parameters(nal_unit unit, int subLayerId, int CpbCnt, bool sub_pic_hrd_params_present_flag) : base() {
                    Load(unit, subLayerId, CpbCnt, sub_pic_hrd_params_present_flag);
                }

                /// <summary>
                /// Parsing needs the CPB count and the sub-picture flag, so the context-free Load
                /// is refused.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit) {
                    throw (new NotSupportedException());
                }

                /// <summary>
                /// CpbCnt carries cpb_cnt_minus1 and is range-checked before allocation, so each
                /// array has 1 to 32 entries. For example, CpbCnt 0 yields one entry per array.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public void Load(nal_unit unit, int subLayerId, int CpbCnt, bool sub_pic_hrd_params_present_flag) {
                    /* cpb_cnt_minus1 shall be in the range of 0 to 31, inclusive */
                    if (CpbCnt < 0 || CpbCnt > 31)
                        throw (new InvalidDataException("cpb_cnt_minus1 out of range"));
                    // The arrays are allocated fresh on each Load, so values from an earlier parse
                    // are not kept.
                    bit_rate_value_minus1 = new ulong[(CpbCnt + 1)];
                    cpb_size_value_minus1 = new ulong[(CpbCnt + 1)];
                    cpb_size_du_value_minus1 = new ulong[(CpbCnt + 1)];
                    bit_rate_du_value_minus1 = new ulong[(CpbCnt + 1)];
                    cbr_flag = new byte[(CpbCnt + 1)];

                    for (int i = 0; i <= CpbCnt; i++) {
                        bit_rate_value_minus1[i] = unit.bitReader.GetUe();
                        cpb_size_value_minus1[i] = unit.bitReader.GetUe();
                        // The du pair is read only with sub-picture parameters. Otherwise those
                        // entries stay zero.
                        if (sub_pic_hrd_params_present_flag) {
                            cpb_size_du_value_minus1[i] = unit.bitReader.GetUe();
                            bit_rate_du_value_minus1[i] = unit.bitReader.GetUe();
                        }
                        // cbr_flag is read last for each CPB, after the optional du pair.
                        cbr_flag[i] = (byte)unit.bitReader.GetBits(1);
                    }
                }
            };

            /* 7.3.7 Short-term reference picture set syntax */
            public class st_ref_pic_set : rbsp {
                /// <summary>
                /// delta_poc and used are parallel arrays of 32 slots. num_delta_pocs counts the
                /// valid entries, negatives come first, and num_negative_pics says how many of them
                /// are negative.
                /// </summary>
                public int[] delta_poc;
                public uint num_delta_pocs;
                public uint num_negative_pics;
                public uint[] used;

                /// <summary>
                /// Allocates the fixed 32-slot arrays before Load writes into them by index.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public st_ref_pic_set(nal_unit unit, int idx, seq_parameter_set_rbsp sps) {
                    delta_poc = new int[32];
                    used = new uint[32];
                    Load(unit, idx, sps);
                }

                /// <summary>
                /// A reference picture set depends on its index and on earlier sets, so the
                /// context-free Load is refused.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit) {
                    throw (new NotSupportedException());
                }

                /// <summary>
                /// idx is this set's position, and the sets before it must already be in
                /// sps.st_ref_pic_set. When idx equals that list's length, the reference set is
                /// chosen by a delta counted back from the end. Otherwise the set just before idx
                /// is the reference.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public void Load(nal_unit unit, int idx, seq_parameter_set_rbsp sps) {
                    int j, delta_poc_sX0, delta_poc_sX1;
                    st_ref_pic_set[] RefRpsList = sps.st_ref_pic_set; /* refRpsIdx */
                    int numDeltaPocs = 0; /* j */
                    int numNegativePics = 0; /* i */
                    int numPositivePics = 0; /* k */
                    byte inter_ref_pic_set_prediction_flag = 0;
                    byte use_delta_flag = 0;

                    // Set 0 has no earlier set to predict from, so the prediction flag is read
                    // only for later sets and stays 0 for set 0.
                    if (idx != 0)
                        inter_ref_pic_set_prediction_flag = (byte)unit.bitReader.GetBits(1);
                    if (inter_ref_pic_set_prediction_flag != 0) {
                        st_ref_pic_set RefRpsList_sX;
                        if (idx == RefRpsList.Length) {
                            // Despite its name, the variable holds the decoded value plus one. A
                            // decoded 0 gives 1, which selects the last set in the list.
                            uint delta_idx_minus1 = (uint)unit.bitReader.GetUe() + 1;
                            /* Find previous */
                            RefRpsList_sX = RefRpsList[RefRpsList.Length - delta_idx_minus1];
                        }
                        else {
                            /* Use previous */
                            RefRpsList_sX = RefRpsList[idx - 1];
                        }
                        // deltaRps is (1 - 2*sign) times (decoded abs value + 1). For example,
                        // sign 1 with a decoded 2 gives -3.
                        uint delta_rps_sign = (uint)unit.bitReader.GetBits(1);
                        uint abs_delta_rps_minus1 = (uint)unit.bitReader.GetUe() + 1;
                        int deltaRps = (1 - ((int)delta_rps_sign << 1)) * (int)abs_delta_rps_minus1;
                        // The loop runs num_delta_pocs + 1 times: once per reference entry, plus
                        // once for the reference picture itself, whose delta is deltaRps alone.
                        for (j = 0; j <= RefRpsList_sX.num_delta_pocs /* NumDeltaPocs[refRpsIdx] */; j++) {
                            // The used flag is written into the next output slot before it is
                            // known whether the entry is kept. A dropped entry's flag is
                            // overwritten by the next kept one.
                            uint used_by_curr_pic_flag = used[numDeltaPocs] = (uint)unit.bitReader.GetBits(1);
                            // use_delta_flag is read only when the entry is not used by the
                            // current picture.
                            if (used_by_curr_pic_flag == 0)
                                use_delta_flag = (byte)unit.bitReader.GetBits(1);
                            // A kept entry's delta is the reference delta plus deltaRps. For
                            // example, a reference entry of -2 with deltaRps -3 gives -5.
                            if (used_by_curr_pic_flag != 0 || use_delta_flag != 0) {
                                if (j < RefRpsList_sX.num_delta_pocs /* NumDeltaPocs[refRpsIdx] */)
                                    delta_poc_sX0 = deltaRps + RefRpsList_sX.delta_poc[j];
                                else
                                    delta_poc_sX0 = deltaRps;

                                delta_poc[numDeltaPocs] = delta_poc_sX0;

                                // Entries are counted by sign, and a zero delta counts as
                                // positive.
                                if (delta_poc_sX0 < 0)
                                    numNegativePics++;
                                else
                                    numPositivePics++;
                                numDeltaPocs++;
                            }
                        }
                        // The counts are stored before reordering, because the sort and the
                        // reversal below are bounded by them.
                        num_delta_pocs = (uint)numDeltaPocs;
                        num_negative_pics = (uint)numNegativePics;

                        /* 7.4.8 */
                        if (num_delta_pocs> 0) {
                            // Sorts entries by ascending delta_poc, moving each used flag with its
                            // delta so the pairs stay matched.
                            for (j = 1; j < num_delta_pocs; j++) {
                                delta_poc_sX0 = delta_poc[j];
                                uint used_by_curr_pic_flag = used[j];
                                for (numDeltaPocs = j - 1; numDeltaPocs >= 0; numDeltaPocs--) {
                                    delta_poc_sX1 = delta_poc[numDeltaPocs];
                                    if (delta_poc_sX0 < delta_poc_sX1) {
                                        delta_poc[numDeltaPocs + 1] = delta_poc_sX1;
                                        used[numDeltaPocs + 1] = used[numDeltaPocs];
                                        delta_poc[numDeltaPocs] = delta_poc_sX0;
                                        used[numDeltaPocs] = used_by_curr_pic_flag;
                                    }
                                }
                            }
                        }
                        /* 7.4.8 */
                        if ((num_negative_pics >> 1) > 0) {
                            // Reverses the first num_negative_pics entries so the negatives run
                            // from nearest to farthest, with numDeltaPocs reused as the index from
                            // the back. Sorted [-5, -2, -1, 3] with 3 negatives becomes [-1, -2,
                            // -5, 3]. With fewer than two negatives nothing moves.
                            numDeltaPocs = (int)num_negative_pics - 1;
                            for (j = 0; j < (num_negative_pics >> 1); j++) {
                                delta_poc_sX0 = delta_poc[j];
                                uint used_by_curr_pic_flag = used[j];
                                delta_poc[j] = delta_poc[numDeltaPocs];
                                used[j] = used[numDeltaPocs];
                                delta_poc[numDeltaPocs] = delta_poc_sX0;
                                used[numDeltaPocs] = used_by_curr_pic_flag;
                                numDeltaPocs--;
                            }
                        }
                    }
                    else {
                        // Without prediction, the negative and positive counts are read directly.
                        num_negative_pics = (uint)unit.bitReader.GetUe();
                        uint num_positive_pics = (uint)unit.bitReader.GetUe();
                        // If either count is 16 or more, no deltas are read and num_delta_pocs is
                        // not assigned, although num_negative_pics keeps the value read.
                        if (num_negative_pics < 16 && num_positive_pics < 16) {
                            num_delta_pocs = num_negative_pics + num_positive_pics;
                            if (num_delta_pocs> 0) {
                                // Negative deltas accumulate downward from 0, each step being the
                                // decoded value plus one. Decoded 0 then 1 give -1 then -3.
                                delta_poc_sX0 = 0;
                                for (j = 0; j < num_negative_pics; j++) {
                                    uint delta_poc_s0_minus1 = (uint)unit.bitReader.GetUe() + 1;
                                    delta_poc_sX0 -= (int)delta_poc_s0_minus1;
                                    delta_poc[j] = delta_poc_sX0;

                                    used[j] = (uint)unit.bitReader.GetBits(1);
                                }

                                // Positive deltas restart at 0 and accumulate upward, stored after
                                // the negatives. Decoded 0 then 2 give 1 then 4.
                                delta_poc_sX0 = 0;
                                for (j = 0; j < num_positive_pics; j++) {
                                    uint delta_poc_s1_minus1 = (uint)unit.bitReader.GetUe() + 1;
                                    delta_poc_sX0 += (int)delta_poc_s1_minus1;
                                    delta_poc[num_negative_pics + j] = delta_poc_sX0;
                                    used[num_negative_pics + j] = (uint)unit.bitReader.GetBits(1);
                                }
                            }
                        }
                    }
                }
            };

            /// <summary>
            /// HRD common information plus per-sub-layer timing and CPB counts. Fields whose
            /// presence flag is clear are never assigned and stay zero.
            /// </summary>
            public class hrd_parameters : rbsp {
                public byte nal_hrd_parameters_present_flag;
                public byte vcl_hrd_parameters_present_flag;
                public byte sub_pic_hrd_params_present_flag;
                public byte tick_divisor_minus2;
                public byte du_cpb_removal_delay_increment_length_minus1;
                public byte sub_pic_cpb_params_in_pic_timing_sei_flag;
                public byte dpb_output_delay_du_length_minus1;
                public byte bit_rate_scale;
                public byte cpb_size_scale;
                public byte cpb_size_du_scale;
                public byte initial_cpb_removal_delay_length_minus1;
                public byte au_cpb_removal_delay_length_minus1;
                public byte dpb_output_delay_length_minus1;
                public byte[] fixed_pic_rate_general_flag;
                public byte[] fixed_pic_rate_within_cvs_flag;
                public ulong[] elemental_duration_in_tc_minus1;
                public byte[] low_delay_hrd_flag;
                public ulong[] cpb_cnt_minus1;
                /// <summary>
                /// The loop assigns this field once per sub-layer, so it holds the object built for
                /// the last sub-layer while the NAL flag is set.
                /// </summary>
                public sub_layer_hrd_parameters nal_hrd_parameters;
                public sub_layer_hrd_parameters vc1_hrd_parameters;

                /// <summary>
                /// Parses at once. commonInfPresentFlag gates the shared header, and
                /// maxNumSubLayersMinus1 + 1 sub-layer blocks follow it.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public hrd_parameters(nal_unit unit, int commonInfPresentFlag, int maxNumSubLayersMinus1) : base() {
                    Load(unit, commonInfPresentFlag, maxNumSubLayersMinus1);
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit) {
                    throw (new NotSupportedException());
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public void Load(nal_unit unit, int commonInfPresentFlag, int maxNumSubLayersMinus1) {
                    // The shared header is read only when common info is present. Otherwise both
                    // presence flags keep their current values, and those values gate the
                    // sub-layer HRD blocks below.
                    if (commonInfPresentFlag != 0) {
                        nal_hrd_parameters_present_flag = (byte)unit.bitReader.GetBits(1);
                        vcl_hrd_parameters_present_flag = (byte)unit.bitReader.GetBits(1);
                        // Without NAL or VCL HRD, no scales or delay lengths are read, and the
                        // loop below builds no sub_layer_hrd_parameters.
                        if (nal_hrd_parameters_present_flag != 0 || vcl_hrd_parameters_present_flag != 0) {
                            sub_pic_hrd_params_present_flag = (byte)unit.bitReader.GetBits(1);
                            // Sub-picture timing adds 8 + 5 + 1 + 5 bits here and a 4-bit
                            // cpb_size_du_scale after the two scales.
                            if (sub_pic_hrd_params_present_flag != 0) {
                                tick_divisor_minus2 = (byte)unit.bitReader.GetBits(8);
                                du_cpb_removal_delay_increment_length_minus1 = (byte)unit.bitReader.GetBits(5);
                                sub_pic_cpb_params_in_pic_timing_sei_flag = (byte)unit.bitReader.GetBits(1);
                                dpb_output_delay_du_length_minus1 = (byte)unit.bitReader.GetBits(5);
                            }
                            bit_rate_scale = (byte)unit.bitReader.GetBits(4);
                            cpb_size_scale = (byte)unit.bitReader.GetBits(4);
                            if (sub_pic_hrd_params_present_flag != 0)
                                cpb_size_du_scale = (byte)unit.bitReader.GetBits(4);
                            initial_cpb_removal_delay_length_minus1 = (byte)unit.bitReader.GetBits(5);
                            au_cpb_removal_delay_length_minus1 = (byte)unit.bitReader.GetBits(5);
                            dpb_output_delay_length_minus1 = (byte)unit.bitReader.GetBits(5);
                        }
                    }
                    // Each array has one entry per sub-layer, highest included, and is allocated
                    // fresh on each Load.
                    fixed_pic_rate_general_flag = new byte[maxNumSubLayersMinus1 + 1];
                    fixed_pic_rate_within_cvs_flag = new byte[maxNumSubLayersMinus1 + 1];
                    elemental_duration_in_tc_minus1 = new ulong[maxNumSubLayersMinus1 + 1];
                    low_delay_hrd_flag = new byte[maxNumSubLayersMinus1 + 1];
                    cpb_cnt_minus1 = new ulong[maxNumSubLayersMinus1 + 1];

                    for (int i = 0; i <= maxNumSubLayersMinus1; i++) {
                        fixed_pic_rate_general_flag[i] = (byte)unit.bitReader.GetBits(1);
                        // within_cvs is read only when the general flag is 0. When the general
                        // flag is 1, within_cvs stays 0, but the OR test below still treats the
                        // rate as fixed.
                        if (fixed_pic_rate_general_flag[i] == 0)
                            fixed_pic_rate_within_cvs_flag[i] = (byte)unit.bitReader.GetBits(1);

                        // A fixed rate brings an Exp-Golomb elemental duration. Otherwise
                        // low_delay_hrd_flag is read instead, so low delay can be set only for
                        // rates that are not fixed.
                        if (fixed_pic_rate_general_flag[i] != 0 || fixed_pic_rate_within_cvs_flag[i] != 0)
                            elemental_duration_in_tc_minus1[i] = unit.bitReader.GetUe();
                        else
                            low_delay_hrd_flag[i] = (byte)unit.bitReader.GetBits(1);

                        // cpb_cnt_minus1 is read unless low delay is set. When it is not read, it
                        // stays 0, meaning a single CPB.
                        if (low_delay_hrd_flag[i] == 0)
                            cpb_cnt_minus1[i] = unit.bitReader.GetUe();

                        /* cpb_cnt_minus1 shall be in the range of 0 to 31, inclusive */
                        if (cpb_cnt_minus1[i] > 31)
                            throw (new InvalidDataException("cpb_cnt_minus1 out of range"));

                        // The count passes the 0..31 check first, so the cast to int keeps its
                        // value.
                        if (nal_hrd_parameters_present_flag != 0)
                            nal_hrd_parameters = new sub_layer_hrd_parameters(unit, i, (int)cpb_cnt_minus1[i], sub_pic_hrd_params_present_flag != 0);

                        if (vcl_hrd_parameters_present_flag != 0)
                            vc1_hrd_parameters = new sub_layer_hrd_parameters(unit, i, (int)cpb_cnt_minus1[i], sub_pic_hrd_params_present_flag != 0);
                    }
                }
            }
            /// <summary>
            /// Video usability fields. Booleans come from one-bit reads compared with 1, and every
            /// field stays at its default when its presence flag is clear.
            /// </summary>
            public class vui_parameters : rbsp {
                public bool aspect_ratio_info_present_flag;
                public byte aspect_ratio_idc;
                public ushort sar_width;
                public ushort sar_height;
                public bool overscan_info_present_flag;
                public bool overscan_appropriate_flag;
                public bool video_signal_type_present_flag;
                public byte video_format;
                public bool video_full_range_flag;
                public bool colour_description_present_flag;
                public byte colour_primaries;
                public byte transfer_characteristics;
                public byte matrix_coefficients;
                public bool chroma_loc_info_present_flag;
                public Int64 chroma_sample_loc_type_top_field;
                public Int64 chroma_sample_loc_type_bottom_field;
                public byte neutral_chroma_indication_flag;
                public byte field_seq_flag;
                public byte frame_field_info_present_flag;
                public byte default_display_window_flag;
                public ulong def_disp_win_left_offset;
                public ulong def_disp_win_right_offset;
                public ulong def_disp_win_top_offset;
                public ulong def_disp_win_bottom_offset;
                public bool vui_timing_info_present_flag;
                public uint vui_num_units_in_tick;
                public uint vui_time_scale;
                public byte vui_poc_proportional_to_timing_flag;
                public ulong vui_num_ticks_poc_diff_one_minus1;
                public byte vui_hrd_parameters_present_flag;
                public hrd_parameters hrd_parameters;
                public byte bitstream_restriction_flag;
                public byte tiles_fixed_structure_flag;
                public byte motion_vectors_over_pic_boundaries_flag;
                public byte restricted_ref_pic_lists_flag;
                public ulong min_spatial_segmentation_idc;
                public ulong max_bytes_per_pic_denom;
                public ulong max_bits_per_min_cu_denom;
                public ulong log2_max_mv_length_horizontal;
                public ulong log2_max_mv_length_vertical;

                /// <summary>
                /// A null unit returns before any read, leaving every field at its default.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public vui_parameters(nal_unit unit, byte sps_max_sub_layers_minus1) {
                    if (unit == null)
                        return;
                    Load(unit, sps_max_sub_layers_minus1);
                }

                /// <summary>
                /// Reading the HRD block needs the SPS sub-layer count, so the context-free Load is
                /// refused.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public override void Load(nal_unit unit) {
                    throw (new NotSupportedException());
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public void Load(nal_unit unit, byte sps_max_sub_layers_minus1) {
                    // The 8-bit ratio idc follows only when aspect info is present, and explicit
                    // 16-bit SAR width and height follow only for idc 255.
                    aspect_ratio_info_present_flag = (unit.bitReader.GetBits(1) == 1);
                    if (aspect_ratio_info_present_flag) {
                        aspect_ratio_idc = (byte)unit.bitReader.GetBits(8);
                        if (aspect_ratio_idc == 255/*EXTENDED_SAR*/) {
                            sar_width = (ushort)unit.bitReader.GetBits(16);
                            sar_height = (ushort)unit.bitReader.GetBits(16);
                        }
                    }

                    overscan_info_present_flag = (unit.bitReader.GetBits(1) == 1);
                    if (overscan_info_present_flag)
                        overscan_appropriate_flag = (unit.bitReader.GetBits(1) == 1);

                    // The colour description's three 8-bit codes can appear only inside a video
                    // signal type block.
                    video_signal_type_present_flag = (unit.bitReader.GetBits(1) == 1);
                    if (video_signal_type_present_flag) {
                        video_format = (byte)unit.bitReader.GetBits(3);
                        video_full_range_flag = (unit.bitReader.GetBits(1) == 1);
                        colour_description_present_flag = (unit.bitReader.GetBits(1) == 1);
                        if (colour_description_present_flag) {
                            colour_primaries = (byte)unit.bitReader.GetBits(8);
                            transfer_characteristics = (byte)unit.bitReader.GetBits(8);
                            matrix_coefficients = (byte)unit.bitReader.GetBits(8);
                        }
                    }

                    // The chroma location types are Exp-Golomb values widened to Int64.
                    chroma_loc_info_present_flag = (unit.bitReader.GetBits(1) == 1);
                    if (chroma_loc_info_present_flag) {
                        chroma_sample_loc_type_top_field = (Int64)unit.bitReader.GetUe();
                        chroma_sample_loc_type_bottom_field = (Int64)unit.bitReader.GetUe();
                    }

                    // The next four one-bit flags are read unconditionally, in this fixed order.
                    neutral_chroma_indication_flag = (byte)unit.bitReader.GetBits(1);

                    field_seq_flag = (byte)unit.bitReader.GetBits(1);
                    frame_field_info_present_flag = (byte)unit.bitReader.GetBits(1);
                    default_display_window_flag = (byte)unit.bitReader.GetBits(1);
                    // The four display window offsets are Exp-Golomb values read left, right, top,
                    // bottom.
                    if (default_display_window_flag != 0) {
                        def_disp_win_left_offset = unit.bitReader.GetUe();
                        def_disp_win_right_offset = unit.bitReader.GetUe();
                        def_disp_win_top_offset = unit.bitReader.GetUe();
                        def_disp_win_bottom_offset = unit.bitReader.GetUe();
                    }
                    // Timing info holds two 32-bit reads, then an optional POC tick count. HRD
                    // parameters appear only inside timing info and are built with common info
                    // present and the SPS sub-layer count.
                    vui_timing_info_present_flag = (unit.bitReader.GetBits(1) == 1);
                    if (vui_timing_info_present_flag) {
                        vui_num_units_in_tick = (uint)unit.bitReader.GetBits(32);
                        vui_time_scale = (uint)unit.bitReader.GetBits(32);
                        vui_poc_proportional_to_timing_flag = (byte)unit.bitReader.GetBits(1);
                        if (vui_poc_proportional_to_timing_flag != 0)
                            vui_num_ticks_poc_diff_one_minus1 = unit.bitReader.GetUe();
                        vui_hrd_parameters_present_flag = (byte)unit.bitReader.GetBits(1);
                        if (vui_hrd_parameters_present_flag != 0)
                            hrd_parameters = new hrd_parameters(unit, 1, sps_max_sub_layers_minus1);
                    }
                    // With bitstream restriction, three one-bit flags are followed by five
                    // Exp-Golomb values in fixed order.
                    bitstream_restriction_flag = (byte)unit.bitReader.GetBits(1);
                    if (bitstream_restriction_flag != 0) {
                        tiles_fixed_structure_flag = (byte)unit.bitReader.GetBits(1);
                        motion_vectors_over_pic_boundaries_flag = (byte)unit.bitReader.GetBits(1);
                        restricted_ref_pic_lists_flag = (byte)unit.bitReader.GetBits(1);
                        min_spatial_segmentation_idc = unit.bitReader.GetUe();
                        max_bytes_per_pic_denom = unit.bitReader.GetUe();
                        max_bits_per_min_cu_denom = unit.bitReader.GetUe();
                        log2_max_mv_length_horizontal = unit.bitReader.GetUe();
                        log2_max_mv_length_vertical = unit.bitReader.GetUe();
                    }
                }
            };
            public partial class sps_range_extension : rbsp {
                /* sps range extension */
                public byte transform_skip_rotation_enabled_flag;
                /// <summary>
                /// The range-extension flags are declared as bytes, so nonzero means set.
                /// </summary>
                public byte transform_skip_context_enabled_flag;
                public byte implicit_rdpcm_enabled_flag;
                public byte explicit_rdpcm_enabled_flag;
                public byte extended_precision_processing_flag;
                public byte intra_smoothing_disabled_flag;
                public byte high_precision_offsets_enabled_flag;
                public byte persistent_rice_adaptation_enabled_flag;
                public byte cabac_bypass_alignment_enabled_flag;

                /// <summary>
                /// Hands the unit to the rbsp base constructor. This part of the class reads no
                /// bits itself.
                /// </summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public sps_range_extension(nal_unit unit) : base(unit) {
                }
            };
        }
    };
};
