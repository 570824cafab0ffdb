/*
 * Reads HEVC parameter-set and slice-header fields from the bit reader of each nal_unit for one
 * video sequence, and tracks picture order count across slices. A video_sequence starts with every
 * check flag set true and with empty timestamp and text arrays. Its nested rbsp subclasses read
 * their fields in their constructors. slice_header depends on an already-parsed sequence and
 * picture parameter set, and it writes the computed picture order count back into the owning
 * video_sequence's poc and pocTid0, so slices must be parsed in stream order for those values to
 * chain correctly.
 */
using System;

namespace Muxer
{
  namespace Mom
  {
    public partial class Hevc : MediaFile
    {
      private partial class video_sequence
      {
        /// <summary>
        /// Starts optimistic: every correctness and role flag is true, so later checks can only
        /// clear them. The arrays are empty rather than null, start_time is 00:00:00:00, and
        /// firstFrame marks that no frame has been seen yet.
        /// </summary>
        public video_sequence()
        {
          ewl = new ErrorWarningList();
          can_be_primary = true;
          can_be_secondary = true;
          GOP_count_correct = true;
          video_format_correct = true;
          frame_rate_correct = true;
          aspect_ration_correct = true;
          progressive = true;
          max_numbers_of_fields_in_GOP_correct = true;
          max_numbers_of_B_frames_between_I_and_P_is_correct = true;
          DTSArr = new ulong[0];
          MTxtArr = new MOMTxtItem[0];
          bit_rate_is_correct = true;
          cpb_size_is_correct = true;
          start_time = new TimeWithFrames();
          BPyr = new BPyrDetection();
          firstFrame = true;
        }

        /// <summary>
        /// Timecode held as four unchecked bytes; any value from 0 to 255 is accepted in each part.
        /// </summary>
        public class TimeWithFrames
        {
          private byte _hours;
          private byte _minutes;
          private byte _seconds;
          private byte _frames;

          public byte hours
          {
            get
            {
              return this._hours;
            }

            set
            {
              this._hours = value;
            }
          }

          public byte minutes
          {
            get
            {
              return this._minutes;
            }

            set
            {
              this._minutes = value;
            }
          }

          public byte seconds
          {
            get
            {
              return this._seconds;
            }

            set
            {
              this._seconds = value;
            }
          }

          public byte frames
          {
            get
            {
              return this._frames;
            }

            set
            {
              this._frames = value;
            }
          }

          public TimeWithFrames()
          {
          }

          public TimeWithFrames(byte hours, byte minutes, byte seconds, byte frames)
          {
            this.hours = hours;
            this.minutes = minutes;
            this.seconds = seconds;
            this.frames = frames;
          }

          /// <summary>
          /// Each part is padded to at least two digits: 1,2,3,4 gives "01:02:03:04", while a part
          /// of 100 or more prints with three digits.
          /// </summary>
          public override string ToString()
          {
            return hours.ToString("00") + ":" + minutes.ToString("00") + ":" + seconds.ToString("00") + ":" + frames.ToString("00");
          }
        }

        /// <summary>
        /// Base for parsed payloads. The nal_unit constructor calls the virtual Load before the
        /// derived constructor body runs, so a subclass must do all its reading in Load and must
        /// not depend on its own constructor body having run first.
        /// </summary>
        public abstract class rbsp
        {
          public abstract void Load(nal_unit unit);

          public rbsp()
          {
          }

          public rbsp(nal_unit unit)
          {
            Load(unit);
          }
        }

        private class access_unit_delimiter_rbsp : rbsp
        {
          public byte primary_pic_type;

          /// <summary>
          /// Parsing path: the fields come from the unit's bit reader through Load.
          /// </summary>
          public access_unit_delimiter_rbsp(nal_unit unit) : base(unit)
          {
          }

          /// <summary>
          /// Building path: no bits are read, and the value is stored as given;
          /// ToAccessUnitDelimiterRbsp uses this one.
          /// </summary>
          public access_unit_delimiter_rbsp(byte primary_pic_type)
          {
            this.primary_pic_type = primary_pic_type;
          }

          public override void Load(nal_unit unit)
          {
            // Three bits, so the value is always in 0..7.
            primary_pic_type = (byte)unit.bitReader.GetBits(3);
          }
        }

        /// <summary>
        /// Fixed capacity of 32 entries. num_refs says how many leading entries are valid, and
        /// DecodeLongTermRPS refuses counts above poc.Length.
        /// </summary>
        private class Long_term_ref_pic_set
        {
          public uint num_refs;

          public int[] poc;

          public uint[] used;

          public Long_term_ref_pic_set()
          {
            poc = new int[32];
            used = new uint[32];
          }
        }

        public class Pred_weight_table
        {
          public byte[] chroma_weight_l0_flag;

          public int delta_chroma_log2_weight_denom;

          public int[,] delta_chroma_offset_l0;

          public int[,] delta_chroma_weight_l0;

          public int[] delta_luma_weight_l0;

          public uint luma_log2_weight_denom;

          public int[] luma_offset_l0;

          public byte[] luma_weight_l0_flag;

          public Pred_weight_table()
          {
          }
        }

        public class Ref_pic_lists_modification
        {
          public uint[] list_entry_l0;

          public uint[] list_entry_l1;

          public byte ref_pic_list_modification_flag_l0;

          public byte ref_pic_list_modification_flag_l1;

          public Ref_pic_lists_modification()
          {
          }
        }

        /// <summary>
        /// Slice segment header parser. It reads bits in stream order and updates the owner's poc
        /// and pocTid0 as a side effect.
        /// </summary>
        private class slice_header
        {
          public seq_parameter_set_rbsp sps;

          public pic_parameter_set_rbsp pps;

          public video_sequence owner;

          public byte nal_unit_type;

          public byte colour_plane_id;

          public byte dependent_slice_segment_flag;

          public byte first_slice_segment_in_pic_flag;

          public Long_term_ref_pic_set long_term_ref_pic_set;

          public byte no_output_of_prior_pics_flag;

          public byte pic_output_flag;

          public st_ref_pic_set short_term_ref_pic_set;

          public byte short_term_ref_pic_set_sps_flag;

          public uint slice_pic_order_cnt_lsb;

          public uint slice_pic_parameter_set_id;

          public uint slice_segment_address;

          public byte slice_temporal_mvp_enabled_flag;

          /// <summary>   
          /// 0: B, 1: P, 2: I
          /// </summary>
          public int slice_type;

          public slice_header(nal_unit unit, seq_parameter_set_rbsp sps, pic_parameter_set_rbsp pps, video_sequence owner)
          {
            // Stored here for IsIDR; Load itself reads the type again from unit.
            nal_unit_type = unit.nal_unit_type;
            Load(unit, sps, pps, owner);
          }

          /// <summary>
          /// Types 19 and 20 are the same ones for which Load skips the order-count bits and resets
          /// owner.poc to 0.
          /// </summary>
          public bool IsIDR()
          {
            return this.nal_unit_type == 19 || this.nal_unit_type == 20;
          }

          /// <summary>
          /// Bit width for an index over num values: 5 gives ceil(2.32) = 3, 4 gives 2, 1 gives 0
          /// (no bits read).
          /// </summary>
          private int Ceil_log2(int num)
          {
            return (int)Math.Ceiling(Math.Log((double)num,2));
          }

          /// <summary>
          /// Rebuilds the full picture order count from its low bits using owner.pocTid0 as the
          /// reference. Example with log2_max_pic_order_cnt_lsb_minus4 = 4: maxPocLsb is 256,
          /// pocTid0 250 gives prevPocLsb 250 and prevPocMsb 0, and poc_lsb 4 wraps forward because
          /// 250 - 4 &gt;= 128, so msb is 256 and the result is 260.
          /// </summary>
          private int ComputePOC(nal_unit unit, int poc_lsb)
          {
            int poc_msb;
            int maxPocLsb = 1 << (int)(sps.log2_max_pic_order_cnt_lsb_minus4 + 4);
            int prevPocLsb = owner.pocTid0 % maxPocLsb;
            int prevPocMsb = owner.pocTid0 - prevPocLsb;

            if (poc_lsb < prevPocLsb && prevPocLsb - poc_lsb >= maxPocLsb / 2)
              poc_msb = prevPocMsb + maxPocLsb;
            else if (poc_lsb > prevPocLsb && poc_lsb - prevPocLsb > maxPocLsb / 2)
              poc_msb = prevPocMsb - maxPocLsb;
            else
              poc_msb = prevPocMsb;
            // For these three types the high part is forced to 0, so the result is just poc_lsb.
            if(unit.nal_unit_type == 16 || unit.nal_unit_type == 17 || unit.nal_unit_type == 18)
            {
              poc_msb = 0;
            }
            return poc_msb + poc_lsb;
          }

          /// <summary>
          /// Reads the long-term reference list. It must run after Load has set
          /// slice_pic_order_cnt_lsb and owner.poc, because the MSB correction below uses both
          /// values.
          /// </summary>
          private Long_term_ref_pic_set DecodeLongTermRPS(nal_unit unit)
          {
            Long_term_ref_pic_set rps = new Long_term_ref_pic_set();
            int maxPocLsb = 1 << (int)(sps.log2_max_pic_order_cnt_lsb_minus4 + 4);
            int prevDeltaMsb = 0;
            uint numLtSps = 0U;
            if (sps.num_long_term_ref_pics_sps > 0)
            {
              numLtSps = (uint)unit.bitReader.GetUe();
            }
            uint numLtPics = (uint)unit.bitReader.GetUe();
            // Written as a subtraction so the sum cannot overflow uint; together the checks keep
            // numLtSps + numLtPics within the 32 slots.
            if (numLtSps > (uint)rps.poc.Length || numLtPics > (uint)rps.poc.Length - numLtSps)
            {
              throw new System.IO.InvalidDataException("Number of long-term reference pictures exceeds " + rps.poc.Length + ".");
            }
            rps.num_refs = numLtSps + numLtPics;
            for (int i = 0; i < rps.num_refs; i++)
            {
              // The first numLtSps entries are picked by index from the SPS tables; the rest carry
              // their low bits and used flag directly in the slice.
              if (i < numLtSps)
              {
                uint ltIdx = 0U;
                // With zero or one SPS entry, no index bits are present and the index stays 0.
                if (sps.num_long_term_ref_pics_sps > 1)
                {
                  ltIdx = (uint)unit.bitReader.GetBits((byte)Ceil_log2((int)sps.num_long_term_ref_pics_sps));
                }
                if (ltIdx >= (uint)sps.lt_ref_pic_poc_lsb_sps.Length || ltIdx >= (uint)sps.used_by_curr_pic_lt_sps_flag.Length)
                {
                  throw new System.IO.InvalidDataException("Long-term reference picture index out of range.");
                }
                rps.poc[i] = (int)sps.lt_ref_pic_poc_lsb_sps[(int)ltIdx];
                rps.used[i] = sps.used_by_curr_pic_lt_sps_flag[(int)ltIdx];
              }
              else
              {
                rps.poc[i] = (int)unit.bitReader.GetBits((byte)(sps.log2_max_pic_order_cnt_lsb_minus4 + 4));
                rps.used[i] = (byte)unit.bitReader.GetBits(1);
              }
              // Without an MSB delta, poc[i] keeps only its low bits.
              bool msbPresent = unit.bitReader.GetBits(1) != 0U;
              if (msbPresent)
              {
                int deltaMsb = (int)unit.bitReader.GetUe();
                // Deltas add up within each group; the first entry of the SPS group (i = 0) and
                // the first of the slice group (i = numLtSps) start afresh.
                if (i != 0 && i != (int)numLtSps)
                {
                  deltaMsb += prevDeltaMsb;
                }
                // Turns low bits into a full order count relative to the current picture. Example:
                // owner.poc 260, slice lsb 4, maxPocLsb 256, entry lsb 10 and delta 1 give 10 +
                // 260 - 256 - 4 = 10.
                rps.poc[i] += owner.poc - deltaMsb * maxPocLsb - (int)this.slice_pic_order_cnt_lsb;
                prevDeltaMsb = deltaMsb;
              }
            }
            return rps;
          }

          public void Load(nal_unit unit, seq_parameter_set_rbsp sps, pic_parameter_set_rbsp pps, video_sequence owner)
          {
            this.sps = sps;
            this.pps = pps;
            this.owner = owner;

            // The reads below must follow bitstream order exactly; skipping or reordering one
            // misaligns every later field.
            first_slice_segment_in_pic_flag = (byte)unit.bitReader.GetBits(1);
            no_output_of_prior_pics_flag = 0;
            // The flag is present only for types 16 to 23; otherwise it stays 0.
            if (unit.nal_unit_type >= 16 && unit.nal_unit_type <= 23)
            {
              no_output_of_prior_pics_flag = (byte)unit.bitReader.GetBits(1);
            }
            slice_pic_parameter_set_id = (uint)unit.bitReader.GetUe();
            // Continuation segments carry an address and possibly a dependent flag; for a first
            // segment both keep their defaults of 0.
            if (first_slice_segment_in_pic_flag == 0)
            {
              if (pps.dependent_slice_segments_enabled_flag != 0)
              {
                dependent_slice_segment_flag = (byte)unit.bitReader.GetBits(1);
              }

              // The address width comes from Ceil_log2 of sps.ctb_size.
              int bits = Ceil_log2(sps.ctb_size);
              slice_segment_address = (uint)unit.bitReader.GetBits((byte)bits);
            }
            // A dependent segment stops here, so slice_type, the reference sets and owner.poc are
            // left untouched for it.
            if (dependent_slice_segment_flag == 0)
            {
              // Extra header bits are read one at a time and discarded to keep alignment.
              for (int i = 0; i < pps.num_extra_slice_header_bits; i++)
              {
                unit.bitReader.GetBits(1);
              }
              slice_type = (int)unit.bitReader.GetUe();
              // Defaults to 1 when the PPS says the flag is absent.
              pic_output_flag = 1;
              if (pps.output_flag_present_flag != 0)
              {
                pic_output_flag = (byte)unit.bitReader.GetBits(1);
              }
              if (sps.separate_colour_plane_flag == 1)
              {
                colour_plane_id = (byte)unit.bitReader.GetBits(2);
              }
              // Non-IDR slices carry order-count low bits and reference sets; IDR slices reset the
              // count to 0.
              if (unit.nal_unit_type != 20 && unit.nal_unit_type != 19)
              {
                slice_pic_order_cnt_lsb = (uint)unit.bitReader.GetBits((byte)(sps.log2_max_pic_order_cnt_lsb_minus4 + 4));
                int poc = ComputePOC(unit, (int)slice_pic_order_cnt_lsb);
                // Only the first segment of a picture sets the count; later segments of the same
                // picture keep owner.poc so that every segment agrees.
                if (first_slice_segment_in_pic_flag == 0 && poc != owner.poc){
                  poc = owner.poc;
                }
                owner.poc = poc;

                short_term_ref_pic_set_sps_flag = (byte)unit.bitReader.GetBits(1);
                if (short_term_ref_pic_set_sps_flag == 0)
                {
                  // Set parsed inline from the slice, passed the SPS set count as its index.
                  st_ref_pic_set tmp = new st_ref_pic_set(unit, sps.st_ref_pic_set.Length, sps);
                  this.short_term_ref_pic_set = tmp;
                }
                else if (sps.num_short_term_ref_pic_sets > 0)
                {
                  // With a single SPS set, idxBits is 0 and index 0 is used without reading; when
                  // the SPS has no sets, short_term_ref_pic_set keeps its default of null.
                  int idxBits = Ceil_log2((int)sps.num_short_term_ref_pic_sets);
                  int idx = (idxBits > 0) ? (int)unit.bitReader.GetBits((byte)idxBits) : 0;
                  if (idx < 0 || idx >= sps.st_ref_pic_set.Length)
                  {
                    throw new System.IO.InvalidDataException("Short-term reference picture set index out of range.");
                  }
                  this.short_term_ref_pic_set = sps.st_ref_pic_set[idx];
                }

                if (sps.long_term_ref_pics_present_flag != 0)
                {
                  Long_term_ref_pic_set tmp = DecodeLongTermRPS(unit);
                  this.long_term_ref_pic_set = tmp;
                }

                if (sps.sps_temporal_mvp_enabled_flag != 0)
                {
                  slice_temporal_mvp_enabled_flag = (byte)unit.bitReader.GetBits(1);
                }
                else
                {
                  slice_temporal_mvp_enabled_flag = 0;
                }
              }
              else
              {
                // For IDR pictures there are no short-term references, and the order count
                // restarts at 0.
                short_term_ref_pic_set = null;
                owner.poc = 0;
              }

              // Only pictures with temporal id 0 whose type is outside the listed set become the
              // reference for the next ComputePOC call.
              if (unit.nuh_temporal_id_plus1 == 1 && unit.nal_unit_type != 0 && unit.nal_unit_type != 2 && unit.nal_unit_type != 4 && unit.nal_unit_type != 6 && unit.nal_unit_type != 8 && unit.nal_unit_type != 7 && unit.nal_unit_type != 9)
              {
                owner.pocTid0 = owner.poc;
              }
            }
          }

          /// <summary>
          /// Maps the header's slice_type to an access unit delimiter value: B (0) gives 2, P (1)
          /// gives 1, I (2) gives 0.
          /// </summary>
          public access_unit_delimiter_rbsp ToAccessUnitDelimiterRbsp()
          {
            byte tmp = 0;
            // Any other slice_type falls through with tmp still 0.
            switch (slice_type)
            {
              case 0:
                tmp = 2;
                break;
              case 1:
                tmp = 1;
                break;
              case 2:
                tmp = 0;
                break;
            }
            return new access_unit_delimiter_rbsp(tmp);
          }
        }

        /// <summary>
        /// Picture parameter set. Fields that depend on a flag that is off keep their defaults of
        /// zero or null.
        /// </summary>
        public class pic_parameter_set_rbsp : rbsp
        {
          public ulong pps_pic_parameter_set_id;

          public ulong pps_seq_parameter_set_id;

          public byte dependent_slice_segments_enabled_flag;

          public byte output_flag_present_flag;

          public byte num_extra_slice_header_bits;

          public byte sign_data_hiding_enabled_flag;

          public byte cabac_init_present_flag;

          public ulong num_ref_idx_l0_default_active_minus1;

          public ulong num_ref_idx_l1_default_active_minus1;

          public long init_qp_minus26;

          public byte constrained_intra_pred_flag;

          public byte transform_skip_enabled_flag;

          public byte cu_qp_delta_enabled_flag;

          public ulong diff_cu_qp_delta_depth;

          public long pps_cb_qp_offset;

          public long pps_cr_qp_offset;

          public byte pps_slice_chroma_qp_offsets_present_flag;

          public byte weighted_pred_flag;

          public byte weighted_bipred_flag;

          public byte transquant_bypass_enabled_flag;

          public byte tiles_enabled_flag;

          public byte entropy_coding_sync_enabled_flag;

          public ulong num_tile_columns_minus1;

          public ulong num_tile_rows_minus1;

          public byte uniform_spacing_flag;

          public ulong[] column_width_minus1;

          public ulong[] row_height_minus1;

          public byte loop_filter_across_tiles_enabled_flag;

          public byte pps_loop_filter_across_slices_enabled_flag;

          public byte deblocking_filter_control_present_flag;

          public byte deblocking_filter_override_enabled_flag;

          public byte pps_deblocking_filter_disabled_flag;

          public long pps_beta_offset_div2;

          public long pps_tc_offset_div2;

          public byte pps_scaling_list_data_present_flag;

          public scaling_list_data scaling_list_data;

          public byte lists_modification_present_flag;

          public ulong log2_parallel_merge_level_minus2;

          public byte slice_segment_header_extension_present_flag;

          public byte pps_extension_present_flag;

          public byte pps_range_extension_flag;

          public byte pps_multilayer_extension_flag;

          public byte pps_3d_extension_flag;

          public byte pps_extension_5bits;

          public pic_parameter_set_rbsp(nal_unit unit) : base(unit)
          {
          }

          /// <summary>
          /// Reads fields strictly in stream order; GetUe and GetSe read the unsigned and signed
          /// variable-length codes.
          /// </summary>
          public override void Load(nal_unit unit)
          {
            pps_pic_parameter_set_id = unit.bitReader.GetUe();
            pps_seq_parameter_set_id = unit.bitReader.GetUe();
            dependent_slice_segments_enabled_flag = (byte)unit.bitReader.GetBits(1);
            output_flag_present_flag = (byte)unit.bitReader.GetBits(1);
            num_extra_slice_header_bits = (byte)unit.bitReader.GetBits(3);
            sign_data_hiding_enabled_flag = (byte)unit.bitReader.GetBits(1);
            cabac_init_present_flag = (byte)unit.bitReader.GetBits(1);
            num_ref_idx_l0_default_active_minus1 = unit.bitReader.GetUe();
            num_ref_idx_l1_default_active_minus1 = unit.bitReader.GetUe();
            init_qp_minus26 = unit.bitReader.GetSe();
            constrained_intra_pred_flag = (byte)unit.bitReader.GetBits(1);
            transform_skip_enabled_flag = (byte)unit.bitReader.GetBits(1);
            cu_qp_delta_enabled_flag = (byte)unit.bitReader.GetBits(1);
            if (cu_qp_delta_enabled_flag != 0)
            {
              // When the delta flag is 0, the depth stays 0.
              diff_cu_qp_delta_depth = unit.bitReader.GetUe();
            }
            pps_cb_qp_offset = unit.bitReader.GetSe();
            pps_cr_qp_offset = unit.bitReader.GetSe();
            pps_slice_chroma_qp_offsets_present_flag = (byte)unit.bitReader.GetBits(1);
            weighted_pred_flag = (byte)unit.bitReader.GetBits(1);
            weighted_bipred_flag = (byte)unit.bitReader.GetBits(1);
            transquant_bypass_enabled_flag = (byte)unit.bitReader.GetBits(1);
            tiles_enabled_flag = (byte)unit.bitReader.GetBits(1);
            entropy_coding_sync_enabled_flag = (byte)unit.bitReader.GetBits(1);
            // Tile layout fields are read only when tiles are enabled.
            if (tiles_enabled_flag != 0)
            {
              num_tile_columns_minus1 = unit.bitReader.GetUe();
              num_tile_rows_minus1 = unit.bitReader.GetUe();
              uniform_spacing_flag = (byte)unit.bitReader.GetBits(1);
              if (uniform_spacing_flag == 0)
              {
                // Arrays hold num_tile_columns_minus1 and num_tile_rows_minus1 entries. With two
                // columns, one width is read. When spacing is uniform, both arrays stay null.
                column_width_minus1 = new ulong[num_tile_columns_minus1];
                for (int i = 0; i < (int)num_tile_columns_minus1; i++)
                {
                  column_width_minus1[i] = unit.bitReader.GetUe();
                }
                row_height_minus1 = new ulong[num_tile_rows_minus1];
                for (int i = 0; i < (int)num_tile_rows_minus1; i++)
                {
                  row_height_minus1[i] = unit.bitReader.GetUe();
                }
              }
              loop_filter_across_tiles_enabled_flag = (byte)unit.bitReader.GetBits(1);
            }
            pps_loop_filter_across_slices_enabled_flag = (byte)unit.bitReader.GetBits(1);
            deblocking_filter_control_present_flag = (byte)unit.bitReader.GetBits(1);
            // Deblocking overrides and offsets are read only when this flag is set, and the
            // offsets only when deblocking is not disabled.
            if (deblocking_filter_control_present_flag != 0)
            {
              deblocking_filter_override_enabled_flag = (byte)unit.bitReader.GetBits(1);
              pps_deblocking_filter_disabled_flag = (byte)unit.bitReader.GetBits(1);
              if (pps_deblocking_filter_disabled_flag == 0)
              {
                pps_beta_offset_div2 = unit.bitReader.GetSe();
                pps_tc_offset_div2 = unit.bitReader.GetSe();
              }
            }
            pps_scaling_list_data_present_flag = (byte)unit.bitReader.GetBits(1);
            if (pps_scaling_list_data_present_flag != 0)
            {
              // Scaling lists are parsed by their own class from the same reader position.
              scaling_list_data = new scaling_list_data(unit);
            }
            lists_modification_present_flag = (byte)unit.bitReader.GetBits(1);
            log2_parallel_merge_level_minus2 = unit.bitReader.GetUe();
            slice_segment_header_extension_present_flag = (byte)unit.bitReader.GetBits(1);
            pps_extension_present_flag = (byte)unit.bitReader.GetBits(1);
            // Reads the four extension selector fields, eight bits in total, only when the
            // extension flag is set.
            if (pps_extension_present_flag != 0)
            {
              pps_range_extension_flag = (byte)unit.bitReader.GetBits(1);
              pps_multilayer_extension_flag = (byte)unit.bitReader.GetBits(1);
              pps_3d_extension_flag = (byte)unit.bitReader.GetBits(1);
              pps_extension_5bits = (byte)unit.bitReader.GetBits(5);
            }
          }
        }

        public partial class profile_tier_level : rbsp
        {
          public byte general_profile_space;

          public byte general_tier_flag;

          public byte general_profile_idc;

          public byte[] general_profile_compatibility_flag;

          public byte general_progressive_source_flag;

          public byte general_interlaced_source_flag;

          public byte general_non_packed_constraint_flag;

          public byte general_frame_only_constraint_flag;

          public byte general_max_12bit_constraint_flag;

          public byte general_max_10bit_constraint_flag;

          public byte general_max_8bit_constraint_flag;

          public byte general_max_422chroma_constraint_flag;

          public byte general_max_420chroma_constraint_flag;

          public byte general_max_monochrome_constraint_flag;

          public byte general_intra_constraint_flag;

          public byte general_one_picture_only_constraint_flag;

          public byte general_lower_bit_rate_constraint_flag;

          public ulong general_reserved_zero_34bits;

          public ulong general_reserved_zero_43bits;

          public byte general_inbld_flag;

          public byte general_reserved_zero_bit;

          public byte general_level_idc;

          public byte[] sub_layer_profile_present_flag;

          public byte[] sub_layer_level_present_flag;

          public byte[] sub_layer_profile_space;

          public byte[] sub_layer_tier_flag;

          public byte[] sub_layer_profile_idc;

          public byte[,] sub_layer_profile_compatibility_flag;

          public byte[] sub_layer_progressive_source_flag;

          public byte[] sub_layer_interlaced_source_flag;

          public byte[] sub_layer_non_packed_constraint_flag;

          public byte[] sub_layer_frame_only_constraint_flag;

          public byte[] sub_layer_max_12bit_constraint_flag;

          public byte[] sub_layer_max_10bit_constraint_flag;

          public byte[] sub_layer_max_8bit_constraint_flag;

          public byte[] sub_layer_max_422chroma_constraint_flag;

          public byte[] sub_layer_max_420chroma_constraint_flag;

          public byte[] sub_layer_max_monochrome_constraint_flag;

          public byte[] sub_layer_intra_constraint_flag;

          public byte[] sub_layer_one_picture_only_constraint_flag;

          public byte[] sub_layer_lower_bit_rate_constraint_flag;

          public byte[] sub_layer_inbld_flag;

          public byte[] sub_layer_reserved_zero_bit;

          public byte[] sub_layer_level_idc;

          /// <summary>
          /// Uses the parameterless base constructor so that the single-argument Load is never
          /// called. It allocates 32 compatibility flags and then reads through the Load overload
          /// that takes the presence flag and the sub-layer count.
          /// </summary>
          public profile_tier_level(nal_unit unit, byte profilePresentFlag, byte maxNumSubLayersMinus1) : base()
          {
            general_profile_compatibility_flag = new byte[32];
            Load(unit, profilePresentFlag, maxNumSubLayersMinus1);
          }

          /// <summary>
          /// The inherited single-argument form cannot supply the presence flag and sub-layer
          /// count, so calling it throws.
          /// </summary>
          public override void Load(nal_unit unit)
          {
            throw (new NotSupportedException());
          }
        }
      }
    }
  }
}
