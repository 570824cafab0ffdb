/*
 * Writes a movie playlist's extension data block into a MyBitWriter. There are two layouts: a
 * short one when PiP metadata is the only part, and a general one for any mix of PiP metadata,
 * STN_table_SS entries, sub paths and static metadata. In the general layout, Mux first rebuilds
 * DataEntries with one ExtDataEntry per present part. It then writes the entry table with address
 * and length slots reserved, and afterwards writes each part's data while resolving those slots.
 * DataEntries is the state shared by Mux, addDataEntry and DataEntriesGetPos: the positions of
 * length slots recorded while writing the table are looked up again to patch in the real sizes.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.Serialization;

using Muxer.ObjectEditorAttributes;
using Muxer.Utils;

namespace Muxer.Playlist
{
  /// <summary>
  /// One row of the entry table, keyed by the ID1/ID2 pair; addDataEntry fills ID1, ID2 and
  /// ext_data_length, and Mux sets pos_ext_data_length for rows whose length is patched later.
  /// </summary>
  [XmlType("PlayListExtDataEntry")]
  [TypeConverter(typeof(PropertySorter))]
  public class ExtDataEntry
  {
    public int ID1;
    public int ID2;
    public int ext_data_start_address;
    public int ext_data_length;
    /// <summary>
    /// Writer position of this row's reserved ext_data_length slot, recorded only for rows other
    /// than (1,1) and (3,5); DataEntriesGetPos returns it so WriteInPos can overwrite the slot.
    /// </summary>
    public int pos_ext_data_length;
  }

  [TypeConverter(typeof(PropertySorter))]
  public class MoviePlayListFileMPLSExtensionData : FilterablePropertyBase
  {
    /// <summary>
    /// Starts as an empty array from the constructor and is reset to an empty array at the start of
    /// each general-layout Mux, so rows never carry over between calls.
    /// </summary>
    public ExtDataEntry[] DataEntries;

    private PipMetadata m_pip_metadata;

    private MoviePlayListFileMPLSPlayListSubPath[] m_subPathes;

    private STN_table_SS[] m_STN_Table;

    private StaticMetadata m_staticMetadata;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    int DataEntriesGetPos(int ID1, int ID2)
    {
      // Linear search that returns the first row matching both IDs, or 0 when none matches; Mux
      // only asks for (2,1) and (2,2) inside the same null checks that added those rows.
      for (int a = 0; a < DataEntries.Length; a++)
        if (DataEntries[a].ID1 == ID1 && DataEntries[a].ID2 == ID2)
          return DataEntries[a].pos_ext_data_length;
      return 0;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Present()
    {
      // Any one part is enough: an empty subPathes array counts as absent here, while an empty
      // STNTable array still counts as present.
      if (pip_metadata != null) return true;
      if (subPathes != null && subPathes.Length > 0) return true;
      if (STNTable != null) return true;
      if (staticMetadata != null) return true;
      return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool PresentSS()
    {
      // Unlike Present, an empty STNTable array gives false here.
      if (STNTable != null && STNTable.Length > 0) return true;
      else return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool PiPOnly()
    {
      // The other three parts must be null, not just empty; for example pip_metadata set with an
      // empty subPathes array sends Mux down the general layout.
      if (pip_metadata != null && subPathes == null && STNTable == null && staticMetadata == null) return true;
      else return false;
    }

    /// <summary>
    /// Grows the array by one for each call. Mux clears DataEntries before the first call.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void addDataEntry(int entryID1, int entryID2, int length)
    {
      // Array.Resize copies into an array one longer, so rows keep the order of the calls, and
      // that order is the entry table order Mux writes.
      Array.Resize(ref DataEntries, DataEntries.Length + 1);
      DataEntries[DataEntries.Length - 1] = new ExtDataEntry();
      DataEntries[DataEntries.Length - 1].ID1 = entryID1;
      DataEntries[DataEntries.Length - 1].ID2 = entryID2;
      DataEntries[DataEntries.Length - 1].ext_data_length = length;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    int getSubPathSize()
    {
      // Muxes into a scratch writer only to measure its Length: the 16-bit count plus each sub
      // path written with the one-argument Mux, not the two-argument form used for the real
      // output.
      MyBitWriter bw = new MyBitWriter();
      bw.SetBits(subPathes.Length, 16);
      for (int a = 0; a < subPathes.Length; a++)
      {
        subPathes[a].Mux(bw);
      }
      return bw.Length;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    int getSTNTableSize()
    {
      MyBitWriter bw = new MyBitWriter();
      for (int a = 0; a < STNTable.Length; a++)
      {
        // Measures with MuxSS(bw, false) in a scratch writer; the real write passes true and pads
        // each entry, which this size does not include.
        STNTable[a].MuxSS(bw, false);
      }
      return bw.Length;
    }

    [PropertyOrder(10)]
    public PipMetadata pip_metadata
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.m_pip_metadata;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.m_pip_metadata = value;
      }
    }

    [PropertyOrder(20)]
    public MoviePlayListFileMPLSPlayListSubPath[] subPathes
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.m_subPathes;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.m_subPathes = value;
      }
    }

    [PropertyOrder(30)]
    public STN_table_SS[] STNTable
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.m_STN_Table;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.m_STN_Table = value;
      }
    }

    [PropertyOrder(40)]
    public StaticMetadata staticMetadata
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        return this.m_staticMetadata;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      set
      {
        this.m_staticMetadata = value;
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Mux(MyBitWriter bw)
    {
      // With no part present nothing is written, not even the outer size field.
      if (!Present()) return;

      if (PiPOnly())
      {
        //extension_data_Fields_S
        int extensionDataFieldsPos_S = -bw.Length;
        // extensionDataFieldsPos_S holds the negated start position, so bw.Length plus it is the
        // distance from the block start; that same value is passed to every WriteAddress.
        bw.ReserveSize("PIP", 4);
        bw.ReserveAddress("EXTDATA_ENTRYPOS_PIPDATA", 4);
        bw.FillByByte(0, 3); //reserved_for_word_align
        bw.SetBits(1, 8); //number_of_DataEntries
        bw.SetBits(1, 16); //ID1
        bw.SetBits(1, 16); //ID2
        bw.ReserveAddress("ExtDataAddr[1]pip_metadata", 4); //ext_data_start_address

        byte[] pipmetadataB = pip_metadata.GetBuffer();
        // An odd-length buffer gets one zero byte appended so the recorded length is even; for
        // example a 51-byte buffer is written as 52 bytes with ext_data_length 52.
        if (pipmetadataB.Length % 2 == 1)
        {
          byte[] pipmetadataC = new byte[pipmetadataB.Length + 1];
          Array.Copy(pipmetadataB, pipmetadataC, pipmetadataB.Length);
          pipmetadataB = pipmetadataC;
        }

        bw.SetBits(pipmetadataB.Length, 32); //ext_data_length

        // Both addresses resolve to the same point, just before the buffer, because PiP data is
        // the only entry in this layout.
        bw.WriteAddress("EXTDATA_ENTRYPOS_PIPDATA", extensionDataFieldsPos_S);
        bw.WriteAddress("ExtDataAddr[1]pip_metadata", extensionDataFieldsPos_S);
        bw.AddBuffer(pipmetadataB);
        bw.WriteSize("PIP");
        return;
      }

      // General layout, using the same negated-start offset scheme as above.
      int extensionDataFieldsPos = -bw.Length;
      bw.ReserveSize("ExtensionDataFields", 4);
      bw.ReserveAddress("EXTDATA_ENTRYPOS_SUBPATHES", 4);
      bw.SetBits(0, 24);//reserved_for_word_align);

      // Rows are added in a fixed order, each only when its part is non-null: (1,1) PiP, (2,1)
      // STN, (2,2) sub paths, (3,5) static metadata. The same order is used both for the table and
      // for the data blocks written below.
      DataEntries = new ExtDataEntry[0];
      if (pip_metadata != null)
      {
        byte[] pip_metadataBytes = pip_metadata.GetBuffer();
        addDataEntry(1, 1, pip_metadataBytes.Length);
      }

      int STNTableSize = 0;
      if (STNTable != null)
      {
        STNTableSize = getSTNTableSize();
        addDataEntry(2, 1, STNTableSize);
      }

      int SubPathestableSize;
      if (subPathes != null)
      {
        SubPathestableSize = getSubPathSize();
        // Adds four and then rounds up to a multiple of 4; for example a measured 37 becomes 41
        // and then 44.
        SubPathestableSize += 4; //reserved_for_word_align
        for (; SubPathestableSize % 4 != 0; SubPathestableSize++) ;
        addDataEntry(2, 2, SubPathestableSize);
      }

      if (staticMetadata != null)
      {
        int staticMetadataSize = staticMetadata.GetBuffer().Length;
        addDataEntry(3, 5, staticMetadataSize);
      }

      // An 8-bit count; at most four rows can exist here.
      bw.SetBits(DataEntries.Length, 8); //number_of_DataEntries
      for (int a = 0; a < DataEntries.Length; a++)
      {
        bw.SetBits(DataEntries[a].ID1, 16); //*ID1
        bw.SetBits(DataEntries[a].ID2, 16); //*ID2
        // Address names join the two IDs, so ID1 2 and ID2 1 give EXTDATA_ENTRYPOS21, which the
        // matching data step below resolves.
        bw.ReserveAddress("EXTDATA_ENTRYPOS" + DataEntries[a].ID1.ToString() + DataEntries[a].ID2.ToString(), 4); //ext_data_start_address

        // PiP and static metadata lengths come from their buffers and are written now. STN and sub
        // path lengths are only known after their data is written, so a slot is reserved and its
        // position kept for WriteInPos.
        if (DataEntries[a].ID1 == 1 && DataEntries[a].ID2 == 1 || DataEntries[a].ID1 == 3 && DataEntries[a].ID2 == 5)
        {
          bw.SetBits(DataEntries[a].ext_data_length, 32); //ext_data_length
        }
        else
        {
          DataEntries[a].pos_ext_data_length = bw.Length;
          bw.ReserveSize("EXTDATA_ENTRY" + DataEntries[a].ID1.ToString() + DataEntries[a].ID2.ToString(), 4); //ext_data_length
        }
      }
      // Resolved only after the whole table is written, so this first address points to where the
      // data blocks begin.
      bw.WriteAddress("EXTDATA_ENTRYPOS_SUBPATHES", extensionDataFieldsPos);

      if (pip_metadata != null)
      {
        byte[] pip_metadataBytes = pip_metadata.GetBuffer();
        // Unlike the PiP-only layout, the buffer is not padded to even length; the loop after it
        // pads to a multiple of 4 counted from the block start instead.
        bw.WriteAddress("EXTDATA_ENTRYPOS11", extensionDataFieldsPos);
        bw.AddBuffer(pip_metadataBytes);
      }

      //padding
      while ((bw.Length + extensionDataFieldsPos) % 4 != 0) bw.SetBits(0, 8);

      // Each STN_table_SS entry is measured from its own guardPos and padded to a multiple of 4 on
      // its own. The padded sizes are summed and written into the (2,1) length slot reserved in
      // the table.
      if (STNTable != null)
      {
        bw.WriteAddress("EXTDATA_ENTRYPOS21", extensionDataFieldsPos);

        int STNTableCurrentSize = 0;
        for (int a = 0; a < STNTable.Length; a++)
        {
          int guardPos = bw.Length;

          STNTable[a].MuxSS(bw, true);
          int size = bw.Length - guardPos;

          //padding
          while (size % 4 != 0)
          {
            bw.SetBits(0, 8);
            size = bw.Length - guardPos;
          }

          bw.WriteSize(str.length_size);

          STNTableCurrentSize += size;
        }
        bw.WriteInPos(DataEntriesGetPos(2, 1), STNTableCurrentSize, 4);
      }

      //padding
      while ((bw.Length + extensionDataFieldsPos) % 4 != 0) bw.SetBits(0, 8);


      if (subPathes != null)
      {
        bw.WriteAddress("EXTDATA_ENTRYPOS22", extensionDataFieldsPos);
        // subPathesPos is taken before the inner 4-wide size field, so the size patched into the
        // (2,2) slot includes that field, the 16-bit count, every sub path and the trailing
        // padding.
        int subPathesPos = bw.Length;
        bw.ReserveSize("ExtDataAddrSubPath[]", 4);

        bw.SetBits(subPathes.Length, 16);
        foreach (MoviePlayListFileMPLSPlayListSubPath o in subPathes)
        {
          o.Mux(bw, true);
          bw.WriteSize("SubPath_length");
        }

        int subPathesCurrentSize = bw.Length - subPathesPos;
        //padding
        while (subPathesCurrentSize % 4 != 0)
        {
          bw.SetBits(0, 8);
          subPathesCurrentSize = bw.Length - subPathesPos;
        }
        bw.WriteSize("ExtDataAddrSubPath[]");

        bw.WriteInPos(DataEntriesGetPos(2, 2), subPathesCurrentSize, 4);
      }

      //padding
      while ((bw.Length + extensionDataFieldsPos) % 4 != 0) bw.SetBits(0, 8);

      // Written last, after the alignment padding, with no padding of its own; its length was
      // already written in the table from GetBuffer's length.
      if (staticMetadata != null)
      {
        byte[] staticMetadataBytes = staticMetadata.GetBuffer();
        bw.WriteAddress("EXTDATA_ENTRYPOS35", extensionDataFieldsPos);
        bw.AddBuffer(staticMetadataBytes);
      }

      // Closes the outer size reserved at the start of the general layout, covering the table and
      // all data blocks.
      bw.WriteSize("ExtensionDataFields");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public MoviePlayListFileMPLSExtensionData()
    {
      // Starts empty so DataEntries.Length can be read before any Mux call.
      this.DataEntries = new ExtDataEntry[0];
    }
  }
}
