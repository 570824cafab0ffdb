/*
 * Holds one clip's input streams and muxes them into a single transport stream file through
 * Transport_stream_writer, carrying buffer and timing state from clips muxed before it so the two
 * can be joined. A caller fills in the clip items and calls Mux, passing earlier clips. Mux seeds
 * the writer with merged buffers from one earlier clip and moves the arrival clock forward, then
 * writes the stream. It keeps its own buffers and end arrival for the next clip, records an ATC
 * delta in each earlier clip's info, and re-muxes when the timing still does not fit. Progress and
 * abort pass through OnProgress, and offset bytes in one PID are patched through onStreamRead.
 * FilesForCopy is a separate source/destination path pair, and GetSizeM2TS totals the input file
 * sizes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml.Serialization;
using Muxer.Utils;
using Muxer.Events;
using Muxer.Buffers;
using Muxer.TransportStream;
using Muxer.ObjectEditorAttributes;
using Muxer.ClipInfo;

namespace Muxer.Project
{
    /// <summary>
    /// PropertySorter orders the two path properties by their PropertyOrder values in a property
    /// editor.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class FilesForCopy : FilterablePropertyBase
    {
        private string m_sourceFile;
        private string m_destinationFile;

        [PropertyOrder(10)]
        public string SourceFile
        {
            get { return m_sourceFile; }
            set { m_sourceFile = value; }
        }
        [PropertyOrder(20)]
        public string DestinationFile
        {
            get { return m_destinationFile; }
            set { m_destinationFile = value; }
        }
        public FilesForCopy()
        {
        }
    }
    [
    System.ComponentModel.TypeConverter(typeof(PropertySorter))
    ]
    public class Clip : FilterablePropertyBase
    {
        /// <summary>
        /// Only the values 0 and 3 are defined, and each carries its own number as its Description
        /// text.
        /// </summary>
        public enum Copy_permision_indicator : int
        {
            [Description("0")]
            cpi0 = 0,
            [Description("3")]
            cpi3 = 3,
        }

        /// <summary>
        /// Mux sets InProcess for the length of a call and sets IsMuxed when the call ends,
        /// including the early return for an empty or aborted clip.
        /// </summary>
        public bool InProcess = false;
        public bool IsMuxed = false;
        public bool AllowMuxInThread = true;

        /// <summary>
        /// Nothing in this class reads the following ID lists and seamless flags except
        /// PrevClipBDID, which MinPrevClipBDID uses.
        /// </summary>
        public List<int> MainEyePrevClipID = new List<int>();
        public bool IsInterleaved = false;
        public long SeamlessDurationPTS = 0;

        public bool IsSeamless = false;
        public List<int> PrevClipBDID = new List<int>();

        public bool IsSSIFClip = false;

        /// <summary>
        /// These fields hold what the writer left behind after this clip's Mux. A later clip's Mux
        /// reads them through its prevClip list to continue buffers and timing.
        /// </summary>
        private StreamBuffer[] buffers = null;
        private MediaStreamToSourcePacketsConverter[] converters = null;
        private ArrivalTimeStamp start_arrival = null;
        private ArrivalTimeStamp end_arrival = null;
        /// <summary>
        /// A later clip's Mux writes this field while this clip is its predecessor. The largest
        /// value across all predecessors moves the arrival clock forward.
        /// </summary>
        private long timeToAdd = 0;
        private long TBsysTimeToEmpty = 0;

        /// <summary>
        /// Set from the progress callback's abort flag. Mux checks it on entry and again before the
        /// seamless re-mux checks.
        /// </summary>
        private bool Abort = false;
        private int m_progressMaximum = 0;
        /// <summary>
        /// Each Mux call creates a new writer here.
        /// </summary>
        private Transport_stream_writer tsw = null;

        int[] mvcOffsetSequences = null;
        /// <summary>
        /// The property can be set but not read. A non-null array at Mux time attaches onStreamRead
        /// to the writer, and each entry gives the value written into the matching slot.
        /// </summary>
        public int[] MVCOffsetSequences
        {
            set
            {
                mvcOffsetSequences = value;
            }
        }

        [XmlIgnore]
        public int MinPrevClipBDID
        {
            // An empty list gives -1. Any other list gives its smallest ID.
            get
            {
                if (PrevClipBDID.Count == 0)
                    return -1;

                return PrevClipBDID.Min();
            }
        }

        // Events
        public delegate void OnAbortDelegate(out bool abort);

        [XmlIgnore]
        public OnAbortDelegate abortDelegate;

        /// <summary>
        /// Called with the fraction of work done, from 0 to 1. Setting abort to true asks the mux
        /// to stop.
        /// </summary>
        public delegate void OnProgressDelegate(float value, out bool abort);
        [XmlIgnore]
        public OnProgressDelegate progress;

        [XmlIgnore]
        public Muxer.Events.OnBufferUnderflow OnBufferUnderflow;

        [XmlIgnore]
        public Muxer.Events.OnUnrecognizedStream OnUnrecognizedStream;

        [XmlIgnore]
        public Muxer.Events.OnWriteTSPack OnWriteTSPack;

        /// <summary>
        /// The item arrays start empty rather than null, so IsEmpty and GetSizeM2TS can read Length
        /// without a null check.
        /// </summary>
        private uint _file_index = 0;
        private Copy_permision_indicator _copy_permision_indicator = Copy_permision_indicator.cpi0;
        private uint _first_arrival_time_stamp = 68446440;
        private long _start_pts = 54000000;
        private VideoClipItem _primary_video = new VideoClipItem();
        private AudioClipItem[] _primary_audio = new AudioClipItem[0];
        private SecondaryVideoClipItem[] _secondary_video = new SecondaryVideoClipItem[0];
        private SecondaryAudioClipItem[] _secondary_audio = new SecondaryAudioClipItem[0];
        private PresentationGraphicsClipItem[] _presentation_graphics = new PresentationGraphicsClipItem[0];
        private InteractiveGraphicsClipItem[] _interactive_graphics = new InteractiveGraphicsClipItem[0];

        [PropertyOrder(0)]
        public uint file_index { get { return _file_index; } set { _file_index = value; } }
        [PropertyOrder(10)]
        [TypeConverter(typeof(EnumTypeConverter))]
        public Copy_permision_indicator copy_permision_indicator { get { return _copy_permision_indicator; } set { _copy_permision_indicator = value; } }
        [PropertyOrder(20)]
        public uint first_arrival_time_stamp { get { return _first_arrival_time_stamp; } set { _first_arrival_time_stamp = value; } }
        [PropertyOrder(30)]
        public long start_pts { get { return _start_pts; } set { _start_pts = value; } }
        [PropertyOrder(40)]
        public VideoClipItem primary_video { get { return _primary_video; } set { _primary_video = value; } }
        [PropertyOrder(50)]
        [TypeConverter(typeof(ArrayTypeConverter))]
        public AudioClipItem[] primary_audio { get { return _primary_audio; } set { _primary_audio = value; } }
        [PropertyOrder(60)]
        [TypeConverter(typeof(ArrayTypeConverter))]
        public SecondaryVideoClipItem[] secondary_video { get { return _secondary_video; } set { _secondary_video = value; } }
        [PropertyOrder(70)]
        [TypeConverter(typeof(ArrayTypeConverter))]
        public SecondaryAudioClipItem[] secondary_audio { get { return _secondary_audio; } set { _secondary_audio = value; } }
        [PropertyOrder(80)]
        [TypeConverter(typeof(ArrayTypeConverter))]
        public PresentationGraphicsClipItem[] presentation_graphics { get { return _presentation_graphics; } set { _presentation_graphics = value; } }
        [PropertyOrder(90)]
        [TypeConverter(typeof(ArrayTypeConverter))]
        public InteractiveGraphicsClipItem[] interactive_graphics { get { return _interactive_graphics; } set { _interactive_graphics = value; } }

        public bool IsEmpty
        {
            // A clip counts as empty only when the primary video has an empty mes_file_name and
            // every item array has length 0. Any exception here, such as a null primary_video or a
            // null array, also counts as empty.
            get
            {
                try
                {
                    if (primary_video.mes_file_name != "") return false;
                    if (primary_audio.Length > 0) return false;
                    if (secondary_video.Length > 0) return false;
                    if (secondary_audio.Length > 0) return false;
                    if (presentation_graphics.Length > 0) return false;
                    if (interactive_graphics.Length > 0) return false;
                    return true;
                }
                catch
                {
                    return true;
                }
            }
        }
        /// <summary>
        /// Turns the writer's raw progress count into a fraction of m_progressMaximum. For example,
        /// 250 with a maximum of 1000 reports 0.25, and a maximum of 0 reports 0 so there is no
        /// division by zero.
        /// </summary>
        public void OnProgress(int value, out bool abort)
        {
            abort = false;

            if (progress != null)
            {
                if (m_progressMaximum == 0)
                {
                    progress(0, out abort);
                }
                else
                {
                    progress((float)value / (float)m_progressMaximum, out abort);
                }

                // Abort is overwritten on every callback, so a later false reply clears an earlier
                // true one. When no progress delegate is attached, Abort is never changed here.
                Abort = abort;
            }
        }
        /// <summary>
        /// Compares 20 bytes starting at idx with a fixed byte pattern. On a match it returns idx +
        /// 26, the position of the first field after the pattern and a further 6 bytes. On no match
        /// it returns -1, and an index past the end of data also ends in -1 through the catch.
        /// </summary>
        private int checkOffsetSeq(byte[] data, int idx)
        {
            try
            {
                // Затычка FMWADec output
                if (data[idx + 0] == 0x17 &&
                    data[idx + 1] == 0xEE &&
                    data[idx + 2] == 0x8C &&
                    data[idx + 3] == 0x60 &&
                    data[idx + 4] == 0xF8 &&
                    data[idx + 5] == 0x4D &&
                    data[idx + 6] == 0x11 &&
                    data[idx + 7] == 0xD9 &&
                    data[idx + 8] == 0x8C &&
                    data[idx + 9] == 0xD6 &&
                    data[idx + 10] == 0x08 &&
                    data[idx + 11] == 0x00 &&
                    data[idx + 12] == 0x20 &&
                    data[idx + 13] == 0x0C &&
                    data[idx + 14] == 0x9A &&
                    data[idx + 15] == 0x66 &&
                    data[idx + 16] == 0x4F &&
                    data[idx + 17] == 0x46 &&
                    data[idx + 18] == 0x4D &&
                    data[idx + 19] == 0x44)
                {
                    return idx + 19 + 7;
                }
                else
                {
                    return -1;
                }
            }
            catch
            { }
            return -1;
        }
        /// <summary>
        /// Only packets on PID 0x1012 are patched, and only when offset values were supplied.
        /// Patching happens in place in the buffer the writer passed in.
        /// </summary>
        private void onStreamRead(int PID, byte[] data)
        {
            if (PID != 0x1012) return;
            if (mvcOffsetSequences == null) return;
            if (mvcOffsetSequences.Length == 0) return;
            if (data == null) return;

            // Stopping 30 bytes short of the end keeps the pattern and its following header fields
            // mostly inside the array. Only the first match in a buffer is patched, because of the
            // break below.
            for (int i = 0; i < data.Length - 30; i++)
            {
                int idx = checkOffsetSeq(data, i);
                if (idx > 0)
                {
                    // The low 6 bits of the first byte give the count of outer rounds, and the
                    // whole second byte gives the count of slots per round. For example, 0x43 and
                    // 2 mean 3 rounds of 2 slots. That is 6 bytes in all, starting 4 bytes after
                    // idx, with entry j used for both slots of round j.
                    int TextOffsetSequenceNumber = data[idx];
                    TextOffsetSequenceNumber &= 0x3F;
                    int BackgroundVideoOffsetSequenceNumber = data[idx + 1];

                    idx += 4;
                    for (int j = 0; j < TextOffsetSequenceNumber; j++)
                    {
                        for (int k = 0; k < BackgroundVideoOffsetSequenceNumber; k++)
                        {
                            // An entry of 0xFF means leave this slot alone; idx still steps
                            // past it. Outer rounds past the end of the array write nothing.
                            if (j < mvcOffsetSequences.Length && mvcOffsetSequences[j] != 0xFF)
                            {
                                // A non-negative entry gets its top bit set, so 5 becomes 0x85. A
                                // negative entry is written only as its low byte: -3 becomes 0xFD,
                                // with no OR applied.
                                byte bt = (byte)mvcOffsetSequences[j];
                                if (mvcOffsetSequences[j] >= 0)
                                {
                                    bt |= 0x80;
                                }
                                data[idx] = bt;
                            }
                            idx++;
                        }
                    }

                    break;
                }
            }
        }
        /// <summary>
        /// Builds a new array. Each VideoBuffer or AudioBuffer slot is replaced by the result of
        /// its Clone(), and any other buffer type keeps the original object in the new slot. An
        /// AudioBuffer extension is also replaced by its Clone(). A null input gives null.
        /// </summary>
        private StreamBuffer[] CloneBuffers(StreamBuffer[] buffers)
        {
            if (buffers == null)
            {
                return null;
            }

            StreamBuffer[] newbuffers = new StreamBuffer[buffers.Length];
            for (int i = 0; i < buffers.Length; i++)
            {
                newbuffers[i] = buffers[i];

                if (buffers[i] is VideoBuffer)
                {
                    newbuffers[i] = ((VideoBuffer)buffers[i]).Clone();
                }
                if (buffers[i] is AudioBuffer)
                {
                    newbuffers[i] = ((AudioBuffer)buffers[i]).Clone();
                }

                if (buffers[i].BufferExt != null && buffers[i].BufferExt is AudioBuffer)
                {
                    newbuffers[i].BufferExt = ((AudioBuffer)buffers[i].BufferExt).Clone();
                }
            }
            return newbuffers;
        }
        /// <summary>
        /// Returns the first buffer with a matching PID, or null when none matches. A null array
        /// throws, which the caller's catch handles.
        /// </summary>
        private StreamBuffer getBufferByPID(StreamBuffer[] buffers, int PID)
        {
            for (int i = 0; i < buffers.Length; i++)
            {
                if (buffers[i].PID == PID)
                {
                    return buffers[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Compares aBuffer2 with aBuffer in this order: larger B4 size gives 1, then equal size
        /// with a later minimum frame PTS gives 2, then a later end (minimum PTS plus duration)
        /// gives 3. Anything else gives 0. Case 3 can apply even when aBuffer2 is smaller.
        /// </summary>
        private int isBiggestAudioBuffer(AudioBuffer aBuffer, AudioBuffer aBuffer2)
        {
            if (aBuffer2.B4.GetSize() > aBuffer.B4.GetSize())
            {
                return 1;
            }
            if (aBuffer2.B4.GetSize() == aBuffer.B4.GetSize() && aBuffer2.B4.GetMinFramePTS() > aBuffer.B4.GetMinFramePTS())
            {
                return 2;
            }
            if (aBuffer2.B4.GetMinFramePTS() + aBuffer2.B4.GetDurationPTS() > aBuffer.B4.GetMinFramePTS() + aBuffer.B4.GetDurationPTS())
            {
                return 3;
            }
            return 0;
        }
        /// <summary>
        /// Starts from clones of the chosen earlier clip's buffers. Into each audio buffer it adds
        /// the frames of the same-PID audio buffer from every other earlier clip, along with its
        /// extension frames when both sides have one. The merged buffer is re-cloned after each
        /// join.
        /// </summary>
        private StreamBuffer[] getBiggestAudioBuffers(List<Clip> prevClip, int prevClipIdx)
        {
            StreamBuffer[] result = CloneBuffers(prevClip[prevClipIdx].buffers);

            try
            {
                for (int i = 0; i < result.Length; i++)
                {
                    if (!(result[i] is AudioBuffer))
                    {
                        continue;
                    }
                    for (int j = 0; j < prevClip.Count; j++)
                    {
                        if (j == prevClipIdx)
                        {
                            continue;
                        }
                        AudioBuffer resAudio = (AudioBuffer)result[i];

                        // Get buffers from another clip
                        StreamBuffer buffAudio = getBufferByPID(prevClip[j].buffers, resAudio.PID);
                        if (buffAudio is AudioBuffer)
                        {
                            AudioBuffer aBuffer = (AudioBuffer)buffAudio;

                            // Join buffers
                            resAudio.AddFramesFrom(aBuffer);

                            // Передача фреймов аудио расширения
                            if (resAudio.BufferExt != null && aBuffer.BufferExt != null)
                            {
                                ((AudioBuffer)resAudio.BufferExt).AddFramesFrom((AudioBuffer)aBuffer.BufferExt);
                            }

                            result[i] = resAudio.Clone();
                        }
                    }
                }
            }
            catch
            {
                // Any failure throws away the partial merge and returns plain clones of the chosen
                // clip's buffers. If that clip has no buffers, the result is null.
                return CloneBuffers(prevClip[prevClipIdx].buffers);
            }
            return result;
        }

        public void Mux(string fileName, Clpi clpi, OnLogOutputEvent logCompile, List<Clip> prevClip, List<Clpi> prevClpi, int prevClipIdx,
            List<Clip> mainEyePrevClip, Clpi mainEyeClip, Clpi secEyeClip, bool fakeMux, int repeatLast32BlockForSeamless)
        {
            InProcess = true;

            bool allowUseOldAudio = true;

            // Nothing is written for an empty or aborted clip. The clip is still marked as muxed
            // so callers treat it as done.
            if (IsEmpty || Abort)
            {
                InProcess = false;
                IsMuxed = true;
                return;
            }

            tsw = new Transport_stream_writer(this, fileName, clpi.clip_info.TS_recording_rate, OnBufferUnderflow, OnUnrecognizedStream);
            if (mvcOffsetSequences != null)
            {
                tsw.OnStreamRead = new Muxer.Events.OnStreamReadEvent(this.onStreamRead);
            }

            // The maximum is read before the progress hook is attached, so OnProgress can divide
            // by it from the first callback.
            m_progressMaximum = tsw.GetProgressMax();
            tsw.progress = new Transport_stream_writer.OnProgressDelegate(this.OnProgress);
            tsw.OnWriteTSPack = OnWriteTSPack;
            tsw.ip = ip;
            tsw.hid = hid;
            tsw.repeatLast32BlockForSeamless = repeatLast32BlockForSeamless;

            int prevClipIdx2 = prevClipIdx;
            // The carry-over from an earlier clip runs only when both earlier lists are non-empty
            // and the chosen earlier clip has buffers left from its own Mux.
            if (prevClip != null && prevClpi != null && prevClip.Count > 0)
            {
                if (prevClip[prevClipIdx2].buffers != null)
                {
                    // Twice the presentation span of the first STC sequence of the first ATC
                    // sequence in the earlier clip. For example, a start of 100 and an end of
                    // 1,000,100 give 2,000,000.
                    long STC_OFFSET = ((prevClpi[prevClipIdx2].sequence_info.ATC_sequences[0].STC_sequences[0].presentation_end_time - prevClpi[prevClipIdx2].sequence_info.ATC_sequences[0].STC_sequences[0].presentation_start_time) * 2);

                    ArrivalTimeStamp currentArrival = tsw.GetCurrentArrival();
                    ArrivalTimeStamp end_arrival = prevClip[prevClipIdx2].end_arrival;
                    ArrivalTimeStamp NewStartArrival = currentArrival;

                    StreamBuffer[] newbuffers = null;
                    if (allowUseOldAudio)
                    {
                        // Clearing prevArrival on every buffer and extension lets the carried
                        // frames be scheduled again against the new stream's arrival clock.
                        newbuffers = getBiggestAudioBuffers(prevClip, prevClipIdx2);
                        // Reset PTSOut for last frames
                        for (int i = 0; i < newbuffers.Length; i++)
                        {
                            newbuffers[i].prevArrival = 0;
                            if (newbuffers[i].BufferExt != null)
                            {
                                newbuffers[i].BufferExt.prevArrival = 0;
                            }
                        }
                    }
                    else
                    {
                        newbuffers = CloneBuffers(prevClip[prevClipIdx2].buffers);

                        for (int i = 0; i < newbuffers.Length; i++)
                        {
                            newbuffers[i].prevArrival = 0;
                            newbuffers[i].ShiftPTS(-STC_OFFSET);
                        }
                    }

                    tsw.SetBuffers(newbuffers);

                    // Video duration in 90 kHz PTS units, multiplied by 300 to give 27 MHz PCR
                    // units. For example, 900,000 PTS becomes 270,000,000.
                    long dtPTS = prevClip[prevClipIdx2].primary_video.GetDurationPTS() * 300;
                    // This is the earlier clip's end PCR measured from the new stream's current
                    // start, less that clip's end Delta.
                    long NewArrivalTime = end_arrival.Pcr - NewStartArrival.Pcr - end_arrival.Delta;
                    long dtMeDe = 0;
                    if (mainEyePrevClip != null)
                    {
                        // When main-eye clips are given, the main eye's later end is added, so the
                        // dependent view is also pushed past it.
                        dtMeDe = (mainEyePrevClip[prevClipIdx2].end_arrival.Pcr) - end_arrival.Pcr + end_arrival.Delta;
                    }

                    prevClip[prevClipIdx2].timeToAdd = NewArrivalTime - dtPTS + end_arrival.Delta + dtMeDe;

                    // BiggestTA starts at 0, so the arrival stamp never moves backwards. For
                    // example, timeToAdd values of 300 and -50 advance the stamp by 300.
                    long BiggestTA = 0;
                    for (int j = 0; j < prevClip.Count; j++)
                    {
                        BiggestTA = Math.Max(BiggestTA, prevClip[j].timeToAdd);
                    }
                    currentArrival.arrival_time_stamp += (ulong)BiggestTA;
                }
            }
            // This start point is cloned before muxing, because the seamless checks below measure
            // the earlier clips against it.
            start_arrival = tsw.GetCurrentArrival().Clone();
            // A non-empty writer log is sent to logCompile in red (255, 0, 0).
            string log = tsw.MuxOneTransportStream(clpi, mainEyeClip, secEyeClip, IsSSIFClip, fakeMux);
            if (log != "" && logCompile != null)
            {
                logCompile.Invoke(0, log, 255, 0, 0, false, true);
            }

            // Stored on this clip so that the next clip's Mux can read them through its prevClip
            // list.
            buffers = tsw.GetBuffers();
            converters = tsw.GetConverters();
            end_arrival = tsw.GetCurrentArrival().Clone();
            if (allowUseOldAudio)
            {
                try
                {
                    // After muxing, every buffer's PTS is shifted back by twice this clip's own
                    // presentation span, and prevArrival is cleared. A clip info without sequences
                    // ends the loop silently through the catch.
                    long STC_OFFSET = ((clpi.sequence_info.ATC_sequences[0].STC_sequences[0].presentation_end_time - clpi.sequence_info.ATC_sequences[0].STC_sequences[0].presentation_start_time) * 2);
                    for (int i = 0; i < buffers.Length; i++)
                    {
                        buffers[i].prevArrival = 0;
                        if (buffers[i].BufferExt != null)
                        {
                            buffers[i].BufferExt.prevArrival = 0;
                        }
                        buffers[i].ShiftPTS(-STC_OFFSET);
                    }
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    for (int i = 0; i < buffers.Length; i++)
                    {
                        if (buffers[i] is AudioBuffer)
                        {
                            AudioBuffer aBuffer = (AudioBuffer)buffers[i];
                            // For primary audio with more than one frame, one extra frame is
                            // appended. It is 8 times the largest frame duration long and reuses
                            // the last frame's PTSOut and type.
                            if (aBuffer.B4 != null && StreamID.IsPrimaryAudio(aBuffer.PID) && aBuffer.B4.frames != null && aBuffer.B4.frames.Length > 1)
                            {
                                aBuffer.B4.Add(
                                    aBuffer.B4.maxFrameDuration * 8,
                                    aBuffer.B4.frames[aBuffer.B4.frames.Length - 1].PTSOut,
                                    aBuffer.B4.frames[aBuffer.B4.frames.Length - 1].type, 0);
                            }
                            if (buffers[i].BufferExt != null)
                            {
                                aBuffer = (AudioBuffer)buffers[i].BufferExt;
                                if (aBuffer.B4 != null && StreamID.IsPrimaryAudio(aBuffer.PID) && aBuffer.B4.frames != null && aBuffer.B4.frames.Length > 1)
                                {
                                    aBuffer.B4.Add(
                                        aBuffer.B4.maxFrameDuration * 8,
                                        aBuffer.B4.frames[aBuffer.B4.frames.Length - 1].PTSOut,
                                        aBuffer.B4.frames[aBuffer.B4.frames.Length - 1].type, 0);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // For each earlier clip that has buffers, the time that clip still needed beyond the
            // real arrival distance is written as an ATC delta into its clip info, clamped at 0.
            if (!Abort && prevClip != null && prevClpi != null)
            {
                for (int j = 0; j < prevClip.Count; j++)
                {
                    if (prevClip[j].buffers != null)
                    {
                        ArrivalTimeStamp newend_arrival = prevClip[j].end_arrival;
                        ArrivalTimeStamp NewStartArrival = start_arrival;

                        long dtPTS = prevClip[j].primary_video.GetDurationPTS() * 300;
                        long NewArrivalTime = newend_arrival.Pcr - NewStartArrival.Pcr - newend_arrival.Delta;
                        // For example, a dtPTS of 270,000,000 and a NewArrivalTime of 269,000,000
                        // give survTime 1,000,000, which is stored as the delta. A NewArrivalTime
                        // of 271,000,000 gives -1,000,000, which is stored as 0.
                        long survTime = dtPTS - NewArrivalTime;   // Тут нужно было взять чуть больше ATC_Delta, чтобы при адаптации к New_Arrival_Time всё совпало

                        prevClpi[j].clip_info.Add_ATC_Delta((uint)Math.Max((int)survTime, 0), clpi.file_index);

                        long gap = 0;
                        // Without main-eye clips the gap stays 0. With them, the gap counts only
                        // when that main-eye clip is already muxed, and a negative gap is clamped
                        // to 0.
                        if (mainEyePrevClip != null)
                        {
                            if (mainEyePrevClip[j].IsMuxed)
                            {
                                gap = (mainEyePrevClip[j].end_arrival.Pcr) - newend_arrival.Pcr + newend_arrival.Delta;
                            }
                            if (gap < 0) gap = 0;
                        }

                        // A re-mux is needed when survTime falls short of the gap, or when the new
                        // start plus the earlier clip's duration still ends before that clip's end
                        // PCR.
                        if (survTime < gap ||
                            NewStartArrival.Pcr + dtPTS < newend_arrival.Pcr)
                        {
                            // If this survTime was already tried, the repeat count passed on is
                            // increased and the file is muxed again. Once the passed count exceeds
                            // 5, a warning is logged in orange (153, 51, 0) instead.
                            if (Array.IndexOf(prev_ATC_delta, survTime) >= 0)
                            {
                                if (repeatLast32BlockForSeamless <= 5)
                                {
                                    repeatLast32BlockForSeamless += 1;
                                    File.Delete(fileName);
                                    Mux(fileName, clpi, logCompile, prevClip, prevClpi, j,
                                        mainEyePrevClip, mainEyeClip, secEyeClip, fakeMux, repeatLast32BlockForSeamless);
                                }
                                else
                                {
                                    if (logCompile != null)
                                    {
                                        logCompile.Invoke(0, "Incorrect " + file_index.ToString() + ".m2ts. May be damaged after seamless adoption.", 153, 051, 0, false, false);
                                    }
                                }
                            }
                            else
                            {
                                // A new survTime is recorded in prev_ATC_delta before the retry,
                                // so a second occurrence goes to the counted branch. The old
                                // output file is deleted, and j is passed as the index so the
                                // retry realigns against this earlier clip.
                                Array.Resize(ref prev_ATC_delta, prev_ATC_delta.Length + 1);
                                prev_ATC_delta[prev_ATC_delta.Length - 1] = survTime;
                                File.Delete(fileName);
                                Mux(fileName, clpi, logCompile, prevClip, prevClpi, j,
                                    mainEyePrevClip, mainEyeClip, secEyeClip, fakeMux, repeatLast32BlockForSeamless);
                            }
                        }
                    }
                }
            }

            // Both flags are also set after any nested re-mux has returned, so they describe this
            // outer call.
            IsMuxed = true;
            InProcess = false;
        }

        /// <summary>
        /// Copied onto the writer at the start of each Mux.
        /// </summary>
        public string ip = "";
        public string hid = "";
        /// <summary>
        /// Holds the survTime values already tried. It stays on the instance across recursive Mux
        /// calls, so repeats are detected.
        /// </summary>
        long[] prev_ATC_delta = new long[0];

        /// <summary>
        /// Adds the sizes of the listed files that exist, and skips missing ones.
        /// </summary>
        private ulong getFilesSize(ClipItem[] clipFiles)
        {
            ulong result = 0;
            foreach (ClipItem clip in clipFiles)
            {
                if (File.Exists(clip.file_name))
                {
                    result += Utils.Utils.GetFileSize(clip.file_name);
                }
            }
            return result;
        }
        ulong m_getSizeM2TS = 0;
        /// <summary>
        /// Once a non-zero total is stored, it is returned as is. A zero total is worked out again
        /// on every call.
        /// </summary>
        public ulong GetSizeM2TS()
        {
            if (m_getSizeM2TS != 0)
            {
                return m_getSizeM2TS;
            }

            ulong result = 0;

            // Primary video and primary audio each have their own try block, so a failure in one
            // does not drop the other's size.
            try
            {
                if (File.Exists(primary_video.file_name))
                {
                    result += Utils.Utils.GetFileSize(primary_video.file_name);
                }
            }
            catch
            { }

            try
            {
                if (primary_audio.Length > 0)
                {
                    result += getFilesSize(primary_audio);
                }
            }
            catch
            { }

            // The other four item groups share one try block. A failure in one group skips the
            // groups after it, but sizes already added are kept.
            try
            {
                if (secondary_video.Length > 0)
                {
                    result += getFilesSize(secondary_video);
                }
                if (secondary_audio.Length > 0)
                {
                    result += getFilesSize(secondary_audio);
                }
                if (presentation_graphics.Length > 0)
                {
                    result += getFilesSize(presentation_graphics);
                }
                if (interactive_graphics.Length > 0)
                {
                    result += getFilesSize(interactive_graphics);
                }
            }
            catch
            { }
            m_getSizeM2TS = result;
            return result;
        }
    }
}
