/*
 * Simulates, tick by tick, how much data sits in a chain of decoder buffers for a video stream and
 * for IG and PG graphics streams, and writes an MPLS playlist as XML or as binary. Callers feed
 * payload into the first buffer with Add and then call Tick with a rising arrival clock. Each Tick
 * moves bits on to the next buffer at a fixed rate and removes frames by PTS, carrying fractional
 * bits in prevBits between calls. VideoBuffer chains TB1, MB1 and EB1 and can raise an underflow
 * event, while IGBuffer and PGBuffer chain TB3 into CB3 and spend decoding capacity on CB3.
 * MoviePlayListFileMPLS shares one XmlSerializer, and its Mux writes a header and then each
 * section after filling in that section's reserved start address.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.Collections.Specialized;

using Muxer.Utils;
using Muxer.ObjectEditorAttributes;


namespace Muxer.Buffers
{
    /// <summary>
    /// Three-stage video model: Add fills TB1, Tick drains TB1 into MB1 at Rx1 and MB1 into EB1 at
    /// Rbx1, and EB1 drops frames once their PTS is reached.
    /// </summary>
    public class VideoBuffer : StreamBuffer
    {
        /// <summary>
        /// Receives every Add; only frames of type 0 or 1 leaving it are passed to MB1.
        /// </summary>
        public TB4Buffer TB1;
        public B4Buffer MB1;
        /// <summary>
        /// Takes input from MB1 only while it holds less than EB1.SIZE * 8 bits; the constructor's
        /// 3,750,000 gives a limit of 30,000,000 bits.
        /// </summary>
        public B4Buffer EB1;
        /// <summary>
        /// Rate in bits per second from MB1 to EB1; Tick divides it by 27,000,000, so one arrival
        /// unit is 1/27,000,000 of a second.
        /// </summary>
        public double Rbx1;
        /// <summary>
        /// Rate in bits per second from TB1 to MB1, applied with a fractional carry kept in
        /// prevBits.
        /// </summary>
        public double Rx1;
        public int deltaForGone188;
        public int bytesGoneForTick;
        public int bitsGoneForTick;
        public int PTS_DTS_Diff;
        public long EB1OverflowTimePcr;
        public long EB1OverflowTimePcr2;
        /// <summary>
        /// Current arrival minus the arrival value reported by EB1.TickVideo, refreshed only on
        /// ticks where TickVideo returns true.
        /// </summary>
        public ulong wasInBuffers;
        /// <summary>
        /// Called with PID, the PTS of a frame gone from EB1 and PTSCurrent; Tick raises it only
        /// when a handler is set and SPNCount is above zero.
        /// </summary>
        public Muxer.Events.OnBufferUnderflow bufferUnderflow;
        /// <summary>
        /// Last PTS passed to bufferUnderflow, so the same frame is not reported on consecutive
        /// checks; it starts at zero and Clone does not copy it.
        /// </summary>
        private long prevBufferUnderPTS;

        /// <summary>
        /// Sets default rates and sizes; Tick reads Rbx1, Rx1 and the SIZE fields on every call, so
        /// callers can change them afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public VideoBuffer(int PID)
            : base (PID)
        {
            TB1 = new TB4Buffer();
            MB1 = new B4Buffer();
            EB1 = new B4Buffer();
            Rbx1 = 40000000;
            Rx1 = 48000000;
            PTS_DTS_Diff = -1;
            MB1.SIZE = 40000;
            EB1.SIZE = 3750000;
        }

        /// <summary>
        /// Only a frame start passes PES_data_size and PTSOut on to TB1; continuation data passes
        /// just its size and arrival.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(bool frameStart, int dataSize, int PES_data_size, long PTSOut, ulong currentArrival)
        {
            if (frameStart)
            {
                TB1.AddVideo(dataSize, PES_data_size, PTSOut, currentArrival);
            }
            else
            {
                TB1.AddVideo(dataSize, currentArrival);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: EB1 removes due frames, underflow is checked against what
        /// EB1 just dropped, MB1 feeds EB1, then TB1 feeds MB1, so bits taken from TB1 in this tick
        /// reach EB1 on a later tick at the earliest.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Tick(ulong currArrival, ulong PTS2, ulong SPNCount)
        {
            ulong deltaArrival = 0;

            // When the clock does not advance, deltaArrival stays 0 and no bits move between
            // buffers, though EB1 still removes frames by PTS.
            if (currArrival >= prevArrival)
            {
                deltaArrival = currArrival - prevArrival;
                if (PTS2 >= START_PTS)
                {
                    // Multiplying by 90/27000 divides arrival by 300; for example, an arrival of
                    // 27,000,000 becomes 90,000.
                    FirstSampleOUTTime = (currArrival * 90.0 / 27000.0) - (PTS2 - START_PTS);
                }
                PTSCurrent = (currArrival * 90.0 / 27000.0) - FirstSampleOUTTime + 131070.0;
                PTSCurrent = PTS2 - 54000000 + 131070;
            }
            else
            {
                prevArrival = currArrival;
            }
            prevArrival = currArrival;



            // EB1 remove
            ulong removeArrivalTime = 0;
            // EB1.arrivalGet is stamped only on ticks where TickVideo reports a removal.
            if (EB1.TickVideo(PTSCurrent, PTS2, out removeArrivalTime))
            {
                EB1.arrivalGet = currArrival;
                wasInBuffers = currArrival - removeArrivalTime;
            }

            // buffer underflow event

            if (bufferUnderflow != null && SPNCount > 0)
            {
                // Reports a PTS that EB1 lists as gone while MB1 still reports that PTS present
                // and TB1's OutPTS is not beyond it.
                for (int i = 0; i < EB1.GoneFrames.Length; i++)
                {
                    if (MB1.FramePresent(EB1.GoneFrames[i]) && TB1.OutPTS <= EB1.GoneFrames[i] && prevBufferUnderPTS != EB1.GoneFrames[i])
                    {
                        bufferUnderflow(PID, EB1.GoneFrames[i], PTSCurrent);
                        prevBufferUnderPTS = (long)EB1.GoneFrames[i];
                    }
                }
            }

            // MB1 add
            long addBits = (long)((Rbx1 / 27000000) * deltaArrival);
            // This step moves whole bits with no carry and is capped by EB1's free space; for
            // example, Rbx1 40,000,000 and deltaArrival 27,000 allow 40,000 bits, cut to 10,000 if
            // EB1 has only that much room.
            long spaceLeftInEB1 = (long)(EB1.SIZE * 8 - EB1.GetSize());
            if (spaceLeftInEB1 < 0)
            {
                spaceLeftInEB1 = 0;
            }

            // Stamps EB1 as empty before this tick's refill; the check at the end stamps it again
            // if it is still empty.
            if (EB1.GetSize() == 0)
            {
                EB1.emptyArrival = currArrival;
            }

            if (spaceLeftInEB1 > 0)
            {
                addBits = Math.Min(addBits, spaceLeftInEB1);

                long removeBits = 0;
                // Never takes more than MB1 holds, so removeBits is the smaller of the allowance
                // and MB1's content.
                if (MB1.GetSize() >= addBits)
                {
                    removeBits = addBits;
                }
                else
                {
                    removeBits = MB1.GetSize();
                }

                if (removeBits > 0)
                {
                    List<BFrame> mb2 = MB1.RemoveData((int)removeBits);
                    if (mb2.Count > 0)
                    {
                        MB1.arrivalGet = currArrival;
                    }

                    // Only type 0 frames go on into EB1; frames of other types leave MB1 and are
                    // not passed on.
                    for (int i = 0; i < mb2.Count; i++)
                    {
                        if (mb2[i].type == 0)
                        {
                            EB1.Add(mb2[i].size, mb2[i].PTSOut, mb2[i].type, mb2[i].addArrival);
                            EB1.arrivalSet = currArrival;
                        }
                    }
                }
            }

            // TB1 remove
            addBits = (long)(((Rx1 / 27000000.0) * deltaArrival) + prevBits);
            // Keeps the fraction lost in the cast for the next tick; for example, Rx1 48,000,000
            // with deltaArrival 100 gives 177.78 bits, so 177 move and 0.78 carries, and the next
            // tick gets 178.56, moving 178.
            prevBits = ((Rx1 / 27000000.0) * deltaArrival) + prevBits - addBits;
            long removeBits1 = 0;
            if (TB1.GetSize() >= addBits)
            {
                removeBits1 = addBits;
            }
            else
            {
                // When TB1 holds less than the allowance it is emptied and the carry dropped, so
                // idle time builds no credit.
                removeBits1 =  TB1.GetSize();
                prevBits = 0;
            }
            List<BFrame> tb1 = TB1.RemoveData((int)removeBits1);

            for (int i = 0; i < tb1.Count; i++)
            {
                // Frames of type 0 and 1 go into MB1; frames of any other type are discarded here.
                if (tb1[i].type == 0 || tb1[i].type == 1)
                {
                    MB1.Add(tb1[i].size, tb1[i].PTSOut, tb1[i].type, tb1[i].addArrival);
                    MB1.arrivalSet = currArrival;
                }
            }

            if (MB1.GetSize() == 0)
            {
                // The count is never reset on non-empty ticks, so MB1.emptyArrival is refreshed on
                // every seventh tick that ends with MB1 empty.
                MB1.emptyArrivalCount++;
            }
            if (MB1.GetSize() == 0 && MB1.emptyArrivalCount >= 7)
            {
                MB1.emptyArrival = currArrival;
                MB1.emptyArrivalCount = 0;
            }

            if (EB1.GetSize() == 0)
            {
                EB1.emptyArrival = currArrival;
            }
        }

        /// <summary>
        /// EB1 fill level as a whole percent using integer division; for example, 15,000,000 bits
        /// with SIZE 3,750,000 give 1,500,000,000 / 8 / 3,750,000 = 50.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public long GetMainBufferSize100()
        {
            return (EB1.GetSize() * 100 / 8 / EB1.SIZE);
        }

        /// <summary>
        /// The constructor sets defaults first, then timing state is copied and the three buffers
        /// are replaced by their Clone results; bufferUnderflow is not copied, so the copy raises
        /// no events until a handler is attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public VideoBuffer Clone()
        {
            VideoBuffer res = new VideoBuffer (PID);
            res.START_PTS = START_PTS;
            res.prevArrival = prevArrival;
            res.PTSCurrent = PTSCurrent;
            res.FirstSampleOUTTime = FirstSampleOUTTime;
            res.prevBits = prevBits;

            res.deltaForGone188 = deltaForGone188;
            res.Rbx1 = Rbx1;
            res.Rx1 = Rx1;
            res.bytesGoneForTick = bytesGoneForTick;
            res.bitsGoneForTick = bitsGoneForTick;
            res.PTS_DTS_Diff = PTS_DTS_Diff;
            res.EB1OverflowTimePcr = EB1OverflowTimePcr;
            res.EB1OverflowTimePcr2 = EB1OverflowTimePcr2;
            res.wasInBuffers = wasInBuffers;

            res.TB1 = TB1.Clone();
            res.MB1 = MB1.Clone();
            res.EB1 = EB1.Clone();

            return res;
        }
    }

    /// <summary>
    /// Graphics model: Add fills TB3, Tick moves type 0 data into CB3 at Rx3, and CB3.DecodedObject
    /// is worked down at Rd3, with unused capacity stored in remainedEB3.
    /// </summary>
    public class IGBuffer : StreamBuffer
    {
        public TB4Buffer TB3;
        public B4Buffer CB3;
        public double Rx3;
        /// <summary>
        /// Rate in bits per second at which DecodedObject is reduced each tick.
        /// </summary>
        public double Rd3;
        public double Rc3;
        public int BitsGoneEB3ForTick;
        public int bitsGoneForTick;
        /// <summary>
        /// Fraction of a bit left over by the decoding step, carried to the next tick separately
        /// from prevBits.
        /// </summary>
        private double prevBitsDec;
        /// <summary>
        /// Decoding capacity that a tick could not use; it is spent on DecodedObject after
        /// CB3.TickIG and may carry over several ticks.
        /// </summary>
        public double remainedEB3;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IGBuffer(int PID)
            : base (PID)
        {
            TB3 = new TB4Buffer();
            CB3 = new B4Buffer();
            Rx3 = 48000000;
            Rd3 = 64000000;
            Rc3 = 128000000;
            // CB3 holds 1,048,576; PGBuffer sets the same value.
            CB3.SIZE = 1 * 1024 * 1024;
        }

        /// <summary>
        /// segmentID goes with both frame starts and continuations; type 0 frames leaving TB3 carry
        /// it into CB3.AddIG.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(bool frameStart, int dataSize, int PES_data_size, long PTSOut, byte segmentID)
        {
            if (frameStart)
            {
                TB3.AddIG(dataSize, PES_data_size, PTSOut, segmentID);
            }
            else
            {
                TB3.AddIG(dataSize, segmentID);
            }
        }

        /// <summary>
        /// Order per tick: decoding allowance on CB3, then CB3.TickIG with PTSCurrent, then stored
        /// capacity, then TB3 into CB3.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Tick(ulong currArrival, ulong PTS2, ulong SPNCount)
        {
            ulong deltaArrival = 0;

            // Unlike VideoBuffer, PTSCurrent is refreshed only when the clock advances, and it is
            // PTS2 relative to START_PTS plus 131070 rather than derived from arrival.
            if (currArrival > prevArrival)
            {
                deltaArrival = currArrival - prevArrival;
                if (PTS2 >= START_PTS)
                {
                    FirstSampleOUTTime = (currArrival * 90.0 / 27000.0) - (PTS2 - START_PTS);
                }
                PTSCurrent = (PTS2 - START_PTS) + 131070;
            }
            else
            {
                prevArrival = currArrival;
            }
            prevArrival = currArrival;


            double addBits2 = 0;
            long addBits = 0;
            long removeBits1 = 0;

            // CB3 remove (decoding)

            if (CB3.DecodedObject > 0)
            {
                // For example, Rd3 64,000,000 and deltaArrival 1,000 give 2,370.37 bits, so 2,370
                // are removed and 0.37 carries in prevBitsDec.
                addBits2 = ((Rd3 / 27000000.0) * deltaArrival) + prevBitsDec;
                addBits = (long)addBits2;
                prevBitsDec = addBits2 - addBits;
                if (CB3.DecodedObject >= addBits)
                {
                    removeBits1 = addBits;
                }
                else
                {
                    removeBits1 = CB3.DecodedObject;
                    prevBits = 0;
                }
                // Stores the allowance DecodedObject could not absorb; when DecodedObject covered
                // it, only the fraction is stored.
                remainedEB3 += addBits2 - removeBits1;

                CB3.DecodedObject -= removeBits1;
            }

            // CB3 remove frames
            CB3.TickIG(PTSCurrent);

            // Spends stored capacity on whatever DecodedObject holds after TickIG: either the
            // store is cleared, dropping its fraction in the cast, or DecodedObject reaches 0 and
            // the rest stays stored.
            if (remainedEB3 > 0 && CB3.DecodedObject > 0)
            {
                if (CB3.DecodedObject >= remainedEB3)
                {
                    CB3.DecodedObject -= (long)remainedEB3;
                    remainedEB3 = 0;
                }
                else
                {
                    remainedEB3 -= CB3.DecodedObject;
                    CB3.DecodedObject = 0;
                }
            }

            // TB3 remove (individual)

            addBits2 = ((Rx3 / 27000000.0) * deltaArrival) + prevBits;
            addBits = (long)addBits2;
            // Same carry scheme as VideoBuffer's TB1 step, at Rx3.
            prevBits = ((Rx3 / 27000000.0) * deltaArrival) + prevBits - addBits;
            removeBits1 = 0;
            if (TB3.GetSize() >= addBits)
            {
                removeBits1 = addBits;
            }
            else
            {
                removeBits1 = TB3.GetSize();
                prevBits = 0;
            }

            // Only type 0 frames returned from TB3 are added to CB3, together with their
            // segmentID.
            List<BFrame> tb3 = TB3.RemoveDataIG((int)removeBits1);

            for (int i = 0; i < tb3.Count; i++)
            {
                if (tb3[i].type == 0)
                {
                    CB3.AddIG(tb3[i].size, tb3[i].PTSOut, tb3[i].type, tb3[i].segmentID);
                }
            }
        }
    }

    /// <summary>
    /// Runs the IGBuffer pipeline unchanged, with Rd3 doubled to 128,000,000 and Rc3 to
    /// 256,000,000; CB3.SIZE and Rx3 keep the base values.
    /// </summary>
    public class PGBuffer : IGBuffer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PGBuffer(int PID)
            : base(PID)
        {
            CB3.SIZE = 1 * 1024 * 1024;
            Rx3 = 48000000;
            Rd3 = 128000000;
            Rc3 = 256000000;
        }
    }
}

namespace Muxer.Playlist
{
    /// <summary>
    /// Playlist model that round-trips through XML and is written in binary by Mux; its
    /// PropertyOrder numbers follow the order in which Mux writes the sections.
    /// </summary>
    [TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLS : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        /// <summary>
        /// Builds the shared serializer once, so LoadFromXML and SaveToXML do not create one on
        /// each call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static MoviePlayListFileMPLS()
        {
            xmlSerializer = new XmlSerializer(typeof(MoviePlayListFileMPLS));
        }

        /// <summary>
        /// Every section starts non-null, so Mux can run on a new instance without further setup.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MoviePlayListFileMPLS()
        {
            type_indicatorField = "MPLS";
            version_numberField = "0300";
            m_appInfoPlayList = new MoviePlayListFileMPLSAppInfoPlayList();
            m_playList = new MoviePlayListFileMPLSPlayList();
            m_playListMark = new MoviePlayListFileMPLSPlayListMark();
            m_extensionData = new MoviePlayListFileMPLSExtensionData();
        }

        private string type_indicatorField;

        private string version_numberField;

        private MoviePlayListFileMPLSAppInfoPlayList m_appInfoPlayList;

        private MoviePlayListFileMPLSPlayList m_playList;

        private MoviePlayListFileMPLSPlayListMark m_playListMark;

        private MoviePlayListFileMPLSExtensionData m_extensionData;

        private uint _file_index;
        /// <summary>
        /// Mux does not write this value; it exists only on the object and in its XML form.
        /// </summary>
        [PropertyOrder(0)]
        public uint file_index
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this._file_index;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this._file_index = value;
            }
        }

        /// <summary>
        /// Has no setter, so XmlSerializer leaves it out of the XML and a loaded object keeps the
        /// constructor's "MPLS".
        /// </summary>
        [PropertyOrder(10)]
        public string type_indicator
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.type_indicatorField;
            }
        }

        /// <summary>
        /// Mux writes this string as ASCII right after type_indicator; the editor offers only the
        /// converter's two values, but the setter and XML loading accept any string.
        /// </summary>
        [TypeConverter(typeof(MoviePlayListFileMPLS.VersionNumberTypeConverter))]
        [PropertyOrder(20)]
        public string version_number
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.version_numberField;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.version_numberField = value;
            }
        }

        [PropertyOrder(30)]
        public MoviePlayListFileMPLSAppInfoPlayList AppInfoPlayList
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.m_appInfoPlayList;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.m_appInfoPlayList = value;
            }
        }

        [PropertyOrder(40)]
        public MoviePlayListFileMPLSPlayList PlayList
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.m_playList;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.m_playList = value;
            }
        }

        [PropertyOrder(50)]
        public MoviePlayListFileMPLSPlayListMark PlayListMark
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.m_playListMark;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.m_playListMark = value;
            }
        }

        [PropertyOrder(60)]
        public MoviePlayListFileMPLSExtensionData ExtensionData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.m_extensionData;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.m_extensionData = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MoviePlayListFileMPLS LoadFromXML(string fileName)
        {
            XmlTextReader xmlReader = new XmlTextReader(fileName);
            // With no resolver, the reader does not fetch external DTDs or entities named in the
            // file.
            xmlReader.XmlResolver = null;
            MoviePlayListFileMPLS movieObject = (MoviePlayListFileMPLS)xmlSerializer.Deserialize(xmlReader);
            xmlReader.Close();
            return movieObject;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveToXML(string fileName)
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;
            xmlSettings.IndentChars = " ";
            // Encoding.Unicode writes UTF-16 little-endian, with one space per indent level.
            xmlSettings.Encoding = System.Text.Encoding.Unicode;
            XmlWriter writer = XmlWriter.Create(fileName, xmlSettings);
            xmlSerializer.Serialize(writer, this);
            writer.Close();
        }

        /// <summary>
        /// The three start addresses are reserved before any section exists, and each is filled in
        /// just before its section is written; moving a section or its WriteAddress call changes
        /// which offset lands in the header.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            bw.WriteASCIIString(type_indicator);
            bw.WriteASCIIString(version_number);
            bw.ReserveAddress("PlayList_start_address", 4);
            bw.ReserveAddress("PlayListMark_start_address", 4);
            bw.ReserveAddress("ExtensionData_start_address", 4);

            // Twenty zero bytes separate the address slots from AppInfoPlayList.
            bw.FillByByte(0, 20);

            AppInfoPlayList.Mux(bw);

            bw.WriteAddress("PlayList_start_address");
            PlayList.Mux(bw);

            bw.WriteAddress("PlayListMark_start_address");
            PlayListMark.Mux(bw);


            // Without extension data, both the section and its address write are skipped, so the
            // slot keeps whatever ReserveAddress put there.
            if (ExtensionData.Present())
            {
                // The sync runs only when there is one SS table per PlayItem, so index i refers to
                // the same item on both sides; the arrays only grow, and extra SS entries are
                // kept.
                if (ExtensionData.PresentSS() && ExtensionData.STNTable.Length == PlayList.Loop_PlayItem.Length)
                {
                    for (int i = 0; i < PlayList.Loop_PlayItem.Length; i++)
                    {
                        // Each PG and IG stream in a PlayItem has one SS entry, added when missing,
                        // which carries over that stream's offset_sequence_id_ref in the same order.
                        for (int j = 0; j < PlayList.Loop_PlayItem[i].STN_table.Loop_PG_textST_stream.Length; j++)
                        {
                            PG_stream_entry_SS[] pgs = ExtensionData.STNTable[i].Loop_PG_stream;
                            if (pgs.Length <= j)
                            {
                                Array.Resize(ref pgs, j + 1);
                                pgs[j] = new PG_stream_entry_SS();
                            }
                            pgs[j].PG_offset_sequence_id_ref = PlayList.Loop_PlayItem[i].STN_table.Loop_PG_textST_stream[j].offset_sequence_id_ref;
                            ExtensionData.STNTable[i].Loop_PG_stream = pgs;
                        }
                        for (int j = 0; j < PlayList.Loop_PlayItem[i].STN_table.Loop_IG_stream.Length; j++)
                        {
                            IG_stream_entry_SS[] igs = ExtensionData.STNTable[i].Loop_IG_stream;
                            if (igs.Length <= j)
                            {
                                Array.Resize(ref igs, j + 1);
                                igs[j] = new IG_stream_entry_SS();
                            }
                            igs[j].IG_offset_sequence_id_ref = PlayList.Loop_PlayItem[i].STN_table.Loop_IG_stream[j].offset_sequence_id_ref;
                            ExtensionData.STNTable[i].Loop_IG_stream = igs;
                        }
                    }
                }

                bw.WriteAddress("ExtensionData_start_address");
                ExtensionData.Mux(bw);
            }


        }

        /// <summary>
        /// The whole playlist is built in a MyBitWriter before anything is written to fileName.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MuxToFile(string fileName)
        {
            MyBitWriter mw = new MyBitWriter();
            Mux(mw);
            mw.WriteToFile(fileName);
        }
        
        /// <summary>
        /// Created in the static constructor and shared by every instance.
        /// </summary>
        private static XmlSerializer xmlSerializer;

        /// <summary>
        /// Makes the version_number editor a closed list of "0200" and "0300".
        /// </summary>
        class VersionNumberTypeConverter : StringConverter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                return new StandardValuesCollection(
                    new StringCollection() { "0200", "0300" });
            }
        }
    }

    /// <summary>
    /// Holds the AppInfoPlayList fields and writes them as a length-prefixed block.
    /// </summary>
    [TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSAppInfoPlayList : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        private MoviePlayListFileMPLSAppInfoPlayList.PlayListPlaybackType playList_playback_typeField;

        private ushort m_playback_count;

        private MoviePlayListFileMPLSAppInfoPlayListUO_mask_table uO_mask_tableField;

        private bool playList_random_access_flagField;

        private bool audio_mix_app_flagField;

        private bool lossless_may_bypass_mixer_flagField;

        /// <summary>
        /// Defaults to sequential playback with a new UO mask table, so Mux works without further
        /// setup.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MoviePlayListFileMPLSAppInfoPlayList()
        {
            playList_playback_typeField = PlayListPlaybackType.sequential;
            uO_mask_tableField = new MoviePlayListFileMPLSAppInfoPlayListUO_mask_table();
        }

        [TypeConverter(typeof(Muxer.ObjectEditorAttributes.EnumTypeConverter))]
        [PropertyOrder(10)]
        public MoviePlayListFileMPLSAppInfoPlayList.PlayListPlaybackType PlayList_playback_type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.playList_playback_typeField;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.playList_playback_typeField = value;
            }
        }

        /// <summary>
        /// Mux writes this count only for random or shuffle playback; for sequential it writes two
        /// zero bytes, and the stored value is ignored.
        /// </summary>
        [DynamicPropertyFilter("PlayList_playback_type", "random,shuffle")]
        [PropertyOrder(20)]
        public ushort playback_count
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.m_playback_count;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.m_playback_count = value;
            }
        }

        [PropertyOrder(20)]
        public MoviePlayListFileMPLSAppInfoPlayListUO_mask_table UO_mask_table
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.uO_mask_tableField;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.uO_mask_tableField = value;
            }
        }

        [PropertyOrder(30)]
        public bool PlayList_random_access_flag
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.playList_random_access_flagField;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.playList_random_access_flagField = value;
            }
        }

        [PropertyOrder(40)]
        public bool audio_mix_app_flag
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.audio_mix_app_flagField;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.audio_mix_app_flagField = value;
            }
        }

        [PropertyOrder(50)]
        public bool lossless_may_bypass_mixer_flag
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.lossless_may_bypass_mixer_flagField;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.lossless_may_bypass_mixer_flagField = value;
            }
        }

        /// <summary>
        /// After the 4-byte length slot come one zero byte, the 8-bit playback type, the 16-bit
        /// count or zero, the UO mask table, then three flag bits and 13 zero bits that fill
        /// exactly two bytes; WriteSize then stores the block length in the slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            bw.ReserveSize("AppInfoPlayList", 4);

            bw.FillByByte(0, 1);

            bw.SetBits((int)PlayList_playback_type, 8);

            if (PlayList_playback_type == PlayListPlaybackType.random || PlayList_playback_type == PlayListPlaybackType.shuffle)
            {
                bw.SetBits(playback_count, 16);
            }
            else
            {
                bw.FillByByte(0, 2);
            }

            UO_mask_table.Mux(bw);

            bw.SetBits(PlayList_random_access_flag ? 1 : 0, 1);
            bw.SetBits(audio_mix_app_flag ? 1 : 0, 1);
            bw.SetBits(lossless_may_bypass_mixer_flag ? 1 : 0, 1);
            bw.SetBits(0, 13);

            bw.WriteSize("AppInfoPlayList");
        }

        /// <summary>
        /// Each value is written as its number in 8 bits, and its Description pairs that same
        /// number with a name.
        /// </summary>
        public enum PlayListPlaybackType
        {
            [Description("1 (Sequential)")]
            sequential = 1,

            [Description("2 (Random)")]
            random = 2,

            [Description("3 (Shuffle)")]
            shuffle = 3,
        }
    }
}
