/*
 * Scans a raw MLP or TrueHD stream one access unit at a time and writes up to three outputs: a
 * binary .mom map, a fixed-width .mom.txt listing and a .mes parameter file. MlpOnly opens the
 * input, chooses the output base path (either next to the input or a hashed folder under the
 * MESManager temp directory), opens the requested map writers and passes them to
 * audio_sequence.Load. Load parses each unit header through the nested mlp_sync, major_sync_info
 * and format info classes, computes two 90 kHz timestamps per unit and appends one record per
 * unit, then a closing end record. The first unit must carry a major sync; it fixes the sample
 * rate used for decode timing and is kept as firstMLPHeader, which CreateMaps reads after Load
 * returns to write the .mes file. Log items and progress go back to the caller through a delegate
 * every 4096 units, and that callback can abort the scan.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Muxer.Utils;

namespace Muxer.Mom
{
    /// <summary>
    /// Media file wrapper for a raw MLP stream: the constructor opens the input, and CreateMaps
    /// reads it from start to end once and closes it.
    /// </summary>
    public class MlpOnly : MediaFile
    {
        #region Variables

        /// <summary>
        /// Used by MaxProgress to size the progress range from its length, and by CreateMaps, which
        /// hands it to Load.
        /// </summary>
        protected FileStream InFile;
        /// <summary>
        /// Replaced by each CreateMaps call; after Load it holds the unit counts, the duration and
        /// the first header that the .mes writer reads.
        /// </summary>
        public audio_sequence sequence;

        #region Constructors
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public MlpOnly(string FileName)
            : base(FileName)
        {
            // Read sharing lets other readers open the same file while the scan runs.
            InFile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        #endregion
        #endregion

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override int MaxProgress()
        {
            // Shifting by 20 gives whole mebibytes, the same unit Load reports as FPosition >> 20,
            // so a 300 MiB input gives a progress range of 0 to 300.
            return (int)(InFile.Length >> 20);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void OnProgress(int value, out bool abort, ErrorWarningList ewl)
        {
            // abort starts false so that, with no handler attached, Load never stops early.
            abort = false;
            if (progress != null)
                progress(value, out abort, ewl);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
        {
            // Without the MES manager the outputs sit next to the input, so movie.mlp gives
            // movie.mlp.mom, movie.mlp.mom.txt and movie.mlp.mes.
            string FileDir = FileName;

            if (UseMESManager)
            {
                // A null directory keeps whatever TempDir is already set.
                if (MESManagerDir != null)
                    MESManager.MESManager.TempDir = MESManagerDir;
                // The hash becomes the file name, and its first two characters name a subfolder: a
                // hash starting with a3 is written under TempDir\a3\. Directory.CreateDirectory
                // does nothing if that folder already exists.
                string s = MESManager.MESManager.GetHashFileName(FileName);
                string s2 = s.Substring(0, 2);
                Directory.CreateDirectory(MESManager.MESManager.TempDir + @"\" + s2);
                FileDir = MESManager.MESManager.TempDir + @"\" + s2 + @"\" + s;
            }

            sequence = new audio_sequence();
            // Routes the sequence's periodic reports through OnProgress to this object's progress
            // handler.
            sequence.progress = new audio_sequence.OnProgressDelegate(OnProgress);

            FileStream MomFile = null;
            BinaryWriter MomData = null;
            FileStream MomTxtFile = null;
            StreamWriter MomTxtData = null;

            if (options.OutputFilesOptions.Mom)
            {
                MomFile = new FileStream(FileDir + ".mom", FileMode.Create, FileAccess.Write, FileShare.Read);
                // The 64 KiB buffer batches the 25-byte records Load writes per unit.
                // BinaryWriter.Write(char) encodes with UTF-8 by default, so each of the seven
                // ASCII characters below takes one byte and the map starts with a 7-byte tag.
                MomData = new BinaryWriter(new BufferedStream(MomFile, 65536));

                // text mark
                MomData.Write('m');
                MomData.Write('o');
                MomData.Write('m');
                MomData.Write('0');
                MomData.Write('2');
                MomData.Write('0');
                MomData.Write('0');
            }

            if (options.OutputFilesOptions.MomTxt)
            {
                MomTxtFile = new FileStream(FileDir + ".mom.txt", FileMode.Create, FileAccess.Write, FileShare.Read);
                MomTxtData = new StreamWriter(new BufferedStream(MomTxtFile, 65536));
                // Load appends one fixed-width row per unit under this header, then a final
                // end-of-sequence row.
                MomTxtData.WriteLine("type                access_unit_length      au_dts         au_pts    cpb_leak_dts     cpb_leak_pts");
            }

            //load mlp data
            sequence.Load(InFile, MomData, MomTxtData, options, FileName);
            InFile.Close();

            if (options.OutputFilesOptions.Mom)
            {
                // Closing the BinaryWriter flushes the buffered stream into MomFile. Without this
                // the tail of the map, including the end record, would be lost. If Load throws, it
                // closes these writers itself, and the exception skips this code.
                MomData.Close();
                MomFile.Close();
            }

            if (options.OutputFilesOptions.MomTxt)
            {
                MomTxtData.Close();
                MomTxtFile.Close();
            }

            // The .mes values come from firstMLPHeader, the first unit with a major sync, and from
            // the totals Load accumulated.
            if (options.OutputFilesOptions.Mes)
                using (StreamWriter MesData = new StreamWriter(FileDir + ".mes"))
                {
                    // general
                    MesData.WriteLine("[general parameters]");
                    MesData.WriteLine(@"id = mlp");
                    MesData.WriteLine("");
                    MesData.WriteLine("");
                    MesData.WriteLine("");

                    MesData.WriteLine("blocks_count = " + sequence.blocks_count);
                    MesData.WriteLine("units_count = " + sequence.units_count);
                    // Form A sync words are reported as mlp and Form B as truehd. The branch below
                    // prints the fields of the format info object that matches the first header's
                    // form, because only that one was filled in during parsing.
                    MesData.WriteLine("form = " + (sequence.firstMLPHeader.major_sync_info.mlp_form == audio_sequence.MlpForm.FormA ? "mlp" : "truehd"));

                    if (sequence.firstMLPHeader.major_sync_info.mlp_form == audio_sequence.MlpForm.FormA)
                    {
                        MesData.WriteLine("audio_sampling_frequency = " + sequence.firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency);
                        // Each multi-channel type flag prints surround when set and lfe when
                        // clear.
                        MesData.WriteLine("_6ch_multi_channel_type = " + (sequence.firstMLPHeader.major_sync_info.format_info_a._6ch_multi_channel_type ? "surround" : "lfe"));
                        MesData.WriteLine("_8ch_multi_channel_type = " + (sequence.firstMLPHeader.major_sync_info.format_info_a._8ch_multi_channel_type ? "surround" : "lfe"));
                        MesData.WriteLine("_2ch_decoder_channel_modifier = " + sequence.firstMLPHeader.major_sync_info.format_info_a._2ch_decoder_channel_modifier);
                        MesData.WriteLine("_6ch_decoder_channel_modifier = " + sequence.firstMLPHeader.major_sync_info.format_info_a._6ch_decoder_channel_modifier);
                        MesData.WriteLine("_6ch_decoder_channel_assignment = " + sequence.firstMLPHeader.major_sync_info.format_info_a._6ch_decoder_channel_assignment);
                        MesData.WriteLine("_8ch_decoder_channel_modifier = " + sequence.firstMLPHeader.major_sync_info.format_info_a._8ch_decoder_channel_modifier);
                        MesData.WriteLine("_8ch_decoder_channel_assignment = " + sequence.firstMLPHeader.major_sync_info.format_info_a._8ch_decoder_channel_assignment);
                    }
                    else
                    {
                        MesData.WriteLine("quantization_word_length_1 = " + sequence.firstMLPHeader.major_sync_info.format_info_b.quantization_word_length_1);
                        MesData.WriteLine("quantization_word_length_2 = " + sequence.firstMLPHeader.major_sync_info.format_info_b.quantization_word_length_2);
                        MesData.WriteLine("audio_sampling_frequency_1 = " + sequence.firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1);
                        MesData.WriteLine("audio_sampling_frequency_2 = " + sequence.firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_2);
                        MesData.WriteLine("multi_channel_type = " + sequence.firstMLPHeader.major_sync_info.format_info_b.multi_channel_type);
                        MesData.WriteLine("channel_assignment = " + sequence.firstMLPHeader.major_sync_info.format_info_b.channel_assignment);
                    }

                    MesData.WriteLine("substreams = " + sequence.firstMLPHeader.major_sync_info.substreams);
                    // duration comes from the unit count at 75 ticks of 90 kHz per unit, so 1200
                    // units print as one second.
                    MesData.WriteLine("duration = " + TimeSpanConverter.ToString(sequence.duration));

                    // additional
                    MesData.WriteLine("[additional parameters]");
                }
        }

        #region Classes

        #region audio_sequence
        /// <summary>
        /// Parses the access units and holds all timing state. firstAuMlp, the running decode time
        /// and PrevInputTiming carry over from one unit to the next and are set up only at the
        /// first unit, so one instance describes one stream.
        /// </summary>
        public class audio_sequence
        {
            #region Variables

            /// <summary>
            /// Collects log items between progress reports; Load hands the current list to the
            /// callback and then starts a new one.
            /// </summary>
            protected ErrorWarningList ewl;
            public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);
            public OnProgressDelegate progress;
            public TimeSpan duration;
            /// <summary>
            /// blocks_count counts units that carry a major sync; units_count counts every unit
            /// parsed.
            /// </summary>
            public long blocks_count;
            public long units_count;

            /// <summary>
            /// firstMLPHeader is fixed at the first unit and feeds the .mes output. prevMLPHeader
            /// is the latest major sync seen and is the reference for the consistency checks. Both
            /// are clones, detached from the per-unit objects.
            /// </summary>
            public mlp_sync firstMLPHeader, prevMLPHeader;
            public bool first_frame_data_set = false;

            /// <summary>
            /// Starts at 90000 * 40 and is replaced at the first unit by 90000 times that unit's
            /// output_timing minus input_timing.
            /// </summary>
            private long FrameRateMultiplier = 90000 * 40;
            /// <summary>
            /// Samples per second, chosen from the first major sync's sampling-frequency code.
            /// GetDtsMlp divides by it to turn sample counts into 90 kHz ticks. The starting 1 is
            /// always replaced before the first GetDtsMlp call, because a first unit without a
            /// major sync throws.
            /// </summary>
            private int FrameRateDivisor = 1;
            /// <summary>
            /// Subtracted from the unit index in CalculateTS. Nothing in audio_sequence assigns it,
            /// so it keeps its default of zero.
            /// </summary>
            private long first_frame_order_length;
            private bool firstAuMlp = true;

            /// <summary>
            /// curDtsMlp96kHz is the running decode time in 90 kHz ticks. curDtsMlp96kHzExt keeps
            /// the leftover of each division, scaled by FrameRateDivisor, so rounding error never
            /// builds up. PrevInputTiming is the previous unit's 16-bit input_timing.
            /// </summary>
            private long curDtsMlp96kHz = 0;
            private int curDtsMlp96kHzExt = 0;
            private int PrevInputTiming;

            #endregion

            #region Service functions
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private ulong CalculateTS(long frame_order)
            {
                // Evenly spaced time of 75 ticks per unit, starting at 131070. With
                // first_frame_order_length at zero, unit 0 gives 131070 and unit 4 gives 131070 +
                // 300 = 131370.
                return (ulong)((frame_order - first_frame_order_length) * 75 + 131070);
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private ulong GetDtsMlp(mlp_sync au)
            {
                // Must be called once per unit and in stream order, because each result builds on
                // the previous unit's input_timing and on the running totals.
                int inputTiming = au.input_timing;
                if (firstAuMlp)
                {
                    if (au.output_timing == 0)
                        au.output_timing = 65536;
                    // The first decode time starts earlier than 131070 by the gap between
                    // output_timing and input_timing, converted from samples to 90 kHz. At 48000
                    // Hz with output_timing 1000 and input_timing 40, that is 90000 * 960 / 48000
                    // = 1800, so the result is 129270.
                    curDtsMlp96kHz = 131070 - (long)(90000d * ((long)au.output_timing - inputTiming) / FrameRateDivisor);
                    curDtsMlp96kHzExt = 0;
                    firstAuMlp = false;
                }
                else
                {
                    int timing = inputTiming;
                    // input_timing is a 16-bit counter, so a zero or negative difference is taken
                    // as a wrap. For example, prev 65500 and current 20 give 20 + 65536 - 65500 =
                    // 56 samples. Equal values count as one full cycle of 65536.
                    if (timing - PrevInputTiming <= 0)
                        timing += 65536;
                    // Whole ticks are added now and the remainder is saved. At 48000 Hz, 40
                    // samples give exactly 75 ticks. At 44100 Hz, 3600000 / 44100 gives 81 with
                    // remainder 27900. The next such unit brings the remainder to 55800, which
                    // passes 44100, so that step becomes 82 and 11700 is carried forward.
                    long step = (long)(90000d * (timing - PrevInputTiming) / FrameRateDivisor);
                    curDtsMlp96kHzExt += (int)(90000d * (timing - PrevInputTiming) % FrameRateDivisor);
                    if (curDtsMlp96kHzExt >= FrameRateDivisor)
                    {
                        step++;
                        curDtsMlp96kHzExt -= FrameRateDivisor;
                    }
                    curDtsMlp96kHz += step;
                }
                // Stores the raw 16-bit value, not the wrapped one, so the next difference is
                // again taken between two raw values.
                PrevInputTiming = inputTiming;
                return (ulong) curDtsMlp96kHz;
            }

            #endregion

            #region Load

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public void Load(FileStream bsr, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName)
            {
                // new_dts is the evenly spaced time from CalculateTS and prev_dts is the decode
                // time from GetDtsMlp. Both are 90 kHz values, written to the map as a high byte
                // followed by the low 32 bits.
                ulong new_dts = 0, prev_dts = 0;
                // FPosition is the byte offset where the current unit starts; frame_order counts
                // the units parsed so far.
                long FPosition = 0, frame_order = 0;
                long abort_len=bsr.Length;

                try
                {
                    BitStreamReader baR = new BitStreamReader(bsr);
                    // aa marks the reader position at the start of the current unit, so the code
                    // below can work out how much of the unit the header parse consumed.
                    long aa = baR.Position;
                    // The loop ends when fewer than two bytes remain after FPosition. A unit cut
                    // short by the end of the file ends it through an exception from the reader
                    // instead.
                    while (FPosition + 1 < abort_len)
                    {
                        mlp_sync mlp = new mlp_sync(baR);

                        if (!first_frame_data_set)
                        {                            
                            FrameRateMultiplier = 90000u * (mlp.output_timing - mlp.input_timing);
                            // The first unit must carry a major sync. If it does not, the throw
                            // below reaches the general catch with no first header, which closes
                            // the writers and rethrows.
                            if (mlp.major_sync_info != null)
                            {
                                //saving parameters of MLP header to write them in file *.mes
                                firstMLPHeader = mlp.Clone();
                                // A first header without variable rate adds a specification
                                // warning but does not stop parsing.
                                if (!firstMLPHeader.major_sync_info.variable_rate)
                                    ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.bitrate_is_not_variable, @"Значение поля bitrate_is_not_variable (0) не соответствует блюрею", 0, 1)); //Bid-ray Disc Format 1.0 P129

                                // Both forms use the same code mapping: Form A reads
                                // audio_sampling_frequency and Form B reads
                                // audio_sampling_frequency_1. Codes 0, 1 and 2 give 48, 96 and 192
                                // kHz. Codes 8, 9 and 10 give 44.1, 88.2 and 176.4 kHz, plus a
                                // specification warning. Any other code falls back to 48 kHz and
                                // logs the value found.
                                if (firstMLPHeader.major_sync_info.mlp_form == audio_sequence.MlpForm.FormA)
                                    switch (firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency)
                                    {
                                        case 0:
                                            FrameRateDivisor = 48000;
                                            break;
                                        case 1:
                                            FrameRateDivisor = 96000;
                                            break;
                                        case 2:
                                            FrameRateDivisor = 192000;
                                            break;
                                        case 8:
                                            FrameRateDivisor = 44100;
                                            ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "Значение поля audio_sampling_frequency не соответствует спецификации", firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency, 1, 0, 1, 2));
                                            break;
                                        case 9:
                                            FrameRateDivisor = 88200;
                                            ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "Значение поля audio_sampling_frequency не соответствует спецификации", firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency, 1, 0, 1, 2));
                                            break;
                                        case 10:
                                            FrameRateDivisor = 176400;
                                            ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "Значение поля audio_sampling_frequency не соответствует спецификации", firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency, 1, 0, 1, 2));
                                            break;
                                        default:
                                            FrameRateDivisor = 48000;
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "Значение поля audio_sampling_frequency не соответствует значениям, которыми могут пользоваться стандартные декодеры. Для данного потока установлена пред-установка 48кГц.", 48000, 1, new NameValue("Установленное значение", firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency)));
                                            break;
                                    }
                                else
                                    switch (firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1)
                                    {
                                        case 0:
                                            FrameRateDivisor = 48000;
                                            break;
                                        case 1:
                                            FrameRateDivisor = 96000;
                                            break;
                                        case 2:
                                            FrameRateDivisor = 192000;
                                            break;
                                        case 8:
                                            FrameRateDivisor = 44100;
                                            ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "Значение поля audio_sampling_frequency не соответствует спецификации", firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1, 1, 0, 1, 2));
                                            break;
                                        case 9:
                                            FrameRateDivisor = 88200;
                                            ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "Значение поля audio_sampling_frequency не соответствует спецификации", firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1, 1, 0, 1, 2));
                                            break;
                                        case 10:
                                            FrameRateDivisor = 176400;
                                            ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "Значение поля audio_sampling_frequency не соответствует спецификации", firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1, 1, 0, 1, 2));
                                            break;
                                        default:
                                            FrameRateDivisor = 48000;
                                            ewl.Add(new IndefiniteValueForFieldLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "Значение поля audio_sampling_frequency не соответствует значениям, которыми могут пользоваться стандартные декодеры. Для данного потока установлена пред-установка 48кГц.", 48000, 1, new NameValue("Установленное значение", firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1)));
                                            break;
                                    }
                                // Seeds the reference for the checks made at later major syncs.
                                prevMLPHeader = mlp.Clone();
                                first_frame_data_set = true;
                            }
                            else
                                throw new NotExistValueException("MLP sync word was detected, but non major sync was found");
                        }
                        else
                        {
                            // Only units with a major sync are compared with the previous major
                            // sync. Each log item records frame_order + 1, the 1-based number of
                            // this unit, because frame_order is not advanced until further down:
                            // the third unit logs 3.
                            if (mlp.major_sync_info != null)
                            {
                                // The sampling-frequency comparison applies only when this unit is
                                // Form A.
                                if (mlp.major_sync_info.mlp_form == MlpForm.FormA && mlp.major_sync_info.format_info_a.audio_sampling_frequency != prevMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency)
                                    ewl.Add(new AudioHomogeneityErrorLogItem(options.MLPOptions.HomogeneityError.audio_sampling_frequency, "Значение поля audio_sampling_frequency не соответствует спецификации", mlp.major_sync_info.format_info_a.audio_sampling_frequency, (int)(frame_order+1), prevMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency));

                                if(mlp.major_sync_info.variable_rate!=prevMLPHeader.major_sync_info.variable_rate)
                                    ewl.Add(new AudioHomogeneityErrorLogItem(options.MLPOptions.HomogeneityError.variable_rate, @"Значение поля bitrate_is_not_variable (0) не соответствует блюрею", mlp.major_sync_info.variable_rate, (int) (frame_order + 1), prevMLPHeader.major_sync_info.variable_rate));

                                if (mlp.major_sync_info.substreams != prevMLPHeader.major_sync_info.substreams)
                                    ewl.Add(new AudioHomogeneityErrorLogItem(options.MLPOptions.HomogeneityError.substreams, "Значение поля substreams не соответствует значению предыдущего", mlp.major_sync_info.substreams, (int) (frame_order + 1), prevMLPHeader.major_sync_info.substreams));

                                if (mlp.major_sync_info.substream_info != prevMLPHeader.major_sync_info.substream_info)
                                    ewl.Add(new AudioHomogeneityErrorLogItem(options.MLPOptions.HomogeneityError.substream_info, "Значение поля substream_info не соответствует значению предыдущего", mlp.major_sync_info.substream_info, (int) (frame_order + 1), prevMLPHeader.major_sync_info.substream_info));

                                // Moving the reference forward at each major sync means a change
                                // is reported once, at the unit where it happens, rather than at
                                // every later unit.
                                prevMLPHeader = mlp.Clone();                                
                            }
                        }
                        // frame_order++ passes this unit's index and then advances the count, so
                        // after the loop frame_order equals the number of units parsed.
                        new_dts = CalculateTS(frame_order++);
                        prev_dts = GetDtsMlp(mlp);
                        if(mlp.major_sync_info!=null)
                            blocks_count++;
                        units_count++;
                        if (mom != null)
                        {
                            // Each record is 25 bytes: a flag byte (value 16, bit 4, when the unit
                            // has a major sync), a reserved byte, the size in bytes, the 8-byte
                            // file offset, the decode time and the evenly spaced time (each a high
                            // byte plus a low 32-bit word), and a reserved byte.
                            mom.Write((byte)((mlp.major_sync_info != null ? 1 : 0) << 4));
                            mom.Write((byte)0); // reserved
                            // access_unit_length counts 16-bit words, so 200 words is 400 bytes.
                            mom.Write((uint)(mlp.access_unit_length * 2)); // access_unit_length в байтах
                            mom.Write(FPosition);
                            mom.Write((byte)(prev_dts >> 32));
                            mom.Write((uint)prev_dts);
                            mom.Write((byte)(new_dts >> 32));
                            mom.Write((uint)new_dts);
                            mom.Write((byte)0); // reserved
                        }

                        if (momtxt != null)
                        {
                            // Prints new_dts in both timestamp columns, each followed by an
                            // hh:mm:ss form and a colon. prev_dts appears only in the binary map.
                            // new_dts * 1000 / 9 converts 90 kHz ticks to 100 ns TimeSpan ticks,
                            // so 131070 prints as 00:00:01.
                            momtxt.WriteLine(
                                 (mlp.major_sync_info != null ? "sync block" : "          ") + "          " +
                                 ((uint)(mlp.access_unit_length * 2)).ToString().PadLeft(13) + "          " + FPosition.ToString().PadLeft(20) + "          " + new_dts.ToString().PadLeft(13) + "          " + new TimeSpan((long)new_dts*1000/9).ToString("hh\\:mm\\:ss") + ":" + new_dts.ToString().PadLeft(13) + "          " + new TimeSpan((long)new_dts*1000/9).ToString("hh\\:mm\\:ss") + ":");
                        }

                        // The second skip subtracts what has been read since aa, including the
                        // byte just skipped. Together with the header parse, the reader advances 2
                        // * access_unit_length bytes from aa. For example, with 200 words and a
                        // 4-byte header, it skips 1 byte, then 400 - 5 = 395.
                        baR.SkipBytes(1);
                        baR.SkipBytes(mlp.access_unit_length * 2 - (baR.Position - aa));

                        // Moves the reference position to the start of the next unit.
                        aa = baR.Position;

                        // Moves forward by the declared unit size, not by what was parsed, so the
                        // offset matches the point where the reader now stands.
                        FPosition += mlp.access_unit_length * 2;

                        //progressUp
                        if (progress != null && (frame_order & 0xfff)==0)
                        {
                            bool abort;
                            // This block runs after units 4096, 8192 and so on, because
                            // frame_order is already advanced and is tested against the low 12
                            // bits. The reported value is in the same mebibyte unit as
                            // MaxProgress.
                            progress((int)(FPosition >> 20), out abort, ewl);
                            // The callback receives the items gathered since the last report; a
                            // new list then collects the next batch.
                            ewl = new ErrorWarningList();
                            // Returning here still runs the finally block that closes the input,
                            // but skips the end record and the duration computed after the loop.
                            if (abort) return;
                            // Processes pending Windows Forms messages between batches of units.
                            Application.DoEvents();
                        }
                    }
                }
                catch (UeofException ex)
                {
                    // Logged with the false flag. The units read so far are kept, and execution
                    // continues to the end record and the duration.
                    ewl.Add(new ExceptionLogItem(false,ex));
                }
                catch (Exception ex)
                {
                    // Any other failure is logged with the true flag. If a first header exists,
                    // the units already read are kept and the end record is still written.
                    ewl.Add(new ExceptionLogItem(true, ex));
                    // Without a first major sync there is nothing to describe, so the error
                    // ends the analysis; the map writers are closed first.
                    if (firstMLPHeader == null)
                    {
                        if (mom != null) mom.Close();
                        if (momtxt != null) momtxt.Close();
                        throw;
                    }
                }
                finally
                {
                    // Runs on every exit, including the early return on abort and the rethrow.
                    bsr.Close();
                }

                // The time just past the last unit: after 1200 units this is 131070 + 90000 =
                // 221070.
                new_dts = CalculateTS(frame_order);

                // Subtracting the 131070 start leaves 90 kHz ticks, and * 1000 / 9 turns them into
                // TimeSpan ticks, so 90000 becomes 10,000,000 ticks, one second.
                duration = new TimeSpan((long)((new_dts - 131070) * 1000) / 9);

                if (mom != null)
                {
                    // The end record has flag value 32 (bit 5), zero size and offset, and only the
                    // second timestamp filled in, holding the end time.
                    mom.Write((byte)32);
                    mom.Write((byte)0); // reserved
                    mom.Write((uint)0); // access_unit_length в байтах
                    mom.Write((long)0);
                    mom.Write((byte)0);
                    mom.Write((uint)0);
                    mom.Write((byte)(new_dts >> 32));
                    mom.Write((uint)new_dts);
                    mom.Write((byte)0); // reserved
                }

                if (momtxt != null)
                {
                   // The end row shows zeros in the size, offset and first time columns, and the
                   // end time in the last two.
                   momtxt.WriteLine("    end of sequence          " + 0.ToString().PadLeft(13) + "          " + 0.ToString().PadLeft(20) + "          " + 0.ToString().PadLeft(13) + "          " + TimeSpan.Zero.ToString("hh\\:mm\\:ss") + ":" + new_dts.ToString().PadLeft(13) + "          " + new TimeSpan((long)new_dts*1000/9).ToString("hh\\:mm\\:ss") + ":");
                }
            }
            #endregion
            #region New

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public audio_sequence()
            {
                // Starts with an empty list so Load can add items before the first progress
                // report.
                ewl = new ErrorWarningList();
            }
            #endregion

            #region Classes

            #region mlp_sync

            /// <summary>
            /// One access unit header. Only the fields that Load reads are kept; the rest of the
            /// unit is skipped by audio_sequence.Load.
            /// </summary>
            public class mlp_sync
            {
                #region Variables

                //mlp_sync_bits            
                public byte check_nibble;
                /// <summary>
                /// Unit size in 16-bit words, from a 12-bit field, so at most 4095 words (8190
                /// bytes).
                /// </summary>
                public short access_unit_length;
                /// <summary>
                /// Raw 16-bit sample counter. GetDtsMlp differences consecutive values and handles
                /// their wrap.
                /// </summary>
                public ushort input_timing;

                /// <summary>
                /// Null when the unit has no major sync; the rest of the code uses this to tell
                /// sync units apart.
                /// </summary>
                public major_sync_info major_sync_info;

                /// <summary>
                /// Holds 65536, one full 16-bit cycle, unless the unit carries its own output
                /// timing. The field is a uint so that value fits.
                /// </summary>
                public uint output_timing = 65536;

                #endregion

                #region Constructors

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public mlp_sync()
                {
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public mlp_sync(BitStreamReader bar)
                {
                    Load(bar);
                }

                #endregion

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public void Load(BitStreamReader bar)
                {
                        // The first 32 bits of every unit are the check nibble, the size and
                        // input_timing.
                        check_nibble = (byte)bar.GetBits(4);
                        access_unit_length = (short)bar.GetBits(12);
                        input_timing = (ushort)bar.GetBits(16);
                        // The next 32 bits are examined for the Form A or Form B sync word;
                        // major_sync_info.Load reads them again and switches on them.
                        if (bar.NextBits(32) == 0xF8726FBA || bar.NextBits(32) == 0xF8726FBB)
                            major_sync_info = new major_sync_info(bar);

                        if (major_sync_info != null)
                        {
                            // The substream directory has one 16-bit entry per substream, plus one
                            // extra 16-bit word when an entry's top bit is set.
                            for (int i = 0; i < major_sync_info.substreams; i++)
                            {
                                bool extra_substream_word = bar.GetBits(1) == 1;
                                bar.GetBits(15);
                                if (extra_substream_word)
                                    bar.GetBits(16);
                            }

                            // If the next two bits are both set, a 2-bit and a 14-bit field are
                            // skipped and a 16-bit output_timing follows. A zero there is read as
                            // 65536.
                            if (major_sync_info.substreams > 0 && bar.NextBits(2) == 3) 
                            {
                                bar.GetBits(2);
                                bar.GetBits(14);
                                output_timing = (ushort)bar.GetBits(16);
                                if (output_timing == 0)
                                    output_timing = 65536;
                            }
                        }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public mlp_sync Clone()
                {
                    // A deep copy: the nested major_sync_info is cloned too, so later changes to
                    // the parsed unit do not reach the saved headers.
                    mlp_sync mlp_sync = new mlp_sync
                                        {
                                            check_nibble = check_nibble,
                                            access_unit_length = access_unit_length,
                                            input_timing = input_timing,
                                            output_timing = output_timing
                                        };
                    if (major_sync_info != null)
                    {
                        mlp_sync.major_sync_info = major_sync_info.Clone();
                    }
                    return mlp_sync;
                }
            }

            #endregion

            #region major_sync_info

            /// <summary>
            /// Major sync fields that follow the sync word. The sync word selects which of the two
            /// format info objects is filled; the other stays null.
            /// </summary>
            public class major_sync_info
            {
                #region Variables

                public uint format_sync; //0xf8726fba
                public MlpForm mlp_form;
                public form_a_format_info format_info_a;
                public form_b_format_info format_info_b;
                public ushort signature; //0xb752
                public ushort flags;
                public bool variable_rate;
                public ushort peak_data_rate;
                public byte substreams;
                public byte substream_info;

                #endregion

                #region Constructors

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public major_sync_info()
                {
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public major_sync_info(BitStreamReader bar)
                {
                    Load(bar);
                }

                #endregion

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public void Load(BitStreamReader bar)
                {
                        // Any value other than the two sync words throws, and the message shows
                        // the value in hex.
                        format_sync = (uint)bar.GetBits(32);
                        switch (format_sync)
                        {
                            case 0xF8726FBA:
                                format_info_a = new form_a_format_info(bar);
                                mlp_form = MlpForm.FormA;
                                break;

                            case 0xF8726FBB:
                                format_info_b = new form_b_format_info(bar);
                                mlp_form = MlpForm.FormB;
                                break;

                            default:
                                throw new IncorrectValueException("major_sync_info not found",
                                                                  "expected values: 0xf8726fba, 0xf8726fbb. But in this sync was detected " + format_sync.ToString("x"));
                        }
                        // After the 32-bit format info come signature, flags, 16 reserved bits,
                        // one variable-rate bit, a 15-bit peak rate, a 4-bit substream count, 4
                        // reserved bits and an 8-bit substream info.
                        signature = (ushort)bar.GetBits(16);
                        flags = (ushort)bar.GetBits(16);
                        bar.GetBits(16);//reserved
                        variable_rate = bar.GetBits(1) == 1;
                        peak_data_rate = (ushort)bar.GetBits(15);
                        substreams = (byte)bar.GetBits(4);
                        bar.GetBits(4);//reserved
                        substream_info = (byte)bar.GetBits(8);
                        // Form A skips 7 reserved bytes and 7 bits. If the next bit is set, a
                        // 4-bit count follows, and that many 16-bit words are skipped. Form B
                        // skips 8 reserved bytes.
                        switch (mlp_form)
                        {
                            case MlpForm.FormA:
                                bar.SkipBytes(7);//reserved
                                bar.GetBits(7);
                                if (bar.GetBits(1) == 1)
                                {
                                    byte extended_substream_info = (byte)bar.GetBits(4);
                                    for (int i = 0; i < extended_substream_info; i++)
                                        bar.GetBits(16);
                                }
                                break;
                            case MlpForm.FormB:
                                bar.SkipBytes(8);//reserved
                                break;
                        }
                        // The CRC is read to move past it and is not checked.
                        bar.GetBits(16); // CRC
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public major_sync_info Clone()
                {
                    // Copies the scalar fields and clones whichever format info object is present.
                    major_sync_info major_sync_info = new major_sync_info
                                                      {
                                                          format_sync = format_sync,
                                                          mlp_form = mlp_form,
                                                          signature = signature,
                                                          flags = flags,
                                                          variable_rate = variable_rate,
                                                          peak_data_rate = peak_data_rate,
                                                          substreams = substreams,
                                                          substream_info = substream_info
                                                      };
                    if (format_info_a != null)
                        major_sync_info.format_info_a = format_info_a.Clone();
                    if (format_info_b != null)
                        major_sync_info.format_info_b = format_info_b.Clone();
                    return major_sync_info;
                }
            }
            #endregion

            //(7.1) audio_sampling_frequency -> byte (4 bits)             
            //(7.1) audio_sampling_frequency = 0b0000 -> 48КГц
            //audio_sampling_frequency = 0b0001	-> 96КГц
            //audio_sampling_frequency = 0b0010 -> 192КГц
            //Бит audio_sampling_frequency_1 сообщает MLP FBRU частоту дискретизации для первичного потока (stream), что применительно к блюрею всегда равно либо 48КГц, либо 96КГц.

            #region formA_format_info

            public class form_a_format_info
            {
                #region Variables

                public byte audio_sampling_frequency;
                public bool _6ch_multi_channel_type;
                public bool _8ch_multi_channel_type;
                public byte _2ch_decoder_channel_modifier;
                public byte _6ch_decoder_channel_modifier;
                public byte _6ch_decoder_channel_assignment;
                public byte _8ch_decoder_channel_modifier;
                public ushort _8ch_decoder_channel_assignment;

                #endregion

                #region Constructors
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public form_a_format_info()
                {
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public form_a_format_info(BitStreamReader bar)
                {
                    Load(bar);
                }

                #endregion

                #region Methods

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public void Load(BitStreamReader bar)
                {
                    // Reads 32 bits in all: 4-bit sampling code, two 1-bit channel-type flags, 2
                    // reserved bits, then modifiers and assignments of 2, 2, 5, 2 and 13 bits.
                    audio_sampling_frequency = (byte)bar.GetBits(4);
                    _6ch_multi_channel_type = bar.GetBits(1) == 1;
                    _8ch_multi_channel_type = bar.GetBits(1) == 1; 

                    bar.GetBits(2);//reserved
                    _2ch_decoder_channel_modifier =(byte)bar.GetBits(2);
                    _6ch_decoder_channel_modifier = (byte)bar.GetBits(2);
                    _6ch_decoder_channel_assignment = (byte)bar.GetBits(5);
                    _8ch_decoder_channel_modifier = (byte)bar.GetBits(2);
                    _8ch_decoder_channel_assignment = (ushort)bar.GetBits(13);
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public form_a_format_info Clone()
                {
                    // Every field is a value type, so a field-by-field copy is a full copy.
                    return new form_a_format_info
                           {
                               audio_sampling_frequency = audio_sampling_frequency,
                               _6ch_multi_channel_type = _6ch_multi_channel_type,
                               _8ch_multi_channel_type = _8ch_multi_channel_type,
                               _2ch_decoder_channel_modifier = _2ch_decoder_channel_modifier,
                               _6ch_decoder_channel_modifier = _6ch_decoder_channel_modifier,
                               _6ch_decoder_channel_assignment = _6ch_decoder_channel_assignment,
                               _8ch_decoder_channel_modifier = _8ch_decoder_channel_modifier,
                               _8ch_decoder_channel_assignment = _8ch_decoder_channel_assignment
                           };
                }

                #endregion
            }
            #endregion

            #region formB_format_info

            public class form_b_format_info
            {
                #region Variables

                public byte quantization_word_length_1;
                public byte quantization_word_length_2;
                public byte audio_sampling_frequency_1;
                public byte audio_sampling_frequency_2;
                public byte multi_channel_type;
                public byte channel_assignment;

                #endregion

                #region Constructors
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public form_b_format_info()
                {
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public form_b_format_info(BitStreamReader bar)
                {
                    Load(bar);
                }

                #endregion

                #region Methods

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public void Load(BitStreamReader bar)
                {
                    // Reads 32 bits in all: two 4-bit word lengths, two 4-bit sampling codes, 4
                    // reserved bits, a 4-bit multi-channel type, 5 reserved bits and a 3-bit
                    // channel assignment.
                    quantization_word_length_1 = (byte)bar.GetBits(4);
                    quantization_word_length_2 = (byte)bar.GetBits(4);

                    //	(6.2) audio_sampling_frequency -> byte (4 bits)             
                    //audio_sampling_frequency = 0b0000 -> 48КГц
                    //audio_sampling_frequency = 0b0001	-> 96КГц
                    //audio_sampling_frequency = 0b0010 -> 192КГц
                    //Бит audio_sampling_frequency_1 сообщает MLP FBRU частоту дискретизации для первичного потока (stream), что применительно к блюрею всегда равно либо 48КГц, либо 96КГц.
                    audio_sampling_frequency_1 = (byte)bar.GetBits(4);
                    audio_sampling_frequency_2 = (byte)bar.GetBits(4);

                    bar.GetBits(4);//reserved                    

                    multi_channel_type = (byte)bar.GetBits(4);

                    bar.GetBits(5);//reserved                            

                    channel_assignment = (byte)bar.GetBits(3);
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                public form_b_format_info Clone()
                {
                    // Every field is a byte, so a field-by-field copy is a full copy.
                    return new form_b_format_info
                           {
                               quantization_word_length_1 = quantization_word_length_1,
                               quantization_word_length_2 = quantization_word_length_2,
                               audio_sampling_frequency_1 = audio_sampling_frequency_1,
                               audio_sampling_frequency_2 = audio_sampling_frequency_2,
                               multi_channel_type = multi_channel_type,
                               channel_assignment = channel_assignment
                           };
                }

                #endregion
            }
            #endregion

            
            /// <summary>
            /// FormA is set for sync word 0xF8726FBA and FormB for 0xF8726FBB; CreateMaps prints
            /// them as mlp and truehd.
            /// </summary>
            public enum MlpForm
            {
                FormA = 0,
                FormB = 1
            }

            

            #endregion Classes
        }
        #endregion

        #endregion Classes

    }
}
