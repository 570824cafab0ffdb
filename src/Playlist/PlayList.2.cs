/*
 * Holds editable picture-in-picture metadata and per-entry mastering-display and content light
 * level values for a playlist, and writes them bit by bit. In a first pass, PipMetadata writes a
 * count and a fixed-size header per block entry, each header ending in a reserved address slot. In
 * a second pass it fills each slot and appends that entry's time-stamped position and scale
 * records. StaticMetadata writes a count header and one fixed-width record per entry, rescaling
 * and capping the luminance values. Each GetBuffer runs Mux on a fresh writer and returns its
 * bytes. pip_metadata_entrie and metadata_block_entrie only hold values.
 */
using System;

namespace Muxer.Playlist
{
    /// <summary>
    /// One PiP record, written as a 32-bit time stamp, 12-bit horizontal and vertical positions, a
    /// 4-bit scale and 4 zero bits, 64 bits in all.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class pip_metadata_entrie : Muxer.ObjectEditorAttributes.FilterablePropertyBase
    {
        private uint pip_metadata_time_stampField;

        private ushort pip_horizontal_positionField;

        private ushort pip_vertical_positionField;

        private byte pip_scaleField;

        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public uint pip_metadata_time_stamp
        {
            get
            {
                return this.pip_metadata_time_stampField;
            }
            set
            {
                this.pip_metadata_time_stampField = value;
            }
        }

        /// <summary>
        /// Only 12 bits are written for each position, so values must stay within 0 to 4095 to fit.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
        public ushort pip_horizontal_position
        {
            get
            {
                return this.pip_horizontal_positionField;
            }
            set
            {
                this.pip_horizontal_positionField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
        public ushort pip_vertical_position
        {
            get
            {
                return this.pip_vertical_positionField;
            }
            set
            {
                this.pip_vertical_positionField = value;
            }
        }

        /// <summary>
        /// Written in 4 bits, so only values 0 to 15 fit.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(40)]
        public byte pip_scale
        {
            get
            {
                return this.pip_scaleField;
            }
            set
            {
                this.pip_scaleField = value;
            }
        }
    }

    /// <summary>
    /// One PiP block: the first pass of PipMetadata.Mux writes its header fields, and the second
    /// pass writes its pip_metadata_entries.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class metadata_block_entrie : Muxer.ObjectEditorAttributes.FilterablePropertyBase
    {
        private ushort ref_to_PlayItem_idField;
        private byte ref_to_secondary_video_stream_idField;
        /// <summary>
        /// Written in 4 bits, followed by the two flags.
        /// </summary>
        private byte pip_timeline_typeField;

        private bool is_luma_keyField;

        private bool trick_playing_flagField;

        /// <summary>
        /// Written only when is_luma_key is true; otherwise 16 zero bits take the place of the
        /// luma-key field.
        /// </summary>
        private byte upper_limit_luma_keyField;

        /// <summary>
        /// If null or empty, the entry still gets its address slot filled, but no data follows it,
        /// not even a zero count.
        /// </summary>
        private pip_metadata_entrie[] pip_metadata_entriesField;

        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public ushort ref_to_PlayItem_id
        {
            get
            {
                return this.ref_to_PlayItem_idField;
            }
            set
            {
                this.ref_to_PlayItem_idField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
        public byte ref_to_secondary_video_stream_id
        {
            get
            {
                return this.ref_to_secondary_video_stream_idField;
            }
            set
            {
                this.ref_to_secondary_video_stream_idField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
        public byte pip_timeline_type
        {
            get
            {
                return this.pip_timeline_typeField;
            }
            set
            {
                this.pip_timeline_typeField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(40)]
        public bool is_luma_key
        {
            get
            {
                return this.is_luma_keyField;
            }
            set
            {
                this.is_luma_keyField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(50)]
        public bool trick_playing_flag
        {
            get
            {
                return this.trick_playing_flagField;
            }
            set
            {
                this.trick_playing_flagField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(60)]
        public byte upper_limit_luma_key
        {
            get
            {
                return this.upper_limit_luma_keyField;
            }
            set
            {
                this.upper_limit_luma_keyField = value;
            }
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(70)]
        public pip_metadata_entrie[] pip_metadata_entries
        {
            get
            {
                return this.pip_metadata_entriesField;
            }
            set
            {
                this.pip_metadata_entriesField = value;
            }
        }
    }

    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class PipMetadata : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        /// <summary>
        /// If null or empty, Mux writes nothing at all, not even the size field.
        /// </summary>
        private metadata_block_entrie[] metadata_block_entriesField;

        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public metadata_block_entrie[] metadata_block_entries
        {
            get
            {
                return this.metadata_block_entriesField;
            }
            set
            {
                this.metadata_block_entriesField = value;
            }
        }

        public void Mux(Muxer.Utils.MyBitWriter bw)
        {
            if (metadata_block_entries == null || metadata_block_entries.Length == 0)
            {
                return;
            }

            // The writer's length before this block starts, negated and passed to WriteAddress as
            // its offset argument. It must be read before ReserveSize adds anything.
            int offset = -bw.Length;

            // Paired with the WriteSize call at the end under the same key.
            bw.ReserveSize("PiP_METADATA", 4);
            bw.SetBits(metadata_block_entries.Length, 16);

            for (int i = 0; i < metadata_block_entries.Length; i++)
            {
                // Header per entry: 16+8+8+4+1+1+10 = 48 bits, then a 16-bit luma-key field and 16
                // zero bits, 80 bits in all, followed by a reserved address slot.
                bw.SetBits(metadata_block_entries[i].ref_to_PlayItem_id, 16);
                bw.SetBits(metadata_block_entries[i].ref_to_secondary_video_stream_id, 8);

                bw.SetBits(0, 8);
                bw.SetBits(metadata_block_entries[i].pip_timeline_type, 4);
                bw.SetBits(metadata_block_entries[i].is_luma_key ? 1 : 0, 1);
                bw.SetBits(metadata_block_entries[i].trick_playing_flag ? 1 : 0, 1);
                bw.SetBits(0, 10);

                if (metadata_block_entries[i].is_luma_key)
                {
                    // The luma limit goes into the second 8 bits of the 16-bit field, after 8 zero
                    // bits.
                    bw.SetBits(0, 8);
                    bw.SetBits(metadata_block_entries[i].upper_limit_luma_key, 8);
                }
                else
                {
                    bw.SetBits(0, 16);
                }
                bw.SetBits(0, 16);

                // The key carries the index, e.g. "PiP_METADATA0" and "PiP_METADATA1", so the
                // second loop can match each slot by the same i.
                bw.ReserveAddress("PiP_METADATA" + i, 4);
            }

            // The second pass starts only after every header slot has been reserved. Each slot is
            // filled just before its entry's records are appended.
            for (int i = 0; i < metadata_block_entries.Length; i++)
            {
                bw.WriteAddress("PiP_METADATA" + i, offset);

                if (metadata_block_entries[i].pip_metadata_entries != null && 
                    metadata_block_entries[i].pip_metadata_entries.Length > 0)
                {
                    // A 16-bit record count, then 64 bits per record. For example, two records add
                    // 16 + 128 = 144 bits.
                    bw.SetBits(metadata_block_entries[i].pip_metadata_entries.Length, 16);

                    foreach (pip_metadata_entrie pmd in metadata_block_entries[i].pip_metadata_entries)
                    {
                        bw.SetBits(pmd.pip_metadata_time_stamp, 32);
                        bw.SetBits(pmd.pip_horizontal_position, 12);
                        bw.SetBits(pmd.pip_vertical_position, 12);
                        bw.SetBits(pmd.pip_scale, 4);
                        bw.SetBits(0, 4);
                    }
                }
            }

            bw.WriteSize("PiP_METADATA");
        }

        /// <summary>
        /// Uses a fresh writer, so the returned bytes contain only this block.
        /// </summary>
        public byte[] GetBuffer()
        {
            Muxer.Utils.MyBitWriter bw = new Muxer.Utils.MyBitWriter();
            Mux(bw);
            return bw.GetBuffer();
        }
    }

    /// <summary>
    /// The constructor sizes each primaries array to 3, and StaticMetadata.Mux indexes 0 to 2. A
    /// replacement array must therefore have at least 3 elements.
    /// </summary>
    public class StaticMetadataEntry
    {
        public byte dynamic_range_type_ref;
        public uint[] display_primaries_x;
        public uint[] display_primaries_y;
        public uint white_point_x;
        public uint white_point_y;
        public uint max_display_mastering_luminance;
        public uint min_display_mastering_luminance;
        public uint MaxCLL;
        public uint MaxFALL;

        public int clipBDID;

        public StaticMetadataEntry()
        {
            display_primaries_x = new uint[3];
            display_primaries_y = new uint[3];
        }
    }

    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class StaticMetadata : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        private StaticMetadataEntry[] entriesField;

        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public StaticMetadataEntry[] entries
        {
            get
            {
                return this.entriesField;
            }
            set
            {
                this.entriesField = value;
            }
        }

        public void Mux(Muxer.Utils.MyBitWriter bw)
        {
            // Only null skips output. A non-null empty array still writes the header with a count
            // of 0.
            if (entries == null)
            {
                return;
            }
            
            // Header: an 8-bit entry count, then 24 zero bits.
            bw.ReserveSize("EXTENSION_DATA_TYPE_STATIC_METADATA", 4);
            bw.SetBits(entries.Length, 8);
            bw.SetBits(0, 24);

            // Each record holds a 4-bit dynamic_range_type_ref and 28 zero bits, three 16-bit x/y
            // pairs, the white point, both luminances, MaxCLL and MaxFALL, 224 bits in all.
            for (int i = 0; i < entries.Length; i++)
            {
                bw.SetBits(entries[i].dynamic_range_type_ref, 4);
                bw.SetBits(0, 28);

                for (int j = 0; j < 3; j++)
                {
                    bw.SetBits(entries[i].display_primaries_x[j], 16);
                    bw.SetBits(entries[i].display_primaries_y[j], 16);
                }

                bw.SetBits(entries[i].white_point_x, 16);
                bw.SetBits(entries[i].white_point_y, 16);

                // Scales by 0.0001 and rounds up, then caps at 65534. For example, 15000 becomes 2
                // (1.5 rounded up), and anything above 655340000 becomes 65534.
                uint max_display_mastering_luminance = (uint)Math.Min(
                    Math.Ceiling(this.entries[i].max_display_mastering_luminance * 0.0001),
                    65534);
                bw.SetBits((uint)max_display_mastering_luminance, 16);

                // Not rescaled like the maximum, only capped at 65534 to fit 16 bits.
                uint min_display_mastering_luminance = Math.Min(
                    this.entries[i].min_display_mastering_luminance, 65534);
                bw.SetBits(min_display_mastering_luminance, 16);

                // Each value is written in 16 bits without any cap.
                bw.SetBits(entries[i].MaxCLL, 16);
                bw.SetBits(entries[i].MaxFALL, 16);
            }

            bw.WriteSize("EXTENSION_DATA_TYPE_STATIC_METADATA");
        }

        public byte[] GetBuffer()
        {
            Muxer.Utils.MyBitWriter bw = new Muxer.Utils.MyBitWriter();
            Mux(bw);
            return bw.GetBuffer();
        }
    }
}
