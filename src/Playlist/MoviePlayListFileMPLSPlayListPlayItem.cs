/*
 * Describes one play item and serializes it into a bit stream, including a nested user-operation
 * mask, an optional multi-clip block and a stream table. The constructor creates every nested
 * object, so Mux can run on a fresh instance. Mux puts the fields between a two-byte size slot and
 * its WriteSize call. It chooses what to write based on still_mode and is_multi_angle, and the
 * editor filters use the same two settings to show or hide still_time and multi_clip_entries.
 */
namespace Muxer.Playlist
{
    using Muxer.Utils;

    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItem : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        private string clip_Information_file_nameField;
        private string clip_codec_identifierField;
        private bool is_multi_angleField;
        private ConnectionCondition connection_conditionField;
        private byte ref_to_STC_idField;
        private uint iN_timeField;
        private uint oUT_timeField;
        private MoviePlayListFileMPLSAppInfoPlayListUO_mask_table uO_mask_tableField;
        private bool playItem_random_access_flagField;
        private StillMode still_modeField;
        private ushort m_still_time;
        private MoviePlayListFileMPLSPlayListPlayItemMulti_clip_entries m_multi_clip_entries;
        private MoviePlayListFileMPLSPlayListPlayItemSTN_table sTN_tableField;

        /// <summary>
        /// The file name starts empty and the codec identifier starts as "M2TS". The three nested
        /// objects are created here because Mux calls their Mux methods without checking for null.
        /// </summary>
        public MoviePlayListFileMPLSPlayListPlayItem()
        {
            this.clip_Information_file_nameField = "";
            this.clip_codec_identifierField = "M2TS";
            this.connection_conditionField = ConnectionCondition.cc1;
            this.uO_mask_tableField = new MoviePlayListFileMPLSAppInfoPlayListUO_mask_table();
            this.m_multi_clip_entries = new MoviePlayListFileMPLSPlayListPlayItemMulti_clip_entries();
            this.sTN_tableField = new MoviePlayListFileMPLSPlayListPlayItemSTN_table();
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public string Clip_Information_file_name
        {
            get
            {
                return this.clip_Information_file_nameField;
            }
            set
            {
                this.clip_Information_file_nameField = value;
            }
        }
        
        /// <summary>
        /// Read-only, and only the constructor sets its field, so Mux always writes "M2TS" for it.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
        public string Clip_codec_identifier
        {
            get
            {
                return this.clip_codec_identifierField;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
        public bool is_multi_angle
        {
            get
            {
                return this.is_multi_angleField;
            }
            set
            {
                this.is_multi_angleField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(40)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.EnumTypeConverter))]
        public ConnectionCondition connection_condition
        {
            get
            {
                return this.connection_conditionField;
            }
            set
            {
                this.connection_conditionField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(50)]
        public byte ref_to_STC_id
        {
            get
            {
                return this.ref_to_STC_idField;
            }
            set
            {
                this.ref_to_STC_idField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(60)]
        public uint IN_time
        {
            get
            {
                return this.iN_timeField;
            }
            set
            {
                this.iN_timeField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(70)]
        public uint OUT_time
        {
            get
            {
                return this.oUT_timeField;
            }
            set
            {
                this.oUT_timeField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(80)]
        public MoviePlayListFileMPLSAppInfoPlayListUO_mask_table UO_mask_table
        {
            get
            {
                return this.uO_mask_tableField;
            }
            set
            {
                this.uO_mask_tableField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(90)]
        public bool PlayItem_random_access_flag
        {
            get
            {
                return this.playItem_random_access_flagField;
            }
            set
            {
                this.playItem_random_access_flagField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(100)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.EnumTypeConverter))]
        public StillMode still_mode
        {
            get
            {
                return this.still_modeField;
            }
            set
            {
                this.still_modeField = value;
            }
        }

        /// <summary>
        /// Shown in the editor only when still_mode is for_finite, which is the same case in which
        /// Mux writes this value.
        /// </summary>
        [global::Muxer.ObjectEditorAttributes.DynamicPropertyFilter("still_mode", "for_finite")]
        [Muxer.ObjectEditorAttributes.PropertyOrder(110)]
        public ushort still_time
        {
            get
            {
                return this.m_still_time;
            }
            set
            {
                this.m_still_time = value;
            }
        }

        /// <summary>
        /// Shown only when is_multi_angle is True, which is also the only case in which Mux writes
        /// this block.
        /// </summary>
        [global::Muxer.ObjectEditorAttributes.DynamicPropertyFilter("is_multi_angle", "True")]
        [Muxer.ObjectEditorAttributes.PropertyOrder(120)]
        public MoviePlayListFileMPLSPlayListPlayItemMulti_clip_entries multi_clip_entries
        {
            get
            {
                return this.m_multi_clip_entries;
            }
            set
            {
                this.m_multi_clip_entries = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(130)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_table STN_table
        {
            get
            {
                return this.sTN_tableField;
            }
            set
            {
                this.sTN_tableField = value;
            }
        }
        
        /// <summary>
        /// Mux writes these values as one byte each: 0, 1 or 2.
        /// </summary>
        public enum StillMode
        {
            [System.ComponentModel.Description("0 (Not still)")]
            no_still = 0,
            [System.ComponentModel.Description("1 (Finite duration)")]
            for_finite = 1,
            [System.ComponentModel.Description("2 (Infinite duration)")]
            for_infinite = 2,
        }

        /// <summary>
        /// The fixed part after the two strings is 16 + 8 + 32 + 32 + 64 (mask) + 8 + 8 + 16 = 184
        /// bits, or 23 bytes. The multi-clip block and the STN table follow it, and WriteSize
        /// closes the two-byte "length" slot after all of them.
        /// </summary>
        public void Mux(MyBitWriter bw)
        {
            bw.ReserveSize("length", 2);
            bw.WriteASCIIString(Clip_Information_file_name);
            bw.WriteASCIIString(Clip_codec_identifier);
            // 11 reserved bits, the angle flag and the 4-bit condition add up to 16 bits, so
            // ref_to_STC_id starts on a byte boundary.
            bw.SetBits(0, 11); // Reserved
            bw.SetBits(is_multi_angle ? 1 : 0, 1);
            bw.SetBits((byte)connection_condition, 4);
            bw.SetBits(ref_to_STC_id, 8);
            bw.SetBits(IN_time, 32);
            bw.SetBits(OUT_time, 32);
            UO_mask_table.Mux(bw);
            bw.SetBits(PlayItem_random_access_flag ? 1 : 0, 1);
            // Seven zero bits pad the one-bit random-access flag out to a full byte.
            bw.SetBits(0, 7);
            bw.SetBits((byte)still_mode, 8);
            // still_time is written only for finite stills. For example, with still_mode no_still
            // and still_time 500, 16 zero bits are written and the stored 500 is ignored, so the
            // field width stays the same in every case.
            if (still_mode == StillMode.for_finite)
                bw.SetBits(still_time, 16);
            else
                bw.SetBits(0, 16);
            // When is_multi_angle is false, the multi_clip_entries object is skipped even though
            // it exists, and STN_table follows directly.
            if (is_multi_angle)
                multi_clip_entries.Mux(bw);
            STN_table.Mux(bw);
            bw.WriteSize("length");
        }
    }
}
