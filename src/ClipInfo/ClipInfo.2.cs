/*
 * Serializes extension data and entry-point maps into a MyBitWriter, with each class writing its
 * own fields at fixed bit widths through an IMuxer.Mux method. ExtensionData builds a table of up
 * to three entries and then writes each present block. As it goes, it fills address and size slots
 * it reserved earlier, pairing every Reserve call with a Write call under the same string name.
 * EP_map writes a table of per-stream headers and then each stream's map, in which coarse records
 * are followed by fine records reached through a reserved address. Several setters reject values
 * too wide for their bit field, and EP_fine derives its offset field from a byte count.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Muxer.Utils;
using Muxer.ClipInfo;
using Muxer.ObjectEditorAttributes;

namespace Muxer.ClipInfo
{
    /// <summary>
    /// Holds a list of 32-bit extent start values; Mux writes 16 zero bits, a 16-bit count and then
    /// one 32-bit word per value, so n values take 4 + 4n bytes.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class ExtentStartPoint : FilterablePropertyBase, IMuxer
    {
        //{{{ Fields

        public int[] SPN_extent_start;

        #region UI_Attribute

        #endregion UI_Attribute

        //}}} 

        //{{{ Methods

        #region IMuxer

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            // ExtensionData relies on this layout when it reports the block as 8 + 4n bytes, the
            // extra 4 being the size slot it wraps around this output.
            bw.SetBits(0, 16);
            bw.SetBits(SPN_extent_start.Length, 16);
            for (int i = 0; i < SPN_extent_start.Length; i++)
            {
                bw.SetBits(SPN_extent_start[i], 32);
            }
        }
        #endregion IMuxer

        //}}} 

        //{{{ Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExtentStartPoint()
            : base()
        {
            //{{{
            SPN_extent_start = new int[0];
            //}}}
        }

        //}}} 
    }

    /// <summary>
    /// A plain row of the extension entry table; addDataEntry fills ID1, ID2 and ext_data_length,
    /// and ExtensionData.Mux reads them back when writing the table.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class ExtDataEntry
    {
        //{{{ Fields
        public int ID1;
        public int ID2;
        public int ext_data_start_address;
        public int ext_data_length;
        public byte[] Data;

        #region UI_Attribute

        #endregion UI_Attribute
        //}}}

        //{{{ Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExtDataEntry()
            : base()
        {
            //{{{

            //}}}
        }

        //}}} 

    }

    /// <summary>
    /// Writes up to three optional blocks (ExtentStartPoint, ProgramInfo, cpi) behind a header
    /// table that records, for each present block, its two IDs, a patched start address and its
    /// length. A null property is left out of both the table and the data.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class ExtensionData : FilterablePropertyBase, IMuxer
    {
        //{{{ Fields

        public ExtDataEntry[] DataEntries;

        #region UI_Attribute

        /// <summary>
        /// addDataEntry gives this block ID2 4, and its start address is patched under the name
        /// extDataStart_4.
        /// </summary>
        private ExtentStartPoint _extentStartPoint;  // 0x0004
        [PropertyOrder(10)]
        public ExtentStartPoint ExtentStartPoint { 
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _extentStartPoint; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _extentStartPoint = value; }
        }

        private ProgramInfo _programInfo;  // 0x0005
        [PropertyOrder(20)]
        public ProgramInfo ProgramInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _programInfo; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _programInfo = value; }
        }

        private CPI _cpi;  // 0x0006
        [PropertyOrder(30)]
        public CPI cpi
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _cpi; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _cpi = value; }
        }

        #endregion UI_Attribute

        //}}} 

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void addDataEntry(int entryID, int length)
        {
            // Grows DataEntries by one and appends a row with ID1 fixed at 2. Mux resets the array
            // and then calls this at most three times, so it never holds more than three rows.
            Array.Resize<ExtDataEntry>(ref this.DataEntries, this.DataEntries.Length + 1);
            this.DataEntries[this.DataEntries.Length - 1] = new ExtDataEntry();
            this.DataEntries[this.DataEntries.Length - 1].ID1 = 2;
            this.DataEntries[this.DataEntries.Length - 1].ID2 = (int)(entryID);
            this.DataEntries[this.DataEntries.Length - 1].ext_data_length = (int)(length);
            return;

        }

        /// <summary>
        /// Measures ProgramInfo by writing it into a scratch writer with the parameterless Mux plus
        /// the same FillByByte(0, 2) call used in Mux, and returns the scratch writer's Length as
        /// the row's ext_data_length.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int getProgramInfoSize()
        {
            MyBitWriter bPiBw = new MyBitWriter();
            this.ProgramInfo.Mux(bPiBw);
            bPiBw.FillByByte(0, 2);
            return (int)(bPiBw.Length);
        }

        /// <summary>
        /// Works like getProgramInfoSize but with no fill step, matching Mux, which writes no fill
        /// after cpi either.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int getCPISize()
        {
            MyBitWriter bPiBw = new MyBitWriter();
            this.cpi.Mux(bPiBw);
            return (int)(bPiBw.Length);
        }


        /// <summary>
        /// Returns true when at least one of the three blocks is set, which is exactly when Mux
        /// adds a row to the entry table.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Present()
        {
            if (this.ExtentStartPoint != null)
            {
                return true;
            }
            if (this.ProgramInfo != null)
            {
                return true;
            }
            if (this.cpi != null)
            {
                return true;
            }
            return false;
        }

        //{{{ Methods

        #region IMuxer

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {

            // The writer length at entry is negated and passed as the base to every WriteAddress
            // call below. All patched addresses in this block therefore share one reference point,
            // taken before any of the block is written.
            int cilPos = -bw.Length;

            //{{{ extDataStart
            bw.ReserveSize("extDataStart", 4);

            //{{{ extDataHeader
            bw.ReserveAddress("extDataHeaderStart", 4);
            // The header has a 4-byte size slot, a 4-byte address slot, 24 zero bits and the 8-bit
            // count, so the table starts 12 bytes in. Each row then takes 12 bytes: 16 + 16 bits
            // of IDs, a 4-byte address slot and a 32-bit length.
            bw.SetBits(0, 24);

            // DataEntries is rebuilt from empty on every call, so a second Mux adds no duplicate
            // rows and the table follows whichever properties are non-null at that moment.
            this.DataEntries = new ExtDataEntry[0];
            if (this.ExtentStartPoint != null)
            {
                // The length counts the 4-byte size slot reserved below plus the block's own 4 +
                // 4n bytes; three values give 8 + 12 = 20.
                this.addDataEntry(4, 8 + (this.ExtentStartPoint.SPN_extent_start.Length * 4));
            }
            if (this.ProgramInfo != null)
            {
                this.addDataEntry(5, getProgramInfoSize());
            }
            if (this.cpi != null)
            {
                this.addDataEntry(6, getCPISize());
            }

            // The count is written only once the rows are known. Each row's address slot is named
            // from its ID2 (extDataStart_4, _5 or _6) so the WriteAddress calls for the data
            // blocks find it.
            bw.SetBits(this.DataEntries.Length, 8);
            for (int i = 0; i < this.DataEntries.Length; i++)
            {
                bw.SetBits(this.DataEntries[i].ID1, 16);
                bw.SetBits(this.DataEntries[i].ID2, 16);
                bw.ReserveAddress("extDataStart_" + this.DataEntries[i].ID2.ToString(), 4);
                bw.SetBits(this.DataEntries[i].ext_data_length, 32);
            }
            // This runs only after the whole table is written, at the point where the first data
            // block follows.
            bw.WriteAddress("extDataHeaderStart", cilPos);
            //}}} extDataHeader

            // extention_start_point
            if (this.ExtentStartPoint != null)
            {
                // Patches this block's table slot before the block is written. It then wraps the
                // block in its own 4-byte size slot, which WriteSize closes after
                // ExtentStartPoint.Mux returns.
                bw.WriteAddress("extDataStart_4", cilPos);
                bw.ReserveSize("ExtentStartPointSize", 4);
                this.ExtentStartPoint.Mux(bw);
                bw.WriteSize("ExtentStartPointSize");
            }

            if (this.ProgramInfo != null)
            {
                bw.WriteAddress("extDataStart_5", cilPos);
                this.ProgramInfo.Mux(bw, true);
                // This is the same FillByByte(0, 2) call that getProgramInfoSize applies to its
                // scratch copy.
                bw.FillByByte(0, 2);
                // The slot filled here is the one the ProgramInfo.Mux overload called with true
                // left open.
                bw.WriteSize("ProgramInfo");
            }

            if (this.cpi != null)
            {
                // cpi is written with its Mux(bw, true) overload and no fill, as in getCPISize.
                // The blocks follow in the same order, 4, 5 and 6, as their table rows.
                bw.WriteAddress("extDataStart_6", cilPos);
                this.cpi.Mux(bw, true);
                // As with ProgramInfo, the slot filled here is the one CPI.Mux left open.
                bw.WriteSize(Muxer.Resources.Resources.ln_CPI);
            }

            // Closed last, after every block is written, pairing the ReserveSize("extDataStart")
            // made first in this method.
            bw.WriteSize("extDataStart");
            //}}} extDataStart
        }

        #endregion IMuxer

        //}}} 

        //{{{ Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExtensionData()
            : base()
        {
            //{{{ Field init

            this.DataEntries = new ExtDataEntry[0];

            //}}}
        }

        //}}} 
    }



    /// <summary>
    /// Writes a table of per-stream headers, then each stream's map. Each header holds a 4-byte
    /// address slot that is patched just before its matching map is written.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class EP_map : FilterablePropertyBase, IMuxer
    {
        //{{{ Fields

        #region UI_Attribute

        private EP_map_entries[] _ep_map_entries;
        [TypeConverter(typeof(ArrayTypeConverter))]
        [PropertyOrder(10)]
        public EP_map_entries[] ep_map_entries
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _ep_map_entries; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _ep_map_entries = value; }
        }

        #endregion UI_Attribute

        //}}}

        //{{{ Methods

        #region IMuxer

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            // Uses the same negated-length base as ExtensionData.Mux, shared by every WriteAddress
            // call here, followed by 8 zero bits and an 8-bit stream count.
            int cilPos = -bw.Length;
            bw.SetBits(0, 8);
            bw.SetBits(this.ep_map_entries.Length, 8);

            int i = 0;
            foreach (EP_map_entries Em in this.ep_map_entries)
            {
                // Each header is 30 bits of stream fields, a 16-bit coarse count and an 18-bit
                // fine count (64 bits in all), plus a 4-byte address slot, so a header takes 12
                // bytes.
                Em.stream_PID_entries.Mux(bw);
                bw.SetBits(Em.ep_map_for_one_stream_PIDs.ep_coarses.Length, 16);
                bw.SetBits(Em.ep_map_for_one_stream_PIDs.ep_fine.Length, 18);
                // The slot name carries the entry's index. The second loop walks the same array
                // from index 0, so it fills slot i just before writing map i.
                bw.ReserveAddress("ep_map_entry" + i.ToString(), 4);
                ++i;
            }

            i = 0;
            foreach (EP_map_entries Em in this.ep_map_entries)
            {
                bw.WriteAddress("ep_map_entry" + i.ToString(), cilPos);
                Em.ep_map_for_one_stream_PIDs.Mux(bw);
                ++i;
            }
        }

        #endregion IMuxer

        //}}} 

        //{{{ Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EP_map()
            : base()
        {
            //{{{
            this._ep_map_entries = new EP_map_entries[0];
            //}}}
        }

        //}}} 
    }

    /// <summary>
    /// One stream of the map: its PID header and its coarse and fine point lists. The constructor
    /// creates both children so EP_map.Mux can dereference them without null checks.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class EP_map_entries : FilterablePropertyBase
    {
        //{{{ Fields

        #region UI_Attribute

        private Stream_PID_entries _stream_PID_entries;
        [PropertyOrder(10)]
        public Stream_PID_entries stream_PID_entries
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _stream_PID_entries; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _stream_PID_entries = value; }
        }

        private EP_map_for_one_stream_PID _ep_map_for_one_stream_PIDs;
        [PropertyOrder(20)]
        public EP_map_for_one_stream_PID ep_map_for_one_stream_PIDs
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _ep_map_for_one_stream_PIDs; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _ep_map_for_one_stream_PIDs = value; }
        }

        #endregion UI_Attribute

        //}}}

        //{{{ Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EP_map_entries()
            : base()
        {
            //{{{
            this._stream_PID_entries = new Stream_PID_entries();
            this._ep_map_for_one_stream_PIDs = new EP_map_for_one_stream_PID();
            //}}}
        }

        //}}} 
    }

    /// <summary>
    /// The stream header is written as 30 bits: a 16-bit PID, 10 zero bits and a 4-bit stream type.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class Stream_PID_entries : FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        //{{{ Fields

        #region UI_Attribute

        private UInt16 _stream_PID;
        [PropertyOrder(10)]
        public UInt16 stream_PID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _stream_PID; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _stream_PID = value; }
        }

        /// <summary>
        /// Every value here fits the 4-bit field Mux writes; epst7, the largest at 7, is well under
        /// 15.
        /// </summary>
        public enum EP_stream_type : int
        {
            [Description("1 (video type1)")]
            epst1 = 0x1,  // stream_PID: video type1
            [Description("3 (Primary audio)")]
            epst3 = 0x3,  // stream_PID: Primary audio
            [Description("4 (Secondary audio)")]
            epst4 = 0x4,  // stream_PID: Secondary audio
            [Description("6 (Presentation Graphics)")]
            epst6 = 0x6,  // stream_PID: Presentation Graphics
            [Description("7 (Interactive Graphics)")]
            epst7 = 0x7,  // stream_PID: Interactive Graphics
        }

        private EP_stream_type _ep_stream_type;
        [TypeConverter(typeof(EnumTypeConverter))]
        [PropertyOrder(20)]
        public EP_stream_type ep_stream_type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _ep_stream_type; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _ep_stream_type = value; }
        }
        #endregion UI_Attribute

        //}}}

        //{{{ Methods

        #region IMuxer

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            bw.SetBits(stream_PID, 16);
            bw.SetBits(0, 10);
            bw.SetBits((int)ep_stream_type, 4);
        }

        #endregion IMuxer

        //}}} 

        //{{{ Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Stream_PID_entries()
            : base()
        {
            //{{{
            this._ep_stream_type = EP_stream_type.epst1;
            //}}}
        }

        //}}} 
    }

    /// <summary>
    /// Writes all coarse records (8 bytes each) and then all fine records (4 bytes each), preceded
    /// by a 4-byte address slot that is patched at the boundary between the two lists.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class EP_map_for_one_stream_PID : FilterablePropertyBase, IMuxer
    {
        //{{{ Fields

        #region UI_Attribute

        private EP_coarse[] _ep_coarses;
        [TypeConverter(typeof(ArrayTypeConverter))]
        [PropertyOrder(10)]
        public EP_coarse[] ep_coarses
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _ep_coarses; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _ep_coarses = value; }
        }

        private EP_fine[] _ep_fine;
        [TypeConverter(typeof(ArrayTypeConverter))]
        [PropertyOrder(20)]
        public EP_fine[] ep_fine
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _ep_fine; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _ep_fine = value; }
        }

        #endregion UI_Attribute

        //}}}

        //{{{ Methods

        #region IMuxer

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            int cilPos = -bw.Length;
            // The slot name is fixed, not indexed. It is reserved and filled within this one call,
            // so when EP_map writes several streams each pair closes before the next stream
            // reserves the same name.
            bw.ReserveAddress("ep_finespn", 4);

            foreach (EP_coarse ec in this.ep_coarses)
            {
                ec.Mux(bw);
            }

            // Patched after the last coarse record; with no coarse records it is patched straight
            // after the slot itself.
            bw.WriteAddress("ep_finespn", cilPos);

            foreach (EP_fine ef in this.ep_fine)
            {
                ef.Mux(bw);
            }
        }

        #endregion IMuxer

        //}}} 

        //{{{ Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EP_map_for_one_stream_PID()
            : base()
        {
            //{{{
            this._ep_coarses = new EP_coarse[0];
            this._ep_fine = new EP_fine[0];

            //}}}
        }

        //}}} 
    }

    /// <summary>
    /// A coarse point packed into 64 bits: an 18-bit fine reference, a 14-bit PTS part and a 32-bit
    /// SPN.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class EP_coarse : FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        //{{{ Fields

        #region UI_Attribute

        private UInt32 _ref_to_EP_fine_id;
        [PropertyOrder(10)]
        public UInt32 ref_to_EP_fine_id
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _ref_to_EP_fine_id; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // 0x3FFFF (262143) is the largest 18-bit value, the width Mux writes; anything
                // larger throws instead of being stored.
                if (value > 0x3FFFF)
                {
                    throw new ArgumentOutOfRangeException(
                        "ref_to_EP_fine_id", "Value must fit in 18 bits.");
                }
                _ref_to_EP_fine_id = value;
            }
        }

        private UInt16 _PTS_EP_coarse;
        [PropertyOrder(20)]
        public UInt16 PTS_EP_coarse
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _PTS_EP_coarse; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // 0x3FFF (16383) is the 14-bit limit for the field Mux writes.
                if (value > 0x3FFF)
                {
                    throw new ArgumentOutOfRangeException(
                        "PTS_EP_coarse", "Value must fit in 14 bits.");
                }
                _PTS_EP_coarse = value;
            }
        }

        private UInt32 _SPN_EP_coarse;
        [PropertyOrder(30)]
        public UInt32 SPN_EP_coarse
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _SPN_EP_coarse; }
            // SPN_EP_coarse uses the full 32 bits Mux writes, so its setter needs no range check.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _SPN_EP_coarse = value; }
        }


        #endregion UI_Attribute

        //}}}

        //{{{ Methods

        #region IMuxer

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            bw.SetBits(this.ref_to_EP_fine_id, 18);
            bw.SetBits(this.PTS_EP_coarse, 14);
            bw.SetBits(this.SPN_EP_coarse, 32);
        }

        #endregion IMuxer

        //}}} 

        //{{{ Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EP_coarse()
            : base()
        {
            //{{{
            //}}}
        }

        //}}} 
    }


    /// <summary>
    /// A fine point packed into 32 bits: a 1-bit angle flag, a 3-bit offset, an 11-bit PTS part and
    /// a 17-bit SPN.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class EP_fine : FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        //{{{ Fields

        #region UI_Attribute

        private bool _is_angle_change_point;
        [PropertyOrder(10)]
        public bool is_angle_change_point
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _is_angle_change_point; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _is_angle_change_point = value; }
        }
        private byte _I_end_position_offset;
        [PropertyOrder(20)]
        public byte I_end_position_offset
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _I_end_position_offset; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The bound of 7 matches the 3 bits Mux writes. GetI_end_position_offset never
                // returns more than 7, so SetI_end_position_offset cannot trip this check.
                if (value > 7)
                {
                    throw new ArgumentOutOfRangeException(
                        "I_end_position_offset", "Value must fit in 3 bits.");
                }
                _I_end_position_offset = value;
            }
        }

        private UInt16 _PTS_EP_fine;
        [PropertyOrder(30)]
        public UInt16 PTS_EP_fine
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _PTS_EP_fine; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // 0x7FF (2047) is the 11-bit limit.
                if (value > 0x7FF)
                {
                    throw new ArgumentOutOfRangeException(
                        "PTS_EP_fine", "Value must fit in 11 bits.");
                }
                _PTS_EP_fine = value;
            }
        }

        private UInt32 _SPN_EP_fine;
        [PropertyOrder(40)]
        public UInt32 SPN_EP_fine
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _SPN_EP_fine; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // 0x1FFFF (131071) is the 17-bit limit.
                if (value > 0x1FFFF)
                {
                    throw new ArgumentOutOfRangeException(
                        "SPN_EP_fine", "Value must fit in 17 bits.");
                }
                _SPN_EP_fine = value;
            }
        }
        public Int64 SPN_real;

        #endregion UI_Attribute
        //}}}

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte GetI_end_position_offset(Int64 frameSize, UInt32 TS_recording_rate)
        {
            // Maps a byte count to a step from 1 to 7 using one of two threshold tables, chosen by
            // whether TS_recording_rate is at most 6000000. A count at or above the last threshold
            // gets 7, and 0 is never returned. For example, 153600 bytes gives 2 here, since it
            // lies between 131072 and 262144.
            if (TS_recording_rate <= 6000000)
            {
                if (frameSize < 131072) return 1;
                if (frameSize < 262144) return 2;
                if (frameSize < 393216) return 3;
                if (frameSize < 589824) return 4;
                if (frameSize < 917504) return 5;
                if (frameSize < 1310720) return 6;
            }
            else
            {
                // The higher-rate table, used when TS_recording_rate exceeds 6000000; the same
                // 153600 bytes gives 1 here because it is under 786432.
                if (frameSize < 786432) return 1;
                if (frameSize < 1572864) return 2;
                if (frameSize < 2359296) return 3;
                if (frameSize < 3145728) return 4;
                if (frameSize < 3932160) return 5;
                if (frameSize < 4718592) return 6;
            }
            return 7;

        }

        /// <summary>
        /// Turns an inclusive start-end range into a byte count before choosing the offset: start
        /// 100 and end 899 give 800, and 800 × 192 = 153600. The result goes through the
        /// range-checked setter.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetI_end_position_offset(Int64 start, Int64 end, uint TS_recording_rate)
        {
            this.I_end_position_offset = this.GetI_end_position_offset((end - start + 1) * 192, TS_recording_rate);
        }

        //{{{ Methods

        #region IMuxer

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            // The flag is written as a single bit, 1 for true and 0 for false.
            bw.SetBits(is_angle_change_point ? 1 : 0, 1);
            bw.SetBits(I_end_position_offset, 3);
            bw.SetBits(this.PTS_EP_fine, 11);
            bw.SetBits(this.SPN_EP_fine, 17);
        }

        #endregion IMuxer

        //}}} 

        //{{{ Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EP_fine()
            : base()
        {
            //{{{
            //}}}
        }

        //}}} 
    }

}
