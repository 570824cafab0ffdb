/*
 * Indexes an AC-3 elementary stream, which may also carry E-AC-3 dependent frames, by walking its
 * sync frames one at a time. The constructor opens the input. CreateMaps chooses output names and
 * opens the optional binary .mom and text _mom.txt outputs, then hands them to
 * audio_sequence.Load. Load parses each frame header, checks it against the first and previous
 * headers, derives a timestamp and writes one record per frame. CreateMaps then looks for errors,
 * closes or deletes the outputs and writes a .mes summary from the first headers. CreateMaps
 * closes the input, so it can run only once per instance.
 */
using System;
using System.IO;
using Muxer.Utils;

namespace Muxer.Mom
{
    /// <summary>
    /// Map builder for one AC-3 file; the stream opened in the constructor is consumed and closed
    /// by CreateMaps.
    /// </summary>
    public class Ac3 : MediaFile
    {
        /// <summary>
        /// Input opened for reading with a 64 KiB buffer; Load closes it in its finally block.
        /// </summary>
        protected BufferedStream InFile;
        public audio_sequence sequence;
        public Ac3(string FileName)
            : base(FileName)
        {
            InFile = new BufferedStream(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read), 65536);
        }
        /// <summary>
        /// Progress range in whole MiB, matching the pos &gt;&gt; 20 values Load reports; a file
        /// under 1 MiB gives 0.
        /// </summary>
        public override int MaxProgress()
        {
            return (int)(InFile.Length >> 20);
        }
        /// <summary>
        /// Adapter passed to audio_sequence so its reports reach this object's progress handler;
        /// abort stays false when no handler is attached.
        /// </summary>
        void OnProgress(int value, out bool abort, ErrorWarningList ewl)
        {
            abort = false;
            if (progress != null)
                progress(value, out abort, ewl);
        }
        /// <summary>
        /// Runs the whole pipeline. It parses the stream, closes the outputs and deletes them if
        /// any error entry is found, then writes the .mes summary; the error is rethrown as an
        /// exception only inside the Mes branch.
        /// </summary>
        public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
        {
            string FullFileName = FileName;
            if (UseMESManager)
            {
                if (MESManagerDir != null)
                    MESManager.MESManager.TempDir = MESManagerDir;

                // With the MES manager, outputs are placed under TempDir in a subdirectory named
                // by the first two characters of the file-name hash, so the hash must be at least
                // two characters long.
                string FileHash = MESManager.MESManager.GetHashFileName(FileName);
                string _FileHash = FileHash.Substring(0, 2);
                Directory.CreateDirectory(MESManager.MESManager.TempDir + MESManager.MESManager.sMesGuiPath + _FileHash);
                FullFileName = MESManager.MESManager.TempDir + MESManager.MESManager.sMesGuiPath + _FileHash + MESManager.MESManager.sMesGuiPath + FileHash;
            }
            // The sequence must be created and wired to OnProgress before Load, because Load
            // reports through this delegate.
            sequence = new audio_sequence();
            sequence.progress = OnProgress;
            var momfs = (FileStream)null;
            var mombw = (BinaryWriter)null;
            var momtxtfs = (FileStream)null;
            var momtxtsw = (StreamWriter)null;
            if (options.OutputFilesOptions.Mom)
            {
                momfs = new FileStream(FullFileName + ".mom", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
                mombw = new BinaryWriter(new BufferedStream(momfs, 65536));
                // Seven-character signature at the start of the .mom file; each char is written
                // through the writer's encoding, one byte per ASCII character, ahead of the
                // 25-byte frame records Load appends.
                mombw.Write((char)'m'); mombw.Write((char)'o'); mombw.Write((char)'m');
                mombw.Write((char)'0'); mombw.Write((char)'2'); mombw.Write((char)'0'); mombw.Write((char)'0');
            }
            if (options.OutputFilesOptions.MomTxt)
            {
                momtxtfs = new FileStream(FullFileName + "_mom.txt", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
                momtxtsw = new StreamWriter(new BufferedStream(momtxtfs, 65536));
                // Column header for the per-frame text lines Load writes: the type flag, size,
                // offset, then the timestamp in decimal and hex, given twice.
                momtxtsw.WriteLine("Mux block  Size      Offset of start       TBN     PTS        lusec       DTS        lusec ");
            }
            sequence.Load(InFile, mombw, momtxtsw, options, FileName);
            InFile.Close();
            // Load replaces its list after each progress report, so this list holds only entries
            // added after the last report, including any exception caught in Load.
            ErrorWarningList ewl = sequence.GetErrorWarning();
            bool error = false;
            string error_msg = "";
            // Only the first Error-type entry is kept; its text becomes the exception message
            // thrown after the .mes is written.
            for (int i = 0; i < ewl.Values.Count; i++)
                if (ewl.Values[i].Type == ErrorWarningInformation.Error)
                {
                    error = true;
                    error_msg = ewl.Values[i].GetText();
                    break;
                }
            if (options.OutputFilesOptions.Mom)
            {
                // The BinaryWriter is closed first so its buffered bytes are flushed to momfs; the
                // file must be closed before File.Delete can remove it.
                mombw.Close();
                momfs.Close();
                if (error)
                    File.Delete(FullFileName + ".mom");
            }
            if (options.OutputFilesOptions.MomTxt)
            {
                momtxtsw.Close();
                momtxtfs.Close();
                if (error)
                    File.Delete(FullFileName + "_mom.txt");
            }
            // firstEC3Header is non-null only if Load met an E-AC-3 frame, which selects the eac3
            // layout; the base fields then come from the first AC-3 frame.
            if (options.OutputFilesOptions.Mes)
            {
                using (StreamWriter sw = new StreamWriter(FullFileName + "_mom.mes"))
                {
                    sw.WriteLine("[mes file]");
                    sw.WriteLine("rev v1.8.4.2");
                    if (sequence.firstEC3Header != null)
                    {
                        sw.WriteLine("eac3\t//bitstream format");
                    }
                    else
                    {
                        sw.WriteLine("AC3\t//bitstream format");
                    }
                    sw.WriteLine("mom\t//sync word");
                    sw.WriteLine("Stream[0x1]");
                    sw.WriteLine("blocks = " + sequence.blocks_count.ToString());
                    sw.WriteLine("access_units = " + sequence.units_count.ToString());
                    sw.WriteLine("coding_properties[i]");
                    sw.WriteLine("{");
                    if (sequence.firstEC3Header != null)
                    {
                        sw.WriteLine("  fscod = " + sequence.firstEC3Header.fscod.ToString());
                        sw.WriteLine("  frmsiz = " + sequence.firstEC3Header.frmsiz.ToString());
                        sw.WriteLine("  //framesize = " + sequence.firstEC3Header.FrameSize.ToString());
                        sw.WriteLine("  bsid = " + sequence.firstEC3Header.bsid.ToString());
                        sw.WriteLine("  acmod = " + sequence.firstEC3Header.acmod.ToString());
                        sw.WriteLine("  base_acmod = " + sequence.firstAC3Header.AcMode.ToString());
                        sw.WriteLine("  base_frmsiz = " + sequence.firstAC3Header.FrameSizeCode.ToString());
                        // The halved frame size code is written because consecutive code pairs
                        // share one rate in BitRateCodes, e.g. codes 28 and 29 both give 448.
                        sw.WriteLine("  //base_bitrate = " + (sequence.firstAC3Header.FrameSizeCode >> 1).ToString());
                        sw.WriteLine("  base_bsid = " + sequence.firstAC3Header.BsId.ToString());
                        sw.WriteLine("  base_substreamid = " + sequence.firstAC3Header.BsMode.ToString());
                        sw.WriteLine("  base_acmod = " + sequence.firstAC3Header.AcMode.ToString());
                        sw.WriteLine("  base_lfon = " + (sequence.firstAC3Header.Lfe == 0 ? "false" : "true"));
                        if (sequence.firstAC3Header.langCodePresent != 0)
                            sw.WriteLine("  base_LangCod = " + sequence.firstAC3Header.langCode.ToString());
                        sw.WriteLine("  base_fscod = " + sequence.firstEC3Header.fscod.ToString());
                        sw.WriteLine("  AC3fscod = " + sequence.firstAC3Header.FsCode.ToString());
                    }
                    else
                    {
                        sw.WriteLine("  fscod = " + sequence.firstAC3Header.FsCode.ToString());
                        sw.WriteLine("  frmsizecod = " + sequence.firstAC3Header.FrameSizeCode.ToString());
                        sw.WriteLine("  //bitrate = " + ((sequence.firstAC3Header.FrameSizeCode >> 1).ToString()));
                        sw.WriteLine("  bsid = " + sequence.firstAC3Header.BsId.ToString());
                        sw.WriteLine("  bsmod = " + sequence.firstAC3Header.BsMode.ToString());
                        sw.WriteLine("  acmod = " + sequence.firstAC3Header.AcMode.ToString());
                        sw.WriteLine("  lfeon = " + (sequence.firstAC3Header.Lfe == 0 ? "false" : "true"));
                        if (sequence.firstAC3Header.langCodePresent != 0)
                            sw.WriteLine("  LangCod = " + sequence.firstAC3Header.langCode.ToString());
                        sw.WriteLine("  AC3fscod = " + sequence.firstAC3Header.FsCode.ToString());
                    }
                    // duration is the span of all base frames counted by Load, e.g. 1000 frames at
                    // 48 kHz give 32 seconds.
                    sw.WriteLine("  duration = " + TimeSpanConverter.ToString(sequence.duration));
                    sw.WriteLine("}");
                    sw.WriteLine("  //littleEndian = " + sequence.firstAC3Header.LittleEndian.ToString());
                    sw.Close();
                    // The throw occurs inside the using block, so the writer is disposed before
                    // the exception leaves.
                    if (error)
                    {
                        File.Delete(FullFileName + "_mom.mes");
                        throw new Exception(error_msg);
                    }
                }
            }
        }
        /// <summary>
        /// Per-stream parse state. Load fills it, and CreateMaps then reads the counters, first
        /// headers and duration.
        /// </summary>
        public class audio_sequence
        {
            /// <summary>
            /// Load hands this list to each progress callback and then swaps in a fresh one, so
            /// entries are delivered once.
            /// </summary>
            protected ErrorWarningList ewl = new ErrorWarningList();
            public OnProgressDelegate progress;
            public TimeSpan duration;
            /// <summary>
            /// blocks_count counts AC-3 base frames, each of which advances the timestamp;
            /// units_count counts every frame, including E-AC-3 dependent frames that share their
            /// base frame's timestamp.
            /// </summary>
            public long units_count, blocks_count;
            public AC3Header firstAC3Header = new AC3Header();
            /// <summary>
            /// Stays null until the first E-AC-3 frame, and CreateMaps uses that to choose the .mes
            /// format.
            /// </summary>
            public Ec3.audio_sequence.EC3Header firstEC3Header;
            /// <summary>
            /// Header of the last AC-3 frame, compared with each new one to report changes in bsid,
            /// fscod, frmsizecod or acmod.
            /// </summary>
            public AC3Header prevAC3Header = new AC3Header();
            public bool first_frame_data_set = false;
            /// <summary>
            /// The multiplier is 1536 samples per AC-3 frame times a 90 kHz clock; the divisor is
            /// set to the sample rate from the first frame's fscod, so each frame at 48 kHz adds
            /// 2880 ticks.
            /// </summary>
            long FrameRateMultiplier = 138240000, FrameRateDivisor = 1;
            long first_frame_order_length;
            public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);
            public ErrorWarningList GetErrorWarning()
            {
                return ewl;
            }
            public static int MaxProgress(BitStreamReader bsr)
            {
                return (int)(bsr.Length >> 20);
            }
            /// <summary>
            /// The timestamp is computed from the full product, so integer division does not
            /// accumulate drift. At 44.1 kHz frame 1 gives 3134 + 131070, frame 2 gives 6269 +
            /// 131070; the offset is removed again when duration is computed.
            /// </summary>
            ulong CalculateTS(long frame_order)
            {
                return (ulong)((frame_order - first_frame_order_length) * FrameRateMultiplier / FrameRateDivisor + 131070);
            }
            public class AC3Header
            {
                public int Sync, CRC;
                public byte FsCode, FrameSizeCode, BsId, BsMode, AcMode;
                public byte CMixLev, SurMixLev, DSurMode, Lfe;
                public byte langCodePresent, langCode;
                public int FrameSize;
                public int LittleEndian;
                /// <summary>
                /// Copies this header into the argument; the receiver is the source, not the
                /// target.
                /// </summary>
                public void Clone(AC3Header value)
                {
                    value.Sync = Sync;
                    value.CRC = CRC;
                    value.FsCode = FsCode;
                    value.FrameSizeCode = FrameSizeCode;
                    value.BsId = BsId;
                    value.BsMode = BsMode;
                    value.AcMode = AcMode;
                    value.CMixLev = CMixLev;
                    value.SurMixLev = SurMixLev;
                    value.DSurMode = DSurMode;
                    value.Lfe = Lfe;
                    value.FrameSize = FrameSize;
                    value.langCodePresent = langCodePresent;
                    value.langCode = langCode;
                    value.LittleEndian = LittleEndian;
                }
            }
            /// <summary>
            /// Parses the AC-3 bitstream information fields in order and derives FrameSize in
            /// bytes. A byte-swapped sync word marks the frame LittleEndian and swaps the caller's
            /// buffer in place, pair by pair.
            /// </summary>
            public static AC3Header GetAC3Info(byte[] Buffer)
            {
                AC3Header ai = new AC3Header();
                if (Buffer[0] == 0x77 && Buffer[1] == 0x0B)
                {
                    ai.LittleEndian = 1;
                    for (int i = 0; i < Buffer.Length / 2; i++)
                    {
                        byte temp = Buffer[i * 2];
                        Buffer[i * 2] = Buffer[i * 2 + 1];
                        Buffer[i * 2 + 1] = temp;
                    }
                }
                BitArrayReader bsr = new BitArrayReader(Buffer);
                ai.Sync = (int)bsr.GetBits(16);
                // After the optional swap the first 16 bits must be a sync word; otherwise the
                // data is not at a frame start.
                if (ai.Sync != 0x0B77 && ai.Sync != 0x770B)
                    throw new IncorrectValueException(GuiTitles.ElementaryStream, GuiMessages.InvalidHeader + ai.Sync.ToString(GuiMessages.AsHexadecimalNumber));
                ai.CRC = (int)bsr.GetBits(16);
                ai.FsCode = (byte)bsr.GetBits(2);
                // fscod 3 is rejected here, so the frame size switch below always finds a table.
                if (ai.FsCode > 2)
                    throw new IncorrectValueException("fscod", (object)ai.FsCode);
                ai.FrameSizeCode = (byte)bsr.GetBits(6);
                ai.BsId = (byte)bsr.GetBits(5);
                ai.BsMode = (byte)bsr.GetBits(3);
                ai.AcMode = (byte)bsr.GetBits(3);
                // Optional fields depend on acmod. cmixlev is read for acmod 3, 5 and 7, surmixlev
                // for 4 to 7, and dsurmod only for 2; skipping one would shift every later field.
                if ((ai.AcMode & 0x01) != 0 && ai.AcMode != 0x1)
                    ai.CMixLev = (byte)bsr.GetBits(2);
                if ((ai.AcMode & 0x04) != 0)
                    ai.SurMixLev = (byte)bsr.GetBits(2);
                if (ai.AcMode == 0x02)
                    ai.DSurMode = (byte)bsr.GetBits(2);
                ai.Lfe = (byte)bsr.GetBits(1);
                // The 5-bit field and the optional 8-bit field behind a 1-bit flag are skipped
                // only to reach the language code.
                bsr.GetBits(5);
                if ((byte)bsr.GetBits(1) != 0)
                    bsr.GetBits(8);
                ai.langCodePresent = (byte)bsr.GetBits(1);
                if (ai.langCodePresent != 0)
                    ai.langCode = (byte)bsr.GetBits(8);
                // Table entries are 16-bit words, hence the doubling, e.g. code 28 at 48 kHz gives
                // 768 × 2 = 1536 bytes; the tables have 38 entries, so a code from 38 to 63 makes
                // the lookup throw.
                switch (ai.FsCode)
                {
                    case 0: ai.FrameSize = FrameSize48Khz[ai.FrameSizeCode] * 2; break;
                    case 1: ai.FrameSize = FrameSize441Khz[ai.FrameSizeCode] * 2; break;
                    case 2: ai.FrameSize = FrameSize32Khz[ai.FrameSizeCode] * 2; break;
                }
                bsr = null;
                return ai;
            }
            /// <summary>
            /// Bit rate in kbit/s indexed by frame size code, with each rate listed twice.
            /// </summary>
            public static int[] BitRateCodes = {32, 32, 40, 40, 48, 48, 56, 56, 64, 64,
									   80, 80, 96, 96, 112, 112, 128, 128, 
									   160, 160, 192, 192, 224, 224, 256, 256,
									   320, 320, 384, 384, 448, 448, 512, 512,
									   576, 576, 640, 640};
            public static int[] SampleRateCodes = {48000, 44100, 32000, 48000};
            public static string[] ChannelsCodes = { "0", "1/0", "2/0", "3/0", "2/1", "3/1", "2/2", "3/2" };
            /// <summary>
            /// Full-bandwidth channel count per acmod; acmod 0 counts as 2.
            /// </summary>
            public static int[] ChannelsNumber = { 2, 1, 2, 3, 3, 4, 4, 5 };
            public static string[] ChannelsOrderCodes = {"(L R)", 
                                                        "(C)", 
                                                        "(L R)", 
                                                        "(L C R)", 
                                                        "(L C R S)", 
                                                        "(L C R SL SR)", 
                                                        "(L R SL SR)", 
                                                        "(L C R SL SR)"};
            public static string[] BsModeCodes = {"Complete Main", 
                                                 "Music and Effects", 
                                                 "Visually Impaired", 
                                                 "Hearing Impaired",
                                                 "Dialogue", 
                                                 "Commentary", 
                                                 "Emergency", 
                                                 "Voice over"};
            public static int[] FrameSize32Khz = {96, 96, 120, 120, 144, 144, 168, 168, 
                                           192, 192, 240, 240, 288, 288, 336, 336, 
                                           384, 384, 480, 480, 576, 576, 672, 672, 
                                           768, 768, 960, 960, 1152, 1152, 1344, 1344, 
                                           1536, 1536, 1728, 1728, 1920, 1920};
            /// <summary>
            /// At 44.1 kHz the odd code of each pair is one word longer than the even one.
            /// </summary>
            public static int[] FrameSize441Khz = {69, 70, 87, 88, 104, 105, 121, 122,
												  139, 140, 174, 175, 208, 209, 243, 244, 
                                              278, 279, 348, 349, 417, 418, 487, 488, 
					                          557, 558, 696, 697, 835, 836, 975, 976,
					                          1114, 1115, 1253, 1254, 1393, 1394};
            public static int[] FrameSize48Khz = {64, 64, 80, 80, 96, 96, 112, 112, 
                                                128, 128, 160, 160, 192, 192, 224, 224,
                                                256, 256, 320, 320, 384, 384, 448, 448,
                                                512, 512, 640, 640, 768, 768, 896, 896,
                                                1024, 1024, 1152, 1152, 1280, 1280};
            /// <summary>
            /// Walks the stream frame by frame until pos nears the end, a read returns nothing, or
            /// an exception is caught. Each frame gets one record, and an end record with the total
            /// timestamp follows. Parse failures are logged instead of thrown, so the frames
            /// counted so far still produce a duration.
            /// </summary>
            public void Load(BufferedStream bsr, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName)
            {
                ulong ts = 0;
                long pos = 0, frame_order = -1;
                long file_size = bsr.Length;
                // Header window of 18 bytes; DataBuffer just absorbs frame bodies, and frames here
                // are at most a few thousand bytes.
                byte[] Buffer = new byte[18];
                byte[] DataBuffer = new byte[30000];
                try
                {
                    bool AC3HeaderPresent = false, EC3HeaderPresent = false;
                    while (pos + 1 < file_size)
                    {
                        // Net advance is 10 bytes: 18 are read so bytes 16 and 17 can be
                        // inspected, then the extra 8 are given back. The stream then sits 10
                        // bytes past the frame start, and the body read below relies on that.
                        if (bsr.Read(Buffer, 0, 18) == 0) break;
                        bsr.Position -= 8;
                        // A sync word 16 bytes ahead, but none at the current position, means a
                        // 16-byte prefix precedes the frame. pos skips it, 6 bytes reach the sync
                        // word, and the next 10 bytes become the header window.
                        if (Buffer[16] == 0x0B && Buffer[17] == 0x77)
                            if (Buffer[0] != 0x0B || Buffer[1] != 0x77)
                            {
                                pos += 16;
                                bsr.Read(DataBuffer, 0, 6);
                                bsr.Read(Buffer, 0, 10);
                            }
                        AC3Header ai = null;
                        Ec3.audio_sequence.EC3Header ei = null;
                        // Takes the 5-bit bsid from the top of byte 5, after the 40 bits of sync,
                        // crc, fscod and frmsizecod; bsid 16 marks an E-AC-3 frame.
                        if (((Buffer[5] >> 3) & 0x1F) == 16)
                        {
                            // An E-AC-3 frame must directly follow an AC-3 frame. Clearing
                            // AC3HeaderPresent makes a second E-AC-3 frame in a row throw.
                            if (!AC3HeaderPresent)
                                throw new Exception(GuiMessages.EC3FrameWithoutAC3Frame);
                            ei = Ec3.audio_sequence.GetEC3Info(Buffer);
                            EC3HeaderPresent = true;
                            AC3HeaderPresent = false;
                            if (firstEC3Header == null)
                            {
                                firstEC3Header = new Ec3.audio_sequence.EC3Header();
                                ei.Clone(firstEC3Header);
                            }
                        }
                        else
                        {
                            // Once any E-AC-3 frame has appeared, EC3HeaderPresent stays set, so
                            // two AC-3 frames in a row throw; the stream must then alternate base
                            // and dependent frames.
                            if (EC3HeaderPresent && AC3HeaderPresent)
                                throw new Exception(GuiMessages.NeedBaseFrameAfterDependentFrame);
                            ai = GetAC3Info(Buffer);
                            AC3HeaderPresent = true;
                        }
                        if (ai != null)
                        {
                            // The first AC-3 frame sets the timestamp divisor and is checked
                            // against the expected values; since the first frame must be AC-3, the
                            // divisor is set before any timestamp is computed.
                            if (!first_frame_data_set)
                            {
                                ai.Clone(firstAC3Header);
                                switch (firstAC3Header.FsCode)
                                {
                                    case 0:
                                        FrameRateDivisor = 48000;
                                        break;
                                    case 1:
                                        FrameRateDivisor = 44100;
                                        break;
                                    case 2:
                                        FrameRateDivisor = 32000;
                                        break;
                                }
                                // These checks only add log entries; whether an entry counts as an
                                // error depends on the option passed in.
                                if (firstAC3Header.BsId != 0x8 && firstAC3Header.BsId != 0x6)
                                    ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.AC3Options.FieldValueNotCoincideWithSpecification.bsid, "bsid", firstAC3Header.BsId));
                                if (firstAC3Header.FsCode != 0)
                                    ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.AC3Options.FieldValueNotCoincideWithSpecification.fscod, "fscod", firstAC3Header.FsCode));
                                if (firstAC3Header.FrameSizeCode < 0x08 || firstAC3Header.FrameSizeCode > 0x25)
                                    ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.AC3Options.FieldValueNotCoincideWithSpecification.frmsizecod, "frmsizecod", firstAC3Header.FrameSizeCode));
                                if (firstAC3Header.AcMode == 0)
                                    ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.AC3Options.FieldValueNotCoincideWithSpecification.acmod, "acmod", firstAC3Header.AcMode));
                                // Seeding prevAC3Header here makes the first comparison happen at
                                // the second AC-3 frame.
                                ai.Clone(prevAC3Header);
                                first_frame_data_set = true;
                            }
                            else
                            {
                                // The reported frame number is frame_order + 1 because frame_order
                                // is incremented only after these checks.
                                if (ai.BsId != prevAC3Header.BsId)
                                    ewl.Add(new AudioHomogeneityErrorLogItem(options.AC3Options.HomogeneityError.bsid, "bsid", ai.BsId, (int)frame_order + 1, prevAC3Header.BsId));
                                if (ai.FsCode != prevAC3Header.FsCode)
                                    ewl.Add(new AudioHomogeneityErrorLogItem(options.AC3Options.HomogeneityError.fscod, "fscod", ai.FsCode, (int)frame_order + 1, prevAC3Header.FsCode));
                                if (ai.FrameSizeCode != prevAC3Header.FrameSizeCode)
                                    ewl.Add(new AudioHomogeneityErrorLogItem(options.AC3Options.HomogeneityError.frmsizecod, "frmsizecod", ai.FrameSizeCode, (int)frame_order + 1, prevAC3Header.FrameSizeCode));
                                if (ai.AcMode != prevAC3Header.AcMode)
                                    ewl.Add(new AudioHomogeneityErrorLogItem(options.AC3Options.HomogeneityError.acmod, "acmod", ai.AcMode, (int)frame_order + 1, prevAC3Header.AcMode));
                                ai.Clone(prevAC3Header);
                            }
                        }
                        // True for every AC-3 frame and false only for E-AC-3 frames, which keep
                        // the previous frame_order and so the same timestamp; frame_order starts
                        // at -1, so the first frame gets 0.
                        if (!EC3HeaderPresent || AC3HeaderPresent)
                        {
                            frame_order++;
                            blocks_count++;
                        }
                        ts = CalculateTS(frame_order);
                        units_count++;
                        uint frame_size = 0;
                        // AC-3 base frames are written with type 0x10 and the independent flag
                        // set; E-AC-3 frames get 0 for both.
                        byte BsType = 0x10, Independent = 0x01;
                        if (EC3HeaderPresent && !AC3HeaderPresent)
                        {
                            frame_size = (uint)ei.FrameSize;
                            BsType = 0x0;
                            Independent = 0x00;
                        }
                        else
                        {
                            frame_size = (uint)ai.FrameSize;
                        }
                        if (mom != null)
                        {
                            // Record layout, 25 bytes: type, a zero byte, a 32-bit size, a 64-bit
                            // offset, then two 40-bit timestamps as high byte plus low 32 bits,
                            // then the independent flag.
                            mom.Write(BsType);
                            mom.Write((byte)0);
                            mom.Write(frame_size);
                            mom.Write((long)pos);
                            // PTS and DTS are written with the same value, bits 32 to 39 first.
                            mom.Write((byte)(ts >> 32));
                            mom.Write((uint)ts);
                            mom.Write((byte)(ts >> 32));
                            mom.Write((uint)ts);
                            mom.Write(Independent);
                        }
                        if (momtxt != null)
                            momtxt.WriteLine((BsType == 0x0 ? "false" : "true") +
                                " " + frame_size.ToString().PadLeft(13) + " bytes" +
                                " " + pos.ToString().PadLeft(20) + " bytes" +
                                " " + ts.ToString().PadLeft(13) + " ms" + " " +
                                ts.ToString(GuiMessages.AsHexadecimalNumber) + " ms" +
                                " " + ts.ToString().PadLeft(13) + " ms" + " " +
                                ts.ToString(GuiMessages.AsHexadecimalNumber) + " ms");
                        // The 10 header bytes already consumed are subtracted so the stream ends
                        // at the next frame start.
                        bsr.Read(DataBuffer, 0, (int)frame_size - 10);
                        pos += frame_size;
                        // Reports every 4096 frames counting from frame 0, but dependent frames
                        // repeat frame_order, so the report can occur twice; progress is given in
                        // MiB read.
                        if (progress != null)
                            if ((frame_order & 0xFFF) == 0)
                            {
                                bool abort;
                                progress((int)(pos >> 20), out abort, ewl);
                                // The list just passed to the callback is replaced, so later
                                // entries are not reported twice.
                                ewl = new ErrorWarningList();
                                if (abort) return;
                            }
                        // Pumps Windows Forms messages on every frame so the interface keeps
                        // responding while the loop runs on its thread.
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
                catch (UeofException tex) { ewl.Add(new ExceptionLogItem(false, tex)); }
                catch (Exception ex) { ewl.Add(new ExceptionLogItem(true, ex)); }
                finally { bsr.Close(); }
                if (progress != null)
                {
                    bool abort;
                    progress(0, out abort, ewl);
                    if (abort) return;
                }
                System.Windows.Forms.Application.DoEvents();
                // frame_order now equals the number of base frames, so this timestamp marks the
                // end of the last frame.
                frame_order++;
                ts = CalculateTS(frame_order);
                // TimeSpan ticks are 100 ns, and one 90 kHz tick is 1000/9 of them; 1000 frames at
                // 48 kHz give 2,880,000 × 1000 / 9 = 320,000,000 ticks, or 32 seconds.
                duration = new TimeSpan((long)((ts - 131070) * 1000) / 9);
                if (mom != null)
                {
                    // End record of type 0x20 in the same 25-byte layout, with zeros except the
                    // end timestamp in the DTS slot.
                    mom.Write((byte)0x20);
                    mom.Write((byte)0);
                    mom.Write(0u);
                    mom.Write(0L);
                    mom.Write((byte)0);
                    mom.Write(0u);
                    mom.Write((byte)(ts >> 32));
                    mom.Write((uint)ts);
                    mom.Write((byte)0);
                }
                if (momtxt != null)
                    momtxt.WriteLine("Logo 0" + " bytes " +
                        " " + 0.ToString().PadLeft(13) + " bytes" +
                        " " + 0.ToString().PadLeft(20) + " bytes" +
                        " " + 0.ToString().PadLeft(13) + " ms" + " " +
                        0.ToString(GuiMessages.AsHexadecimalNumber) + " ms" +
                        " " + ts.ToString().PadLeft(13) + " ms" + " " +
                        ts.ToString(GuiMessages.AsHexadecimalNumber) + " ms");
            }
        }
    }
}
