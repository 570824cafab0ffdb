/*
 * Holds the editable fields of a playlist's sub play items, their extra sub clip entries and its
 * marks, and writes each to a MyBitWriter through its Mux method. A sub play item reserves a size
 * field and writes its clip name, codec identifier and fixed-width fields. When
 * is_multi_Clip_entries is set, it also writes a count and then its sub clip entries in array
 * order. The mark list reserves its own size field, writes a 16-bit count, then each mark's fixed
 * fields. Where Mux opens a named size with ReserveSize, it closes it with WriteSize under the
 * same name after all content, so everything must be written between those two calls. The
 * constructors supply default strings and empty arrays, so a freshly built object can be muxed
 * without null checks.
 */
using Muxer.ObjectEditorAttributes;
using Muxer.Utils;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Muxer.Playlist
{
  /// <summary>
  /// Sub play item whose properties appear in the same order, by PropertyOrder, as Mux writes them,
  /// apart from the reserved bits.
  /// </summary>
  [TypeConverter(typeof(PropertySorter))]
  public class MoviePlayListFileMPLSPlayListSubPathSubPlayItem : FilterablePropertyBase, IMuxer
  {
    private string clip_Information_file_nameField;

    private string clip_codec_identifierField;

    /// <summary>
    /// Only the enum's numeric value reaches the stream, cast to byte and written as 4 bits.
    /// </summary>
    private ConnectionCondition sp_connection_conditionField;

    private bool is_multi_Clip_entriesField;

    private byte ref_to_STC_idField;

    private uint subPlayItem_IN_timeField;

    private uint subPlayItem_OUT_timeField;

    private ushort sync_PlayItem_idField;

    private uint sync_start_PTS_of_PlayItemField;

    private MoviePlayListFileMPLSPlayListSubPathSubPlayItemSelect_is_multi_Clip_entriesMulti_clip_entriesSubClip_entry[] loop_subClip_entryField;

    [PropertyOrder(10)]
    public string Clip_Information_file_name
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.clip_Information_file_nameField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.clip_Information_file_nameField = value;
      }
    }

    /// <summary>
    /// Has no setter, so it keeps the constructor's "M2TS". XmlSerializer skips read-only
    /// properties like this one, so it is not read back from XML either.
    /// </summary>
    [PropertyOrder(20)]
    public string Clip_codec_identifier
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.clip_codec_identifierField;
      }
    }

    [PropertyOrder(30)]
    [TypeConverter(typeof(EnumTypeConverter))]
    public ConnectionCondition sp_connection_condition
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.sp_connection_conditionField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.sp_connection_conditionField = value;
      }
    }

    [PropertyOrder(40)]
    public bool is_multi_Clip_entries
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.is_multi_Clip_entriesField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.is_multi_Clip_entriesField = value;
      }
    }

    [PropertyOrder(50)]
    public byte ref_to_STC_id
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.ref_to_STC_idField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.ref_to_STC_idField = value;
      }
    }

    [PropertyOrder(60)]
    public uint SubPlayItem_IN_time
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.subPlayItem_IN_timeField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.subPlayItem_IN_timeField = value;
      }
    }

    [PropertyOrder(70)]
    public uint SubPlayItem_OUT_time
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.subPlayItem_OUT_timeField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.subPlayItem_OUT_timeField = value;
      }
    }

    [PropertyOrder(80)]
    public ushort sync_PlayItem_id
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.sync_PlayItem_idField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.sync_PlayItem_idField = value;
      }
    }

    [PropertyOrder(90)]
    public uint sync_start_PTS_of_PlayItem
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.sync_start_PTS_of_PlayItemField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.sync_start_PTS_of_PlayItemField = value;
      }
    }

    /// <summary>
    /// Tied to is_multi_Clip_entries by DynamicPropertyFilter. Mux reads this array only when that
    /// flag is true, so entries kept while the flag is false are not written.
    /// </summary>
    [PropertyOrder(100), DynamicPropertyFilter("is_multi_Clip_entries", "True")]
    [TypeConverter(typeof(ArrayTypeConverter))]
    public MoviePlayListFileMPLSPlayListSubPathSubPlayItemSelect_is_multi_Clip_entriesMulti_clip_entriesSubClip_entry[] Loop_subClip_entry
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.loop_subClip_entryField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        // Must be non-null whenever is_multi_Clip_entries is true, because Mux reads its Length in
        // that case.
        this.loop_subClip_entryField = value;
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Mux(MyBitWriter bw)
    {
      // The size is reserved first and resolved by WriteSize at the end, so it covers every field
      // written in between, including the nested sub clip entries.
      bw.ReserveSize("SubPlayItem", 2);
      bw.WriteASCIIString(Clip_Information_file_name);
      bw.WriteASCIIString(Clip_codec_identifier);
      // 27 zero bits, the 4-bit connection condition and the 1-bit flag together make exactly 32
      // bits.
      bw.SetBits(0, 27);
      bw.SetBits((byte)sp_connection_condition, 4);
      bw.SetBits(is_multi_Clip_entries ? 1 : 0, 1);
      bw.SetBits(ref_to_STC_id, 8);
      bw.SetBits(SubPlayItem_IN_time, 32);
      bw.SetBits(SubPlayItem_OUT_time, 32);
      bw.SetBits(sync_PlayItem_id, 16);
      bw.SetBits(sync_start_PTS_of_PlayItem, 32);
      if (is_multi_Clip_entries)
      {
        // Writes one more than the array length: two sub clip entries give a count of 3, and an
        // empty array gives 1. The field is 8 bits wide.
        bw.SetBits(Loop_subClip_entry.Length+1, 8);
        bw.FillByByte(0, 1); //reserved _for_word_align
        // Entries are written back to back in array order, with no size of their own; the count
        // above is the only framing.
        foreach (MoviePlayListFileMPLSPlayListSubPathSubPlayItemSelect_is_multi_Clip_entriesMulti_clip_entriesSubClip_entry o in Loop_subClip_entry)
        {
          o.Mux(bw);
        }
      }
      bw.WriteSize("SubPlayItem");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public MoviePlayListFileMPLSPlayListSubPathSubPlayItem()
    {
      // Defaults ensure WriteASCIIString gets non-null strings and the multi-clip branch gets a
      // non-null array for a freshly built item.
      this.clip_Information_file_nameField = "00000";
      this.clip_codec_identifierField = "M2TS";
      this.sp_connection_conditionField = ConnectionCondition.cc1;
      this.loop_subClip_entryField = new MoviePlayListFileMPLSPlayListSubPathSubPlayItemSelect_is_multi_Clip_entriesMulti_clip_entriesSubClip_entry[0];
    }
  }

  /// <summary>
  /// Extra clip reference inside a multi-clip sub play item; it writes no length or count itself,
  /// because the parent writes the count before calling Mux.
  /// </summary>
  [TypeConverter(typeof(PropertySorter))]
  public class MoviePlayListFileMPLSPlayListSubPathSubPlayItemSelect_is_multi_Clip_entriesMulti_clip_entriesSubClip_entry : FilterablePropertyBase, IMuxer
  {
    private string clip_Information_file_nameField;

    private string clip_codec_identifierField;

    private byte ref_to_STC_idField;

    [PropertyOrder(10)]
    public string Clip_Information_file_name
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.clip_Information_file_nameField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.clip_Information_file_nameField = value;
      }
    }

    /// <summary>
    /// Read-only like the one on the sub play item, so it keeps the constructor value "M2TS".
    /// </summary>
    [PropertyOrder(20)]
    public string Clip_codec_identifier
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.clip_codec_identifierField;
      }
    }

    [PropertyOrder(30)]
    public byte ref_to_STC_id
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.ref_to_STC_idField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.ref_to_STC_idField = value;
      }
    }

    /// <summary>
    /// Only ref_to_STC_id has a fixed width here (8 bits); the width of the two strings depends on
    /// what WriteASCIIString writes for them.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Mux(MyBitWriter bw)
    {
      bw.WriteASCIIString(Clip_Information_file_name);
      bw.WriteASCIIString(Clip_codec_identifier);
      bw.SetBits(ref_to_STC_id, 8);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public MoviePlayListFileMPLSPlayListSubPathSubPlayItemSelect_is_multi_Clip_entriesMulti_clip_entriesSubClip_entry()
    {
      this.clip_Information_file_nameField = "00000";
      this.clip_codec_identifierField = "M2TS";
    }
  }

  /// <summary>
  /// Container of playlist marks, written as a size-prefixed block holding a 16-bit count followed
  /// by each mark.
  /// </summary>
  [TypeConverter(typeof(PropertySorter))]
  public class MoviePlayListFileMPLSPlayListMark : FilterablePropertyBase, IMuxer
  {
    private MoviePlayListFileMPLSPlayListMarkPL_Mark[] loop_PL_MarkField;

    /// <summary>
    /// XmlArrayItemAttribute names each serialized element of this array PL_Mark in XML.
    /// </summary>
    [PropertyOrder(10), TypeConverter(typeof(ArrayTypeConverter))]
    [System.Xml.Serialization.XmlArrayItemAttribute("PL_Mark", IsNullable=false)]
    public MoviePlayListFileMPLSPlayListMarkPL_Mark[] Loop_PL_Mark
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.loop_PL_MarkField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.loop_PL_MarkField = value;
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Mux(MyBitWriter bw)
    {
      // The 4-wide size covers the count and every mark; the 16-bit count field can hold at most
      // 65535.
      bw.ReserveSize("PlayListMark", 4);
      bw.SetBits(Loop_PL_Mark.Length, 16);
      foreach (MoviePlayListFileMPLSPlayListMarkPL_Mark e in Loop_PL_Mark)
      {
        e.Mux(bw);
      }
      bw.WriteSize("PlayListMark");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public MoviePlayListFileMPLSPlayListMark()
    {
      // Starts empty, so a new list muxes as just a size field and a zero count, and Mux never
      // reads Length on null unless the setter was given null.
      this.loop_PL_MarkField = new MoviePlayListFileMPLSPlayListMarkPL_Mark[0];
    }
  }

  /// <summary>
  /// One mark record of fixed-width fields with no length prefix of its own.
  /// </summary>
  [TypeConverter(typeof(PropertySorter))]
  public class MoviePlayListFileMPLSPlayListMarkPL_Mark : FilterablePropertyBase, IMuxer
  {
    private MarkType mark_typeField;

    private ushort ref_to_PlayItem_idField;

    private uint mark_time_stampField;

    private ushort entry_ES_PIDField;

    private uint durationField;

    [PropertyOrder(10), TypeConverter(typeof(EnumTypeConverter))]
    public MarkType mark_type
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.mark_typeField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.mark_typeField = value;
      }
    }

    [PropertyOrder(20)]
    public ushort ref_to_PlayItem_id
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.ref_to_PlayItem_idField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.ref_to_PlayItem_idField = value;
      }
    }

    [PropertyOrder(30)]
    public uint mark_time_stamp
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.mark_time_stampField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.mark_time_stampField = value;
      }
    }

    [PropertyOrder(40)]
    public ushort entry_ES_PID
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.entry_ES_PIDField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.entry_ES_PIDField = value;
      }
    }

    [PropertyOrder(50)]
    public uint duration
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.durationField;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.durationField = value;
      }
    }

    /// <summary>
    /// One reserved fill first, then 8 + 16 + 32 + 16 + 32 = 104 bits of fields in property order.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Mux(MyBitWriter bw)
    {
      bw.FillByByte(0, 1); //reserved
      bw.SetBits((byte)mark_type, 8);
      bw.SetBits(ref_to_PlayItem_id, 16);
      bw.SetBits(mark_time_stamp, 32);
      bw.SetBits(entry_ES_PID, 16);
      bw.SetBits(duration, 32);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public MoviePlayListFileMPLSPlayListMarkPL_Mark()
    {
      // Defaults are mark type mt01, which has value 1, and entry_ES_PID 65535, the largest
      // ushort.
      this.mark_typeField = MoviePlayListFileMPLSPlayListMarkPL_Mark.MarkType.mt01;
      this.entry_ES_PIDField = ((ushort)(65535));
    }

    /// <summary>
    /// Mux writes the numeric value, 1 or 2, as 8 bits; the Description strings are display text,
    /// and mark_type carries the EnumTypeConverter attribute.
    /// </summary>
    public enum MarkType : int
    {
      [Description("0x01 (Entry-mark)")]
      mt01 = 1,
      [Description("0x02 (Link point)")]
      mt02 = 2,
    }
  }
}
