/*
 * Models two records of a playlist stream table, a stream entry and its stream attributes, as
 * editable objects that each serialize themselves through a MyBitWriter. Each Mux reserves a
 * one-byte length under a key, writes a type byte, then writes only the fields that the type
 * selects, and ends with WriteSize under the same key, so those two calls must stay paired and in
 * that order. The DynamicPropertyFilter lists on the properties name the same type values as the
 * Mux branches, so an editor shows exactly the fields that will be written, and both must be
 * changed together. The two classes share no state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.ComponentModel;
using Muxer.Utils;
using static Muxer.ClipInfo.StreamCodingInfo;

using Muxer.ObjectEditorAttributes;

namespace Muxer.Playlist
{
    /// <summary>
    /// Stream entry whose type decides which sub-path, sub-clip and PID references reach the
    /// output; the other fields keep their values but are not written.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry : FilterablePropertyBase, IMuxer
    {
        /// <summary>
        /// Mux casts the selector straight to a byte, so the numeric values, not the names or
        /// descriptions, are what end up in the output.
        /// </summary>
        public enum StreamEntryType
        {
            [Description("1")]
            set1 = 1,
            [Description("2")]
            set2 = 2,
            [Description("3")]
            set3 = 3,
            [Description("4")]
            set4 = 4
        }

        /// <summary>
        /// Drives both the Mux branch and every DynamicPropertyFilter in this class; the
        /// constructor starts it at set1.
        /// </summary>
        StreamEntryType m_type;
        [PropertyOrder(10)]
        [TypeConverter(typeof(EnumTypeConverter))]
        public StreamEntryType type { get { return (m_type); } set { m_type = value; } }

        /// <summary>
        /// Written for set2, set3 and set4, matching its filter list; under set1 it is kept but
        /// never emitted.
        /// </summary>
        byte m_ref_to_SubPath_id;
        [PropertyOrder(20)]
        [DynamicPropertyFilter("type", "set2,set3,set4")]
        public byte ref_to_SubPath_id { get { return (m_ref_to_SubPath_id); } set { m_ref_to_SubPath_id = value; } }

        byte m_ref_to_subClip_entry_id;
        [PropertyOrder(30)]
        [DynamicPropertyFilter("type", "set2,set4")]
        public byte ref_to_subClip_entry_id { get { return (m_ref_to_subClip_entry_id); } set { m_ref_to_subClip_entry_id = value; } }

        /// <summary>
        /// Shared by set1 and set3, which both write it as 16 bits.
        /// </summary>
        ushort m_ref_to_stream_PID_of_mainClip;
        [PropertyOrder(40)]
        [DynamicPropertyFilter("type", "set1,set3")]
        public ushort ref_to_stream_PID_of_mainClip { get { return (m_ref_to_stream_PID_of_mainClip); } set { m_ref_to_stream_PID_of_mainClip = value; } }

        /// <summary>
        /// Only the set2 and set4 layout carries this PID, after the sub-path id and the sub-clip
        /// entry id.
        /// </summary>
        ushort m_ref_to_stream_PID_of_subClip;
        [PropertyOrder(50)]
        [DynamicPropertyFilter("type", "set2,set4")]
        public ushort ref_to_stream_PID_of_subClip { get { return (m_ref_to_stream_PID_of_subClip); } set { m_ref_to_stream_PID_of_subClip = value; } }
        /// <summary>
        /// Defaulting to set1 means a new entry serializes as a main-clip PID reference of zero
        /// until it is edited.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry()
        {
            m_type = StreamEntryType.set1;
        }

        /// <summary>
        /// Counting each FillByByte argument as bytes, every branch writes 9 bytes after the length
        /// slot: set1 is 1+2+6, set2 and set4 are 1+1+1+2+4, and set3 is 1+1+2+5.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            // The reservation comes before the type byte so that the matching WriteSize at the end
            // follows all payload bytes of this entry.
            bw.ReserveSize("stream_entry_length", 1);
            bw.SetBits((byte)type, 8);
            if (type == StreamEntryType.set1)
            {
                bw.SetBits(this.ref_to_stream_PID_of_mainClip, 16);
                // Zero padding after the PID keeps set1 the same size as the other layouts.
                bw.FillByByte(0, 6);
            }
            // set4 shares the set2 layout: a sub-path id, a sub-clip entry id and a sub-clip PID.
            if (type == StreamEntryType.set2 || type == StreamEntryType.set4)
            {
                bw.SetBits(this.ref_to_SubPath_id, 8);
                bw.SetBits(this.ref_to_subClip_entry_id, 8);
                bw.SetBits(this.ref_to_stream_PID_of_subClip, 16);
                bw.FillByByte(0, 4);
            }
            // set3 pairs the sub-path id with a main-clip PID and pads one byte more than set2
            // because it has no sub-clip entry id.
            if (type == StreamEntryType.set3)
            {
                bw.SetBits(this.ref_to_SubPath_id, 8);
                bw.SetBits(this.ref_to_stream_PID_of_mainClip, 16);
                bw.FillByByte(0, 5);
            }
            // Runs after whichever branch matched, with the key given to ReserveSize; a type value
            // outside set1 to set4 reaches here having written only the type byte.
            bw.WriteSize("stream_entry_length");
        }
    }

    /// <summary>
    /// Stream attributes record keyed by stream_coding_type; the code groups the codes into one set
    /// that writes video_format and frame_rate, one set that writes the audio fields, and single
    /// codes for the PG, IG and text subtitle fields.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes : FilterablePropertyBase
    {

        /// <summary>
        /// Selects both the Mux branch and the DynamicPropertyFilter lists below, which spell the
        /// same codes in hex form.
        /// </summary>
        private StreamCodingType _stream_coding_type;
        [TypeConverter(typeof(EnumTypeConverter))]
        [PropertyOrder(10)]
        public StreamCodingType stream_coding_type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _stream_coding_type; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _stream_coding_type = value; }
        }

        /// <summary>
        /// Written as the high 4 bits of one byte, with frame_rate as the low 4 bits, so only 4
        /// bits of its value are given room.
        /// </summary>
        private VideoFormat _video_format;
        [PropertyOrder(20)]
        [DynamicPropertyFilter("stream_coding_type", "0x02,0x1B,0xEA,0x20,0x24")]
        [TypeConverter(typeof(EnumTypeConverter))]
        public VideoFormat video_format
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _video_format; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _video_format = value; }
        }

        private FrameRate _frame_rate;
        [DynamicPropertyFilter("stream_coding_type", "0x02,0x1B,0xEA,0x20,0x24")]
        [PropertyOrder(30)]
        [TypeConverter(typeof(EnumTypeConverter))]
        public FrameRate frame_rate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _frame_rate; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _frame_rate = value; }
        }

        /// <summary>
        /// This flag, dynamic_range_type, color_space and HDR10plus_flag are written only for code
        /// x24, as 1, 4, 4 and 1 bits; those field widths, not the int type, bound the values that
        /// fit.
        /// </summary>
        private int _cri_present_flag;
        [PropertyOrder(53)]
        [DynamicPropertyFilter("stream_coding_type", "0x24")]
        public int cri_present_flag
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _cri_present_flag; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _cri_present_flag = value; }
        }

        private int _dynamic_range_type;
        [PropertyOrder(55)]
        [DynamicPropertyFilter("stream_coding_type", "0x24")]
        public int dynamic_range_type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _dynamic_range_type; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _dynamic_range_type = value; }
        }

        private int _color_space;
        [PropertyOrder(55)]
        [DynamicPropertyFilter("stream_coding_type", "0x24")]
        public int color_space
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _color_space; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _color_space = value; }
        }

        private int _HDR10plus_flag;
        [DynamicPropertyFilter("stream_coding_type", "0x24")]
        [PropertyOrder(56)]
        public int HDR10plus_flag
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _HDR10plus_flag; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _HDR10plus_flag = value; }
        }

        /// <summary>
        /// Shares one byte with sampling_frequency, 4 bits each, for the nine codes in the filter
        /// list.
        /// </summary>
        private AudioPresentationType _audio_presentation_type;
        [DynamicPropertyFilter("stream_coding_type", "0x80,0x81,0x82,0x83,0x84,0x85,0x86,0xA1,0xA2")]
        [PropertyOrder(60)]
        [TypeConverter(typeof(EnumTypeConverter))]
        public AudioPresentationType audio_presentation_type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _audio_presentation_type; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _audio_presentation_type = value; }
        }

        private SamplingFrequency _sampling_frequency;
        [DynamicPropertyFilter("stream_coding_type", "0x80,0x81,0x82,0x83,0x84,0x85,0x86,0xA1,0xA2")]
        [PropertyOrder(70)]
        [TypeConverter(typeof(EnumTypeConverter))]
        public SamplingFrequency sampling_frequency
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _sampling_frequency; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _sampling_frequency = value; }
        }

        private string _audio_language_code;
        [DynamicPropertyFilter("stream_coding_type", "0x80,0x81,0x82,0x83,0x84,0x85,0x86,0xA1,0xA2")]
        [PropertyOrder(80)]
        public string audio_language_code
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _audio_language_code; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The three-character rule here and in the other language setters matches the
                // three ASCII characters Mux writes; a null value throws at the Length check, and
                // on any throw the field keeps its old value.
                if (value.Length != 3) throw new ArgumentOutOfRangeException("audio_language_code", "Language code must be 3 characters long.");
                _audio_language_code = value;
            }
        }

        private string _PG_language_code;
        [DynamicPropertyFilter("stream_coding_type", "0x90")]
        [PropertyOrder(90)]
        public string PG_language_code
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _PG_language_code; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (value.Length != 3) throw new ArgumentOutOfRangeException("PG_language_code", "Language code must be 3 characters long.");
                _PG_language_code = value;
            }
        }

        private string _IG_language_code;
        [DynamicPropertyFilter("stream_coding_type", "0x91")]
        [PropertyOrder(100)]
        public string IG_language_code
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _IG_language_code; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (value.Length != 3) throw new ArgumentOutOfRangeException("IG_language_code", "Language code must be 3 characters long.");
                _IG_language_code = value;
            }
        }

        /// <summary>
        /// Only code x92 writes this, as a full byte ahead of the text subtitle language code.
        /// </summary>
        private CharacterCode _character_code;
        [DynamicPropertyFilter("stream_coding_type", "0x92")]
        [TypeConverter(typeof(EnumTypeConverter))]
        [PropertyOrder(110)]
        public CharacterCode character_code
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _character_code; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _character_code = value; }
        }

        private string _textST_language_code;
        [PropertyOrder(120)]
        [DynamicPropertyFilter("stream_coding_type", "0x92")]
        public string textST_language_code
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _textST_language_code; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (value.Length != 3) throw new ArgumentOutOfRangeException("textST_language_code", "Language code must be 3 characters long.");
                _textST_language_code = value;
            }
        }

        /// <summary>
        /// With 3-character language codes every group writes 5 bytes after the length slot: the
        /// video group 1+1+3, audio 1+1+3, PG and IG 1+3+1, text subtitle 1+1+3. A code in no group
        /// writes only its coding type byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            // Reserved before the coding type byte so the WriteSize at the end, under the same
            // key, follows the whole record.
            bw.ReserveSize("stream_attributes_length", 1);
            bw.SetBits((int)this.stream_coding_type, 8);

            if (stream_coding_type == StreamCodingType.x02 ||
                stream_coding_type == StreamCodingType.x1B ||
                stream_coding_type == StreamCodingType.xEA ||
                stream_coding_type == StreamCodingType.x24 ||
                stream_coding_type == StreamCodingType.x20)
            {
                bw.SetBits((int)this.video_format, 4);
                bw.SetBits((int)this.frame_rate, 4);

                // Code x24 takes the place of the three padding bytes with 24 bits of fields,
                // 4+4+1+1 bits plus 14 zero bits, so both paths add 3 bytes.
                if (stream_coding_type == StreamCodingType.x24)
                {
                    bw.SetBits(this.dynamic_range_type, 4);
                    bw.SetBits(this.color_space, 4);
                    bw.SetBits(this.cri_present_flag, 1);
                    bw.SetBits(this.HDR10plus_flag, 1);
                    bw.SetBits(0L, 14);
                }
                else
                    bw.FillByByte(0, 3);

            }

            // For the audio codes, one byte holds presentation type and sampling frequency, then
            // the language code follows as ASCII.
            if (
                stream_coding_type == StreamCodingType.x80 ||
                stream_coding_type == StreamCodingType.x81 ||
                stream_coding_type == StreamCodingType.x82 ||
                stream_coding_type == StreamCodingType.x83 ||
                stream_coding_type == StreamCodingType.x84 ||
                stream_coding_type == StreamCodingType.x85 ||
                stream_coding_type == StreamCodingType.x86 ||
                stream_coding_type == StreamCodingType.xA1 ||
                stream_coding_type == StreamCodingType.xA2)
            {
                bw.SetBits((int)this.audio_presentation_type, 4);
                bw.SetBits((int)this.sampling_frequency, 4);
                bw.WriteASCIIString(this.audio_language_code);
            }

            // PG and IG write their 3-character language code then one zero byte, reaching the
            // same length as the other groups.
            if (stream_coding_type == StreamCodingType.x90)
            {
                bw.WriteASCIIString(this.PG_language_code);
                bw.FillByByte(0, 1);
            }

            if (stream_coding_type == StreamCodingType.x91)
            {
                bw.WriteASCIIString(this.IG_language_code);
                bw.FillByByte(0, 1);
            }

            // Text subtitles put character_code before the language code instead of padding after
            // it.
            if (stream_coding_type == StreamCodingType.x92)
            {
                bw.SetBits((int)this.character_code, 8);
                bw.WriteASCIIString(this.textST_language_code);
            }

            bw.WriteSize("stream_attributes_length");
        }

        /// <summary>
        /// Defaults make a new record a code x02 entry and give every language field the
        /// 3-character value "und", so Mux can write any group before a setter has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes()
        {
            _stream_coding_type = StreamCodingType.x02;
            _video_format = VideoFormat.vf480i;
            _frame_rate = FrameRate.fr23_97;
            _audio_presentation_type = AudioPresentationType.apt1;
            _sampling_frequency = SamplingFrequency.sf1;
            _audio_language_code = "und";
            _PG_language_code = "und";
            _IG_language_code = "und";
            _character_code = CharacterCode.cc01;
            _textST_language_code = "und";
        }
    }
}
