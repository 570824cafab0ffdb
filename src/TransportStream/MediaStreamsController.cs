/*
 * Turns a clip's elementary streams into one interleaved sequence of transport source packets. The
 * constructor builds one media stream per clip item, records each in an STN table, and wraps each
 * in a converter; every converter shares a single ArrivalTimeStamp. Callers then call
 * GetNextBuffer repeatedly. Each call picks the converter whose next packet arrives earliest,
 * breaking ties by buffer fill and interleaving audio by frame time, and returns one packet from
 * it. A converter is moved to deletedConverters once its stream reports the end.
 * Verification-buffer updates go to all live converters, and progress is reported in units of 2^20
 * bytes.
 */
namespace Muxer.TransportStream
{
    using Muxer.Events;

    #region Using Directives

    using Muxer.ClipInfo;
    using Muxer.Playlist;
    using Muxer.Project;
    using Muxer.Utils;

    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    #endregion

    /// <summary>
    ///     MediaStreamsController controls the convertion from media stream to source packets. MediaStreamsController iterates and control the key functions such as MuxDemux, MPEG2TSPacketizer and MPEG2TSModifier. 
    /// </summary>
    public class MediaStreamsController
    {
        #region Fields

        /// <summary>
        /// Counts GetNextBuffer calls that produced a packet. Progress is reported only when the
        /// low 16 bits are zero, that is on calls 0, 65536, 131072 and so on.
        /// </summary>
        private ulong m_GetNextCount;

        /// <summary>
        ///     Describes the muliplexing progress.
        /// </summary>
        public OnProgressDelegate progress;

        /// <summary>
        ///     Function used to read the media stream file.
        /// </summary>
        private OnStreamReadEvent onStreamRead;

        /// <summary>
        ///     Contains all MediaStreams registered in this controller.
        /// </summary>
        public List<MediaStream> mediaStreams;

        /// <summary>
        ///     Contains the converters of media streams.
        /// </summary>
        public List<MediaStreamToSourcePacketsConverter> converters;

        /// <summary>
        ///     Contains the converters of deleted media streams.
        /// </summary>
        public List<MediaStreamToSourcePacketsConverter> deletedConverters;

        /// <summary>
        ///     Holds STN table. Describes multiplexing order.
        /// </summary>
        private MoviePlayListFileMPLSPlayListPlayItemSTN_table m_STN_table;

        /// <summary>
        /// These stream-number counters start at 0. Each created stream of the matching kind takes
        /// the current value and then increments it, so two primary audio items get numbers 0 and
        /// 1.
        /// </summary>
        private byte secVideoStreamNumber;
        private byte audioStreamNumber;
        private byte secAudioStreamNumber;
        private byte presentationStreamNumber;
        private byte interactiveStreamNumber;

        /// <summary>
        /// Taken from clip.start_pts in the constructor and passed to every media stream that is
        /// created.
        /// </summary>
        private uint m_presentation_start_time;
        /// <summary>
        /// Starts at 0 and is only raised by OnLastPES, which is subscribed on the main stream
        /// alone.
        /// </summary>
        private uint m_presentation_end_time;

        public MediaStreamToSourcePacketsConverter PMP;

        /// <summary>
        /// Holds the arrival of the last accepted verification update. CalcVerificationBuffers
        /// ignores arrivals earlier than this value, and CreateVerificationBuffers sets it
        /// directly.
        /// </summary>
        public ulong prevArrival2 = 0;

        /// <summary>
        ///     The start pts
        /// </summary>
        public ulong StartPTS = 0;

        /// <summary>
        ///     Define the debugSPN11
        /// </summary>
        ulong debugSPN11;

        /// <summary>
        /// Set by GetNextBuffer to the PID of the converter it chose. The starting value is 0x1011.
        /// </summary>
        public int previousPID = 0x1011;

        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets Function to read the MediaStreamFile.
        /// </summary>
        /// <value>
        ///     The onStreamRead.
        /// </value>
        public OnStreamReadEvent OnStreamRead
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.onStreamRead;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The delegate is stored first so that the getter returns it even when there are
                // no converters.
                this.onStreamRead = value;

                // converters is a public field, so it is checked before the new delegate is pushed
                // to it. Only converters still in the live list get the new delegate; retired ones
                // in deletedConverters keep their old one.
                if (this.converters != null)
                {
                    for (int i = 0; i < converters.Count; i++)
                    {
                        this.converters[i].OnStreamRead = value;
                    }
                }
            }
        }
        #endregion

        #region Event Methods

        /// <summary>
        ///     Invokes the OnProgress event.
        /// </summary>
        /// <param name="value">
        ///     The value to report.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnProgress(int value)
        {
            // progress is a public field, and a null value simply means no progress reporting.
            if (this.progress != null)
            {
                this.progress.Invoke(value);
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        ///     Return first pid. Used when set rangeType for premuxed source.
        /// </summary>
        /// <returns>
        ///     The <see cref="ushort"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ushort GetMainPID()
        {
            // Registration order makes mediaStreams[0] the primary video when the clip names one,
            // and otherwise the first stream added after it. A null or empty list yields PID 0.
            if (this.mediaStreams != null && this.mediaStreams.Count > 0)
            {
                return this.mediaStreams[0].GetPID();
            }

            return 0;
        }

        /// <summary>
        ///     Get number of bytes to multiplex.
        /// </summary>
        /// <returns>
        ///     The <see cref="int"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetProgressMax()
        {
            // Sums the full input length of every registered stream. The shift by 20 gives the
            // same unit that GetNextBuffer reports from InFilePosition, so progress runs from 0 up
            // to this maximum. For example, 3221225472 bytes >> 20 = 3072.
            long size = 0;
            foreach (MediaStream ms in this.mediaStreams)
            {
                size += ms.InFileLength;
            }

            return (int)(size >> 20);
        }

        /// <summary>
        ///     Gets the STN_Table object.
        /// </summary>
        /// <value>
        ///     The STN_table.
        /// </value>
        public MoviePlayListFileMPLSPlayListPlayItemSTN_table STN_table
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.m_STN_table;
            }
        }
        #endregion

        #region Helper Methods

        /// <summary>
        ///     Build STN Tabel where specialize in this function
        /// </summary>
        /// <param name="clipItems">
        ///     The clipItems.
        /// </param>
        /// <param name="mst">
        ///     The mst.
        /// </param>
        /// <param name="isPrimary">
        ///     If true, its Primary, otherwise secondary
        /// </param>
        /// <returns>
        ///     Retuns the PlayList file.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private MoviePlayListFileMPLSPlayListPlayItemSTN_table AddMediaStreamsFromClipItem(ClipItem[] clipItems, MediaStreamType mst, bool isPrimary, bool isEnhancement = false)
        {
            // One list per STN loop. psvs2 collects entries for the enhancement-layer loop, and
            // they reuse the primary video entry type.
            List<MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream> psvs = new List<MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream>();
            List<MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_audio_stream> psas = new List<MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_audio_stream>();
            List<MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_video_stream> ssvs = new List<MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_video_stream>();
            List<MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_audio_stream> ssas = new List<MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_audio_stream>();
            List<MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream> spss = new List<MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream>();
            List<MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream> sigs = new List<MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream>();
            List<MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream> psvs2 = new List<MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream>();

            // Each item is resolved to a MediaStreamInfo, and then to a concrete stream class
            // chosen by its coding type. A coding type with no matching case leaves ms null, so
            // that item is neither registered nor listed.
            foreach (ClipItem item in clipItems)
            {
                string fileName = item.mes_file_name;
                long offset_ms = item.offset_ms;
                ulong startBlock = item.start_block;
                ulong endBlock = item.end_block;

                // The isPrimary flag is passed to the info lookup as well, so primary and
                // secondary items are described through the same call with different flags.
                MediaStreamInfo msi = MediaStreamInfo.GetMediaStreamInfo(fileName, isPrimary);
                MediaStream ms = null;

                switch (mst)
                {
                    case MediaStreamType.video:
                        {
                            switch (msi.StreamCodingType)
                            {
                                case StreamCodingInfo.StreamCodingType.x02:
                                    // Primary video always gets stream number 0. Secondary video
                                    // takes the secVideoStreamNumber counter, and the counter
                                    // advances.
                                    ms = new M2vMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? (byte)0 : this.secVideoStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.x1B:
                                    ms = new AvcMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? (byte)0 : this.secVideoStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.xEA:
                                    ms = new Vc1MediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? (byte)0 : this.secVideoStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.x20:
                                    ms = new MvcMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? (byte)0 : this.secVideoStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.x24:
                                    // The constructor scans clip.secondary_video twice, once plain
                                    // and once as enhancement. An x24 stream on the secondary path
                                    // is dropped in the plain pass so that it is registered only
                                    // in the enhancement pass.
                                    ms = new HevcMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? (byte)0 : this.secVideoStreamNumber++);
                                    if (!isPrimary && !isEnhancement)
                                    {
                                        ms = null;
                                    }
                                    break;
                            }

                            if (ms != null)
                            {
                                // Primary video goes straight into the primary video loop; no
                                // secondary or enhancement logic applies to it.
                                if (isPrimary)
                                {
                                    MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream primaryVideoStream = new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream();
                                    primaryVideoStream.stream_entry = ms.GetPlayListStremEntry();
                                    primaryVideoStream.stream_attributes = ms.GetPlayListStreamAttributes();

                                    psvs.Add(primaryVideoStream);
                                }
                                else
                                {
                                    MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_video_stream secondaryVideoStream = new MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_video_stream();

                                    // In the enhancement pass an x24 item lands in psvs2. Any
                                    // other coding type in that pass is discarded at the else
                                    // branch, because it was already registered during the plain
                                    // secondary pass. Each secondary video item therefore ends up
                                    // registered once.
                                    if (msi.StreamCodingType == StreamCodingInfo.StreamCodingType.x24)
                                    {
                                        MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream primaryVideoStream = new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_video_stream();
                                        primaryVideoStream.stream_entry = ms.GetPlayListStremEntry();
                                        primaryVideoStream.stream_attributes = ms.GetPlayListStreamAttributes();
                                        psvs2.Add(primaryVideoStream);
                                    }
                                    else if (!isEnhancement)
                                    {
                                        secondaryVideoStream.stream_entry = ms.GetPlayListStremEntry();
                                        secondaryVideoStream.stream_attributes = ms.GetPlayListStreamAttributes();
                                        ssvs.Add(secondaryVideoStream);
                                    }
                                    else
                                    {
                                        ms = null;
                                    }
                                }
                            }

                            break;
                        }

                    // Primary and secondary audio keep separate counters. The counter is chosen by
                    // isPrimary and consumed by whichever case builds the stream.
                    case MediaStreamType.audio:
                        {
                            switch (msi.StreamCodingType)
                            {
                                case StreamCodingInfo.StreamCodingType.x80:
                                    ms = new WavMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? this.audioStreamNumber++ : this.secAudioStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.x81:
                                    ms = new Ac3MediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? this.audioStreamNumber++ : this.secAudioStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.x82:
                                    ms = new DtsMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? this.audioStreamNumber++ : this.secAudioStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.x83:
                                    ms = new MlpMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? this.audioStreamNumber++ : this.secAudioStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.x84:
                                    ms = new Ec3PrimaryMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? this.audioStreamNumber++ : this.secAudioStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.x85:
                                    ms = new DtsHDExceptXLLMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? this.audioStreamNumber++ : this.secAudioStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.x86:
                                    ms = new DtsHDXLLMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? this.audioStreamNumber++ : this.secAudioStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.xA1:
                                    ms = new Ec3SecondaryMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? this.audioStreamNumber++ : this.secAudioStreamNumber++);
                                    break;
                                case StreamCodingInfo.StreamCodingType.xA2:
                                    ms = new DtsHDLBRMediaStream(this.presentation_start_time, msi, isPrimary, item, isPrimary ? this.audioStreamNumber++ : this.secAudioStreamNumber++);
                                    break;
                            }

                            // ms is null here only when the coding type matched no case, and then
                            // no STN entry is made.
                            if (ms != null)
                            {
                                if (isPrimary)
                                {
                                    MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_audio_stream primaryAudioStream = new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePrimary_audio_stream();
                                    primaryAudioStream.stream_entry = ms.GetPlayListStremEntry();
                                    primaryAudioStream.stream_attributes = ms.GetPlayListStreamAttributes();
                                    psas.Add(primaryAudioStream);
                                }
                                else
                                {
                                    MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_audio_stream secondaryAudioStream = new MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_audio_stream();
                                    secondaryAudioStream.stream_entry = ms.GetPlayListStremEntry();
                                    secondaryAudioStream.stream_attributes = ms.GetPlayListStreamAttributes();
                                    ssas.Add(secondaryAudioStream);
                                }
                            }

                            break;
                        }

                    case MediaStreamType.presentation:
                        {
                            // The HDR flag is derived from the item's PID alone. A presentation
                            // stream is always created and listed, whatever its coding type.
                            bool isHDR = StreamID.IsPresentationHDR(item.PID);
                            ms = new PesMediaStream(this.presentation_start_time, msi, item, this.presentationStreamNumber++, isHDR);
                            MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream PG = new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream();
                            PG.stream_entry = ms.GetPlayListStremEntry();
                            PG.stream_attributes = ms.GetPlayListStreamAttributes();
                            spss.Add(PG);
                            break;
                        }

                    case MediaStreamType.interactive:
                        {
                            // Same as the presentation case, but using the interactive HDR check,
                            // the interactive counter and the IG loop.
                            bool isHDR = StreamID.IsInteractiveHDR(item.PID);
                            ms = new IesMediaStream(this.presentation_start_time, msi, item, this.interactiveStreamNumber++, isHDR);
                            MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream IG = new MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream();
                            IG.stream_entry = ms.GetPlayListStremEntry();
                            IG.stream_attributes = ms.GetPlayListStreamAttributes();
                            sigs.Add(IG);
                            break;
                        }
                }

                // The order of these appends follows the constructor's calls: primary video,
                // primary audio, secondary video, secondary audio, PG, IG, then enhancement layer.
                // Converter order and the choice of the main stream both depend on this order.
                if (ms != null)
                {
                    this.mediaStreams.Add(ms);
                }
            } // foreach(ClipItem ...

            // Only the lists relevant to the current call are non-empty.
            return new MoviePlayListFileMPLSPlayListPlayItemSTN_table
            {
                Loop_primary_video_stream = psvs.ToArray(),
                Loop_IG_stream = sigs.ToArray(),
                Loop_primary_audio_stream = psas.ToArray(),
                Loop_secondary_video_stream = ssvs.ToArray(),
                Loop_secondary_audio_stream = ssas.ToArray(),
                Loop_PG_textST_stream = spss.ToArray(),
                Loop_enhancement_layer_video_stream = psvs2.ToArray()
            };
        }

        /// <summary>
        /// Defines the presentation_start_time .
        /// </summary>
        public uint presentation_start_time
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_presentation_start_time; }
        }

        /// <summary>
        /// Defines the presentation_end_time .
        /// </summary>
        public uint presentation_end_time
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_presentation_end_time; }
        }

        /// <summary>
        /// Called when OnLastPES .
        /// </summary>
        /// <param name="PTS">The PTS<see cref="uint"/>.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnLastPES(uint PTS)
        {
            // Keeps the largest PTS reported. For example, reports of 90000 and then 85000 leave
            // 90000.
            if (PTS > this.m_presentation_end_time)
            {
                this.m_presentation_end_time = PTS;
            }
        }
        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Constructor for the MediaStreamsController.
        /// </summary>
        /// <param name="TS_Recording_rate">
        ///     Transport Stream recording rate.
        /// </param>
        /// <param name="copy_permision_indicator">
        ///     Indicator for copyright. More details: BD-ROM_AV_Stream_Application_Format_Rev_4, 8.3.2.1 TP-extra_header.
        /// </param>
        /// <param name="arrival_time_stamp">
        ///     The Arrival time stamp.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MediaStreamsController(Clip clip, uint TS_Recording_rate, byte copy_permision_indicator, out ArrivalTimeStamp arrival_time_stamp, OnBufferUnderflow bufferUnderflow, OnUnrecognizedStream unrecognizedStream)
        {
            // TS_Recording_rate
            // For Blu-ray standard, this value shall be 192/188 times the transport rate of the
            // MPEG-2 transport stream which is a specific 27 MHz clock frequency that can be as high
            // as 48 Mbps. This value shall be the same value as the time reference stored in the
            // ClipInfo() for each Clip.
            // The arrival tick is 27 MHz * 188 divided by the recording rate, rounded up for the known rates.
            this.mediaStreams = new List<MediaStream>();
            // Created before any stream is added, because AddMediaStreamsFromClipItem appends to
            // mediaStreams.
            this.converters = new List<MediaStreamToSourcePacketsConverter>();
            this.deletedConverters = new List<MediaStreamToSourcePacketsConverter>();
            int first_arrival_time_stamp = (int)clip.first_arrival_time_stamp;
            // Must be set before the Add calls below, because every stream constructor reads
            // presentation_start_time.
            this.m_presentation_start_time = (uint)clip.start_pts;
            // Integer division truncates, and a TS_Recording_rate of 0 throws
            // DivideByZeroException here. For 250000 the result is 5076000000 / 250000 = 20304
            // exactly.
            uint tick = (uint)(5076000000L / TS_Recording_rate);
            // These overrides replace truncated results with rounded-up ticks for the listed
            // rates. For 8000000, 5076000000 / 8000000 = 634.5 truncates to 634 and becomes 635.
            // For 10212500 the value 497.04 becomes 498.
            if (TS_Recording_rate == 250000)
                tick = 20304;
            if (TS_Recording_rate == 1875000)
                tick = 2708;
            if (TS_Recording_rate == 4000000)
                tick = 1269;
            if (TS_Recording_rate == 8000000)
                tick = 635;
            if (TS_Recording_rate == 10212500)
                tick = 498;
            if (TS_Recording_rate == 13625000)
                tick = 373;
            if (TS_Recording_rate == 15987500)
                tick = 318;
            // This single ArrivalTimeStamp is handed out through the out parameter and also passed
            // to every converter created below.
            arrival_time_stamp = new ArrivalTimeStamp((ulong)first_arrival_time_stamp, tick, this.m_presentation_start_time);
            this.m_STN_table = new MoviePlayListFileMPLSPlayListPlayItemSTN_table();
            // Primary video is added only when the clip names a file for it. Without one, the
            // first stream registered becomes the main stream instead.
            if (clip.primary_video.mes_file_name != "")
            {
                ClipItem[] CI = new ClipItem[] { clip.primary_video };
                // Each call returns a whole table, but only its relevant loop is copied into
                // m_STN_table.
                m_STN_table.Loop_primary_video_stream = this.AddMediaStreamsFromClipItem(CI, MediaStreamType.video, true).Loop_primary_video_stream;
            }

            m_STN_table.Loop_primary_audio_stream = this.AddMediaStreamsFromClipItem(clip.primary_audio, MediaStreamType.audio, true).Loop_primary_audio_stream;
            m_STN_table.Loop_secondary_video_stream = this.AddMediaStreamsFromClipItem(clip.secondary_video, MediaStreamType.video, false).Loop_secondary_video_stream;
            m_STN_table.Loop_secondary_audio_stream = this.AddMediaStreamsFromClipItem(clip.secondary_audio, MediaStreamType.audio, false).Loop_secondary_audio_stream;
            m_STN_table.Loop_PG_textST_stream = this.AddMediaStreamsFromClipItem(clip.presentation_graphics, MediaStreamType.presentation, true).Loop_PG_textST_stream;
            m_STN_table.Loop_IG_stream = this.AddMediaStreamsFromClipItem(clip.interactive_graphics, MediaStreamType.interactive, true).Loop_IG_stream;
            // This is the enhancement pass over the same secondary_video items. It fills only the
            // enhancement-layer loop and registers only the x24 items.
            m_STN_table.Loop_enhancement_layer_video_stream = this.AddMediaStreamsFromClipItem(clip.secondary_video, MediaStreamType.video, false, true).Loop_enhancement_layer_video_stream;
            // The first registered stream is marked main. Only its last-PES event feeds
            // presentation_end_time, so no other stream extends the end time.
            if (this.mediaStreams.Count > 0)
            {
                this.mediaStreams[0].OnLastPacket += new OnLastPES(this.OnLastPES);
                this.mediaStreams[0].isMain = true;
            }

            // Converters are built in mediaStreams order, so at construction converters[i] wraps
            // mediaStreams[i]. GetNextBuffer's checks against converters[0] rely on the main
            // stream being first.
            foreach (MediaStream ms in this.mediaStreams)
            {
                MediaStreamToSourcePacketsConverter mstspc = new MediaStreamToSourcePacketsConverter(ms, copy_permision_indicator, arrival_time_stamp);
                // For a seamless clip, audio converters are capped at SeamlessDurationPTS, and
                // every stream is asked to emit a sequence end.
                if (clip.SeamlessDurationPTS > 0)
                {
                    if (mstspc.IsAudio())
                    {
                        mstspc.LastPTS = clip.SeamlessDurationPTS;
                    }

                    ms.NeedSeqEnd = true;
                }

                // Both callbacks are passed to each converter unchanged.
                mstspc.bufferUnderflow = bufferUnderflow;
                mstspc.unrecognizedStream = unrecognizedStream;
                this.converters.Add(mstspc);
            }
        }
        #endregion
        #region Public Methods

        /// <summary>
        ///     Retrieves the TS_program_map_section_2nd_loop_descriptor array from MediaStreams. More details: 5.6.1.2 The PSI of Stream Files, 5.6.1.2.1 Clip_stream file
        /// </summary>
        /// <returns>
        ///     The <see cref="TS_program_map_section_2nd_loop_descriptor[]"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TS_program_map_section_2nd_loop_descriptor[] GetTS_program_map_section_2nd_loop_descriptor()
        {
            // Fill PSI Table. //////////////////////////////////////////////////////////////////////////////////
            List<TS_program_map_section_2nd_loop_descriptor> TS_program_map_section_next_loop = new List<TS_program_map_section_2nd_loop_descriptor>();
            // One descriptor per registered stream, in registration order. Streams whose
            // converters were retired are still included, because mediaStreams is not shrunk when
            // a converter is removed.
            foreach (MediaStream ms in this.mediaStreams)
            {
                TS_program_map_section_next_loop.Add(ms.GetTS_program_map_section_2nd_loop_descriptor());
            }

            return TS_program_map_section_next_loop.ToArray();
        }

        /// <summary>
        ///     Retrieves the streams_in_ps array from MediaStreams. More details: 5.3.3.1.2 Structure of Clip Information file, 5.3.3.1.2.3 StreamCodingInfo() structure.
        /// </summary>
        /// <returns>
        ///     The <see cref="streams_in_ps[]"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public streams_in_ps[] Getstreams_in_ps()
        {
            // Built the same way as the PMT descriptors: one entry per registered stream, in
            // registration order.
            List<streams_in_ps> listisp = new List<streams_in_ps>();
            foreach (MediaStream ms in this.mediaStreams)
            {
                listisp.Add(ms.GetClipInfo_streams_in_ps());
            }

            return listisp.ToArray();
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        public long GetNextArrival(ulong SPNCount)
        {
            // Returns -1 when every converter has been retired. Otherwise it returns the arrival
            // of the converter GetNextSourceConverter would pick, which also keeps that method
            // from indexing an empty list.
            if (this.converters.Count == 0)
            {
                return -1;
            }

            return (long)this.GetNextSourceConverter(SPNCount).GetNextArrival(SPNCount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateVerificationBuffers(ulong SPNCount, ulong arrival, ulong startArrival)
        {
            // Seeds prevArrival2, so later CalcVerificationBuffers calls are accepted from this
            // arrival onward.
            this.prevArrival2 = arrival;
            for (int i = 0; i < this.converters.Count; i++)
            {
                this.converters[i].SetPrevArrival(arrival, startArrival);
                // Each converter gets an initial update with PID -1, no frame start, and zero
                // times and sizes, all at the starting arrival.
                this.converters[i].CalcVerificationBuffers(-1, false, 0, 0, 0, 0, arrival, SPNCount);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalcVerificationBuffers(int PID, bool frameStart, ulong currentPTS, ulong currentDTS, int dataSize, long PES_data_size, ulong arrival, ulong SPNCount)
        {
            // Out-of-order updates are dropped, while equal arrivals pass. After 1000, an arrival
            // of 999 is ignored and 1000 is accepted.
            if (arrival < this.prevArrival2)
            {
                return;
            }

            this.prevArrival2 = arrival;
            for (int i = 0; i < this.converters.Count; i++)
            {
                // Every live converter sees every update, not just the one whose PID matches.
                this.converters[i].CalcVerificationBuffers(PID, frameStart, currentPTS + this.StartPTS, currentDTS + this.StartPTS, dataSize, PES_data_size, arrival, SPNCount);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MediaStreamToSourcePacketsConverter GetNextSourceConverter(ulong SPNCount)
        {
            // converters[0] is read without a count check, so callers must ensure at least one
            // converter remains, as GetNextArrival and GetNextBuffer do.
            ulong arrival = this.converters[0].GetNextArrival(SPNCount);
            MediaStreamToSourcePacketsConverter mstspcMin = this.converters[0];
            long bufferSize = this.converters[0].GetMainBufferSize100();
            bool isConverter0PSBuffer1FramesInsertion = false;
            // When converter 0 is video and its EB1 holds fewer than two frames, the buffer-size
            // tie-break below is switched off. A later converter with an equal arrival then cannot
            // take the pick.
            if (mstspcMin.IsVideo() && mstspcMin.videoBuffer != null && mstspcMin.videoBuffer.EB1.frames.Length < 2)
            {
                isConverter0PSBuffer1FramesInsertion = true;
            }

            // The strict "less than" keeps the earliest index among equal arrivals unless the
            // buffer-size rule applies.
            for (int i = 1; i < this.converters.Count; i++)
            {
                ulong cur = this.converters[i].GetNextArrival(SPNCount);
                if (cur < arrival)
                {
                    arrival = cur;
                    mstspcMin = this.converters[i];
                    bufferSize = this.converters[i].GetMainBufferSize100();
                }

                // Ties are broken toward the smaller main buffer fill. With arrivals 500 and 500
                // and fills 80 and 40, the second converter wins. A converter just chosen by the
                // branch above never triggers this one, because its fill equals bufferSize.
                if (!isConverter0PSBuffer1FramesInsertion && cur == arrival && this.converters[i].GetMainBufferSize100() < bufferSize)
                {
                    arrival = this.converters[i].GetNextArrival(SPNCount);
                    mstspcMin = this.converters[i];
                    bufferSize = this.converters[i].GetMainBufferSize100();
                    this.debugSPN11 = SPNCount;
                }
            }

            // When the pick is audio, other audio converters with the same next arrival and
            // non-empty B4 can take over. The loop starts at index 1, so converter 0 is never a
            // candidate here.
            if (mstspcMin.IsAudio() && mstspcMin.audioBuffer != null)
            {
                long pts = mstspcMin.audioBuffer.B4.GetMinFramePTS();
                for (int i = 1; i < this.converters.Count; i++)
                {
                    if (this.converters[i].IsAudio() && this.converters[i] != mstspcMin && this.converters[i].GetNextArrival(SPNCount) == mstspcMin.GetNextArrival(SPNCount) && this.converters[i].audioBuffer.B4.GetSize() > 0)
                    {
                        // Interleave audio by frame level.
                        long ptsCompare = this.converters[i].audioBuffer.B4.GetMinFramePTS() + this.converters[i].audioBuffer.B4.GetDurationPTS();
                        // A candidate wins when its first frame ends before the current pick's
                        // first frame ends. For example, a pick at 9000 with duration 2880 ends at
                        // 11880, and a candidate at 6000 with duration 2880 ends at 8880, so the
                        // candidate wins. pts and the pick then move to the candidate for later
                        // comparisons.
                        long pts2 = pts + mstspcMin.audioBuffer.B4.GetDurationPTS();
                        if (ptsCompare < pts2)
                        {
                            pts = this.converters[i].audioBuffer.B4.GetMinFramePTS();
                            arrival = this.converters[i].GetNextArrival(SPNCount);
                            mstspcMin = this.converters[i];
                            bufferSize = this.converters[i].GetMainBufferSize100();
                        }
                    }
                }
            }

            return mstspcMin;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MediaStreamToSourcePacketsConverter GetNextSourceConverterExceptVideo(ulong SPNCount)
        {
            // With fewer than two converters this returns null, even when the only remaining
            // converter is not video.
            if (this.converters.Count <= 1)
            {
                return null;
            }

            ulong arrival = this.converters[0].GetNextArrival(SPNCount);
            MediaStreamToSourcePacketsConverter mstspcMin = this.converters[0];
            long bufferSize = this.converters[0].GetMainBufferSize100();
            // i ends at the index of the first non-video converter. The search and the audio
            // interleave below both start after it.
            int i = 0;
            // Skips leading video converters. If every converter is video, null is returned.
            while (mstspcMin.IsVideo())
            {
                if (i + 1 >= this.converters.Count)
                {
                    return null;
                }

                i++;
                arrival = this.converters[i].GetNextArrival(SPNCount);
                mstspcMin = this.converters[i];
                bufferSize = this.converters[i].GetMainBufferSize100();
            }

            for (int j = i + 1; j < this.converters.Count; j++)
            {
                ulong cur = this.converters[j].GetNextArrival(SPNCount);
                if (cur < arrival)
                {
                    arrival = cur;
                    mstspcMin = this.converters[j];
                    bufferSize = this.converters[j].GetMainBufferSize100();
                }

                // Unlike GetNextSourceConverter, this search has no EB1 frame-count guard, so
                // equal arrivals are always broken by the smaller buffer fill.
                if (cur == arrival && this.converters[j].GetMainBufferSize100() < bufferSize)
                {
                    arrival = this.converters[j].GetNextArrival(SPNCount);
                    mstspcMin = this.converters[j];
                    bufferSize = this.converters[j].GetMainBufferSize100();
                }
            }

            if (mstspcMin.IsAudio() && mstspcMin.audioBuffer != null)
            {
                long pts = mstspcMin.audioBuffer.B4.GetMinFramePTS();
                for (int j = i + 1; j < this.converters.Count; j++)
                {
                    if (this.converters[j].IsAudio() && this.converters[j] != mstspcMin && this.converters[j].GetNextArrival(SPNCount) == mstspcMin.GetNextArrival(SPNCount) && this.converters[j].audioBuffer.B4.GetSize() > 0)
                    {
                        // Interleave audio by frame level.
                        long ptsCompare = this.converters[j].audioBuffer.B4.GetMinFramePTS() + this.converters[j].audioBuffer.B4.GetDurationPTS();
                        long pts2 = pts + mstspcMin.audioBuffer.B4.GetDurationPTS();
                        if (ptsCompare < pts2)
                        {
                            pts = this.converters[j].audioBuffer.B4.GetMinFramePTS();
                            arrival = this.converters[j].GetNextArrival(SPNCount);
                            mstspcMin = this.converters[j];
                            bufferSize = this.converters[j].GetMainBufferSize100();
                        }
                    }
                }
            }

            // A pick with no read buffer is retired on the spot. Its stream buffer is handed back
            // to the matching stream, it is removed from the live list, and null is returned, so
            // the caller gets no packet on this call.
            if (mstspcMin.GetReadBuffer() == null)
            {
                foreach (MediaStream ms in this.mediaStreams)
                {
                    if (ms.GetPID() == mstspcMin.GetPID())
                    {
                        ms.StreamBuffer = mstspcMin.GetStreamBuffer();
                        this.deletedConverters.Add(mstspcMin);
                        break;
                    }
                }

                // The converter is removed even when no stream matched its PID; it is added to
                // deletedConverters only on a match.
                this.converters.Remove(mstspcMin);
                return null;
            }

            return mstspcMin;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveMediaStream(MediaStreamToSourcePacketsConverter minArrivalConverter, int currentPID, long audioPTS, long currentDTS, int dataSize, long PES_data_size, ulong inFactArrival, ulong SPNCount)
        {
            // The stream is found by PID. A final verification update runs only on the converter
            // being retired. frameStart is true when audioPTS is positive, and both times are
            // offset by StartPTS.
            foreach (MediaStream ms in this.mediaStreams)
            {
                if (ms.GetPID() == minArrivalConverter.GetPID())
                {
                    try
                    {
                        minArrivalConverter.CalcVerificationBuffers(currentPID, audioPTS > 0, (ulong)audioPTS + this.StartPTS, (ulong)currentDTS + this.StartPTS, dataSize, PES_data_size, inFactArrival, SPNCount);
                    }
                    catch
                    {
                    }

                    // The stream takes over the converter's buffer after the final update, so the
                    // buffer includes that update.
                    ms.StreamBuffer = minArrivalConverter.GetStreamBuffer();
                    this.deletedConverters.Add(minArrivalConverter);
                    break;
                }
            }

            // Removal happens whether or not a stream matched, so the converter never stays in the
            // live list.
            this.converters.Remove(minArrivalConverter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetNextBuffer(out long PTS, out long frameSize, out bool end_of_frame, out int I_fields_count, ulong SPNCount, out int currentPID, out long audioPTS, out long currentDTS, out ulong inFactArrival, out int dataSize, out long PES_data_size, int clipID, ref ulong arrivalSynchronizationVideo3D, out bool endOfGOP, bool exceptVideo)
        {
            // Defaults for the outputs that GetNext does not set on its own.
            I_fields_count = 1;
            PTS = -1;
            frameSize = 0;
            end_of_frame = false;
            endOfGOP = false;
            MediaStreamToSourcePacketsConverter minArrivalConverter = null;
            // In except-video mode the selector may retire a converter and return null; in normal
            // mode an empty list skips selection altogether.
            if (exceptVideo)
            {
                // In except-video mode this can return null; no packet is produced then.
                minArrivalConverter = this.GetNextSourceConverterExceptVideo(SPNCount);
            }
            else if (this.converters.Count != 0)
            {
                minArrivalConverter = this.GetNextSourceConverter(SPNCount);
            }

            // With no converter left, or only video ones in except-video mode, there is no packet.
            if (minArrivalConverter == null)
            {
                currentPID = 0;
                audioPTS = -1;
                currentDTS = -1;
                inFactArrival = 0;
                dataSize = 0;
                PES_data_size = 0;
                return null;
            }

            // Remove media stream.
            bool removeConverterFlag = false;

            // Recorded before GetNext runs, so it holds the chosen converter's PID even if that
            // converter is removed below.
            this.previousPID = minArrivalConverter.GetPID();

            // Produces one source packet and reports, through removeConverterFlag, whether this
            // converter's stream has ended.
            byte[] sourcePacket = minArrivalConverter.GetNext(out removeConverterFlag, out PTS, out frameSize, out end_of_frame, SPNCount, out currentPID, out audioPTS, out currentDTS, out inFactArrival, out dataSize, out PES_data_size, ref arrivalSynchronizationVideo3D, out endOfGOP);
            I_fields_count = minArrivalConverter.I_fields_count();

            // Frame timing is passed on only for converter 0, secondary video PIDs and PID 0x1011.
            // Any other packet reports PTS -1 and no end of frame. This check runs before removal,
            // so converters[0] still includes the chosen converter.
            if (minArrivalConverter != this.converters[0] && !StreamID.IsSecondaryVideo(currentPID) && currentPID != 0x1011)
            {
                PTS = -1;
                end_of_frame = false;
            }

            // When the first converter is not video, end_of_frame is never reported, whichever
            // stream supplied the packet.
            if (!this.converters[0].IsVideo())
            {
                end_of_frame = false;
            }

            // Retirement comes after the checks above, which rely on the converter still being in
            // the list.
            if (removeConverterFlag)
            {
                this.RemoveMediaStream(minArrivalConverter, currentPID, audioPTS, currentDTS, dataSize, PES_data_size, inFactArrival, SPNCount);
            }

            // Progress sums InFilePosition over all registered streams, including retired ones,
            // shifted to the unit of GetProgressMax. The first call reports because the counter is
            // still 0 at that point.
            if (this.progress != null && (this.m_GetNextCount & 0xffff) == 0)
            {
                // Refresh progressbar.
                long size = 0;
                foreach (MediaStream ms in this.mediaStreams)
                {
                    size += ms.InFilePosition;
                }

                this.progress((int)(size >> 20));
            }

            // Incremented only on calls that reach this point; calls that return null early leave
            // the counter unchanged.
            this.m_GetNextCount++;
            return sourcePacket;
        }

        /// <summary>
        /// Chooses the branch in AddMediaStreamsFromClipItem and, with it, the STN loop that the
        /// created streams are listed in.
        /// </summary>
        private enum MediaStreamType
        {
            video,
            audio,
            presentation,
            interactive
        }

        /// <summary>
        /// Receives progress values in units of 2^20 bytes, on the same scale as GetProgressMax.
        /// </summary>
        public delegate void OnProgressDelegate(int value);
    }
}
