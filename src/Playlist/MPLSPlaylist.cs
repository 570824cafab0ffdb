/*
 * Editable, XML-serializable data classes for parts of a playlist play item, each of which writes
 * itself into a MyBitWriter through Mux. A container's Mux writes its own header fields and
 * element counts, then calls Mux on each child in array order, so the one writer passed down is
 * the only shared state and its contents follow the call order exactly. Where a block is sized,
 * ReserveSize and WriteSize are called with the same key (str.length_size) around the body.
 * Constructors start every array empty so that Mux works with no items, but a null assigned
 * through a setter makes the matching Mux throw when it reads Length or iterates.
 */
#pragma warning disable 1591

namespace Muxer.Playlist {
    using Muxer.Utils;
    using System;
    using Muxer;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemMulti_clip_entries : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer {

        /// <summary>
        /// Starts with an empty angle array, so Mux writes a count of 1 and no angle records until
        /// angles are added.
        /// </summary>
        public MoviePlayListFileMPLSPlayListPlayItemMulti_clip_entries() {
            loop_angleField = new MoviePlayListFileMPLSPlayListPlayItemSelect_is_multi_angleMulti_clip_entriesAngle[0];
        }

        private bool is_different_audiosField;

        private bool is_seamless_angle_changeField;

        /// <summary>
        /// Holds the angles that follow the first one. The written count is one more than this
        /// array's length.
        /// </summary>
        private MoviePlayListFileMPLSPlayListPlayItemSelect_is_multi_angleMulti_clip_entriesAngle[] loop_angleField;

        private bool is_different_secondary_videoField;

        /// <remarks/>
        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public bool is_different_audios {
            get => is_different_audiosField;
            set => is_different_audiosField = value;
        }

        /// <remarks/>
        [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
        public bool is_seamless_angle_change {
            get => is_seamless_angle_changeField;
            set => is_seamless_angle_changeField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("angle", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
        public MoviePlayListFileMPLSPlayListPlayItemSelect_is_multi_angleMulti_clip_entriesAngle[] Loop_angle {
            get => loop_angleField;
            set => loop_angleField = value;
        }

        /// <remarks/>
        [Muxer.ObjectEditorAttributes.PropertyOrder(40)]
        public bool is_different_secondary_video {
            get => is_different_secondary_videoField;
            set => is_different_secondary_videoField = value;
        }

        /// <summary>
        /// Writes a two-byte header (an 8-bit count, then 6 zero bits and two 1-bit flags),
        /// followed by each angle's own record in array order.
        /// </summary>
        public void Mux(MyBitWriter bw) {
            // The stored array leaves out one angle, so the count adds 1. For example, two entries
            // in Loop_angle give the value 3. With 255 or more entries, the sum no longer fits the
            // 8-bit width.
            bw.SetBits(Loop_angle.Length + 1, 8);
            // Six zero bits plus the two flag bits make up a full byte after the count byte.
            bw.SetBits(0L, 6);
            bw.SetBits(is_different_audios ? 1 : 0, 1);
            bw.SetBits(is_seamless_angle_change ? 1 : 0, 1);
            // Each angle writes its own fields. The reader finds how many there are from the count
            // written above.
            foreach (var angle in Loop_angle) {
                angle.Mux(bw);
            }
        }
    }
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemSelect_is_multi_angleMulti_clip_entriesAngle : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer {

        /// <summary>
        /// Assigns the backing fields directly from str, so the default file name is never checked
        /// by the 5-character rule in the setter.
        /// </summary>
        public MoviePlayListFileMPLSPlayListPlayItemSelect_is_multi_angleMulti_clip_entriesAngle() {
            clip_Information_file_nameField = str.clip_information_file_name;
            clip_codec_identifierField = str.clip_codec_identifier;
        }

        private string clip_Information_file_nameField;

        /// <summary>
        /// Only set in the constructor. Clip_codec_identifier has no setter, so every angle writes
        /// the same identifier that str supplies.
        /// </summary>
        private string clip_codec_identifierField;

        /// <summary>
        /// Written as one 8-bit field by Mux, which covers the whole byte range 0–255.
        /// </summary>
        private byte ref_to_STC_idField;

        /// <remarks/>
        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public string Clip_Information_file_name {
            get => clip_Information_file_nameField;
            set {
                // Any length other than 5 throws and leaves the stored name unchanged. A null
                // value throws when Length is read, before any assignment.
                if (value.Length != 5) {
                    throw new ArgumentOutOfRangeException("value", "Value must be 5 bytes long");
                }
                clip_Information_file_nameField = value;
            }
        }

        /// <remarks/>
        [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
        public string Clip_codec_identifier => clip_codec_identifierField;

        /// <remarks/>
        [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
        public byte ref_to_STC_id {
            get => ref_to_STC_idField;
            set => ref_to_STC_idField = value;
        }

        /// <summary>
        /// Writes the file name, then the codec identifier, then the one-byte STC reference. The
        /// name and identifier go through WriteASCIIString, so their width depends on the string
        /// lengths.
        /// </summary>
        public void Mux(MyBitWriter bw) {
            bw.WriteASCIIString(Clip_Information_file_name);
            bw.WriteASCIIString(Clip_codec_identifier);
            bw.SetBits(ref_to_STC_id, 8);
        }
    }
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class STN_table_SS : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer {

        /// <summary>
        /// Empty arrays let MuxSS run with no streams, which writes only the flag word and the size
        /// handling.
        /// </summary>
        public STN_table_SS() {
            loop_primary_video_streamField = new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream[0];
            _loop_PG_stream = new PG_stream_entry_SS[0];
            _loop_IG_stream = new IG_stream_entry_SS[0];
        }

        /// <summary>
        /// A public field, not a property, so neither the property editor ordering nor any setter
        /// check applies to it. MuxSS writes it with a width of 1 bit, so only 0 and 1 fit. It is
        /// also passed to each IG entry.
        /// </summary>
        public byte Fixed_offset_during_PopUp_flag;

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream[] loop_primary_video_streamField;

        private PG_stream_entry_SS[] _loop_PG_stream;

        private IG_stream_entry_SS[] _loop_IG_stream;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("primary_video_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream[] Loop_primary_video_stream {
            get => loop_primary_video_streamField;
            set => loop_primary_video_streamField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("PG_SS_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
        public PG_stream_entry_SS[] Loop_PG_stream {
            get => _loop_PG_stream;
            set => _loop_PG_stream = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("IG_SS_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(40)]
        public IG_stream_entry_SS[] Loop_IG_stream {
            get => _loop_IG_stream;
            set => _loop_IG_stream = value;
        }

        /// <summary>
        /// Writes nothing. All output for this class goes through MuxSS, so a caller that uses the
        /// IMuxer Mux gets an empty block.
        /// </summary>
        public virtual void Mux(MyBitWriter bw) {
        }

        /// <summary>
        /// Reserves a size slot, writes a 16-bit flag word, then each primary video, PG and IG
        /// entry, pads, and finally fills in the size unless skipWriteSize is true. The reserve and
        /// the WriteSize use the same key, so they pair up only when called in this order.
        /// </summary>
        public void MuxSS(MyBitWriter bw, bool skipWriteSize) {
            bw.ReserveSize(str.length_size, 2);
            // One flag bit followed by 15 zero bits keeps the streams that follow on a 16-bit
            // boundary.
            bw.SetBits(Fixed_offset_during_PopUp_flag, 1);
            bw.SetBits(0L, 15);
            // Each primary video entry writes its own stream entry and attributes, and then gets
            // 16 more bits here: 10 zero bits and a 6-bit offset-sequence count. A count above 63
            // does not fit those 6 bits.
            for (int i = 0; i < Loop_primary_video_stream.Length; i++) {
                Loop_primary_video_stream[i].Mux(bw);
                bw.SetBits(0L, 10);
                bw.SetBits(Loop_primary_video_stream[i].number_of_offset_sequences, 6);
            }

            // PG entries write everything themselves. Nothing is added between them.
            for (int i = 0; i < Loop_PG_stream.Length; i++) {
                Loop_PG_stream[i].Mux(bw);
            }

            for (int i = 0; i < Loop_IG_stream.Length; i++) {
                // IG entries also get Fixed_offset_during_PopUp_flag, so the IG records depend on
                // the table-level flag.
                Loop_IG_stream[i].Mux(bw, Fixed_offset_during_PopUp_flag);
            }

            // Pads with two zero bytes only when the writer's Length is not a multiple of 4. For
            // example, a Length of 30 becomes 32. This is a single fill, not a loop.
            if (bw.Length % 4 != 0) {
                bw.FillByByte(0, 2);
            }

            // When skipWriteSize is true, the slot reserved under str.length_size is left
            // unwritten by this method.
            if (!skipWriteSize) {
                bw.WriteSize(str.length_size);
            }
        }
    }
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemSTN_table : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer {

        /// <summary>
        /// All seven arrays start empty, so a fresh table writes seven zero counts and no stream
        /// records.
        /// </summary>
        public MoviePlayListFileMPLSPlayListPlayItemSTN_table() {
            loop_primary_video_streamField = new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream[0];
            loop_primary_audio_streamField = new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_audio_stream[0];
            loop_PG_textST_streamField = new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream[0];
            loop_IG_streamField = new MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream[0];
            loop_secondary_audio_streamField = new MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_audio_stream[0];
            loop_secondary_video_streamField = new MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_video_stream[0];
            loop_enhancement_layer_video_stream = new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream[0];
        }

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream[] loop_primary_video_streamField;

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_audio_stream[] loop_primary_audio_streamField;

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream[] loop_PG_textST_streamField;

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream[] loop_IG_streamField;

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_audio_stream[] loop_secondary_audio_streamField;

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_video_stream[] loop_secondary_video_streamField;

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream[] loop_enhancement_layer_video_stream;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("primary_video_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream[] Loop_primary_video_stream {
            get => loop_primary_video_streamField;
            set => loop_primary_video_streamField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("primary_audio_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_audio_stream[] Loop_primary_audio_stream {
            get => loop_primary_audio_streamField;
            set => loop_primary_audio_streamField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("PG_textST_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream[] Loop_PG_textST_stream {
            get => loop_PG_textST_streamField;
            set => loop_PG_textST_streamField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("IG_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(40)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream[] Loop_IG_stream {
            get => loop_IG_streamField;
            set => loop_IG_streamField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("secondary_audio_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(50)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_audio_stream[] Loop_secondary_audio_stream {
            get => loop_secondary_audio_streamField;
            set => loop_secondary_audio_streamField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("secondary_video_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(60)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_video_stream[] Loop_secondary_video_stream {
            get => loop_secondary_video_streamField;
            set => loop_secondary_video_streamField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("enhancement_layer_video_stream", IsNullable = false)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        [Muxer.ObjectEditorAttributes.PropertyOrder(70)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream[] Loop_enhancement_layer_video_stream {
            get => loop_enhancement_layer_video_stream;
            set => loop_enhancement_layer_video_stream = value;
        }

        /// <summary>
        /// Reserves a size slot, writes a fixed header of 2 zero bytes, six 8-bit counts, 1 zero
        /// byte, the enhancement-layer count and 4 zero bytes, then every stream record, and then
        /// writes the size.
        /// </summary>
        public void Mux(MyBitWriter bw) {
            bw.ReserveSize(str.length_size, 2);
            bw.FillByByte(0, 2);
            // Each count uses 8 bits, so an array of more than 255 entries does not fit. For
            // example, 1 video and 2 audio streams give the counts 1, 2, 0, 0, 0, 0, followed by 0
            // for enhancement layers.
            bw.SetBits(Loop_primary_video_stream.Length, 8);
            bw.SetBits(Loop_primary_audio_stream.Length, 8);
            bw.SetBits(Loop_PG_textST_stream.Length, 8);
            bw.SetBits(Loop_IG_stream.Length, 8);
            bw.SetBits(Loop_secondary_audio_stream.Length, 8);
            bw.SetBits(Loop_secondary_video_stream.Length, 8);
            // This zero byte sits between the secondary video count and the enhancement-layer
            // count, so the header keeps its fixed layout.
            bw.FillByByte(0, 1);
            bw.SetBits(Loop_enhancement_layer_video_stream.Length, 8);
            bw.FillByByte(0, 4);
            // The records must come in the same order as the counts above, because a reader
            // matches each count to the group of records that follows it.
            foreach (var stream in Loop_primary_video_stream) {
                stream.Mux(bw);
            }

            foreach (var stream in Loop_primary_audio_stream) {
                stream.Mux(bw);
            }

            foreach (var stream in Loop_PG_textST_stream) {
                stream.Mux(bw);
            }

            foreach (var stream in Loop_IG_stream) {
                stream.Mux(bw);
            }

            foreach (var stream in Loop_secondary_audio_stream) {
                stream.Mux(bw);
            }

            foreach (var stream in Loop_secondary_video_stream) {
                stream.Mux(bw);
            }

            foreach (var stream in Loop_enhancement_layer_video_stream) {
                stream.Mux(bw);
            }

            // Closes the size reserved at the start under the same key. Any change between
            // ReserveSize and this call changes the written size.
            bw.WriteSize(str.length_size);
        }
    }
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemSTN_tableLoop : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer {

        /// <summary>
        /// Creates the entry and the attributes so that Mux does not hit a null.
        /// offset_sequence_id_ref starts at 255.
        /// </summary>
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableLoop() {
            stream_entryField = new MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry();
            stream_attributesField = new MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes();
            offset_sequence_id_ref = 255;
        }

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry stream_entryField;

        private MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes stream_attributesField;

        /// <summary>
        /// Not written by this class's Mux. STN_table_SS.MuxSS writes it as a 6-bit field after
        /// each primary video record.
        /// </summary>
        public byte number_of_offset_sequences;

        /// <summary>
        /// Not written by this class's Mux. It keeps the constructor value of 255 unless something
        /// sets it.
        /// </summary>
        public byte offset_sequence_id_ref;

        /// <remarks/>
        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry stream_entry {
            get => stream_entryField;
            set => stream_entryField = value;
        }

        /// <remarks/>
        [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes stream_attributes {
            get => stream_attributesField;
            set => stream_attributesField = value;
        }

        /// <summary>
        /// Writes the stream entry and then its attributes, in that order. It is virtual, so a
        /// subclass can replace the record layout.
        /// </summary>
        public virtual void Mux(MyBitWriter bw) {
            stream_entry.Mux(bw);
            stream_attributes.Mux(bw);
        }
    }
    /// <summary>
    /// Adds no members. It is a separate type so that arrays, XML item names and the editor can
    /// tell the stream kinds apart while sharing the entry and attributes layout of the base class.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream : MoviePlayListFileMPLSPlayListPlayItemSTN_tableLoop {
    }
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_audio_stream : MoviePlayListFileMPLSPlayListPlayItemSTN_tableLoop {
    }
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream : MoviePlayListFileMPLSPlayListPlayItemSTN_tableLoop {
    }
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream : MoviePlayListFileMPLSPlayListPlayItemSTN_tableLoop {

        /// <summary>
        /// XmlIgnore keeps this field out of XML serialization, so after deserialization it holds
        /// the constructor value.
        /// </summary>
        [XmlIgnore]
        public int ClipID;

        /// <summary>
        /// Starts at -1, which differs from any zero-based index.
        /// </summary>
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream() {
            ClipID = -1;
        }
    }
}
#pragma warning restore 1591
