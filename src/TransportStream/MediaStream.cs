/*
 * Reads one elementary stream from a clip file, paced by a companion .mom index. The constructor
 * opens both, loads the first index item and derives timestamp offsets from it. Each GetNextBuffer
 * call asks the subclass's NextBuffer for one PES packet built from nextMomItem, then moves
 * nextMomItem forward. On the final packet it may append an end sequence, and it works out an
 * arrival time rounded up to delta. For PID 0x1012, each buffer is also split into
 * priority-flagged chunks, which callers drain through isPriorityFlag, getNeedWrite and isLastPack
 * before the next GetNextBuffer call replaces them.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

using Muxer.Playlist;
using Muxer.ClipInfo;
using Muxer.Project;
using Muxer.Buffers;
using Muxer.Events;

namespace Muxer.TransportStream
{
	public abstract class MediaStream
	{
        /// <summary>
        /// The clip offset is returned as offset_ms times 90, so 500 ms yields 45000. The result is
        /// 0 when there is no clip item.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public long GetOffsetPTS()
        {
            if (clipItem != null)
            {
                return clipItem.offset_ms * 90;
            }

            return 0;
        }

        /// <summary>
        /// IsVideo, IsAudio and I_fields_count fall back to defaults when this is null; the other
        /// queries dereference it directly.
        /// </summary>
        internal MediaStreamInfo mediaStreamInfo;

		/// <summary>
		/// Index reader over the clip's .mom file, shared by NextBuffer and GetNextBuffer, both of
		/// which advance it.
		/// </summary>
		protected MomReader mom;
		protected FileStream ifs;
		/// <summary>
		/// Buffered view over ifs. All payload reads go through it, and subclasses close it at the
		/// last index line.
		/// </summary>
		protected BufferedStream mms;
		protected bool is_primary = false;
		protected byte stream_number;

        /// <summary>
        /// Added to index pts and dts when PES headers are written. It is set so the first item's
        /// pts lands at presentationStartTime plus the clip offset.
        /// </summary>
        protected long PTS_DTS_offset = 0;
        /// <summary>
        /// Computed the same way from the first dts. Only GetNextDTS uses it.
        /// </summary>
        protected long DTS_offset = 0;

        /// <summary>
        /// The first item's dts less the clip offset. start_arrival in GetNextBuffer counts from
        /// this value.
        /// </summary>
        protected long StartUpTS = 0;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public long GetStartUpTS()
        {
            // This value comes from PTS_DTS_offset alone, not from the StartUpTS field. With an
            // offset of 0 it is 0 + 131070 - 54000000 = -53868930.
            return PTS_DTS_offset + ((1 << 17) - 2) - (45000 * 1200);
        }

        protected ClipItem clipItem;

        /// <summary>
        /// Byte position in the clip file. It starts at the first item's offset and grows by each
        /// Read's returned count.
        /// </summary>
        protected long m_InFilePosition;

		public StreamBuffer StreamBuffer = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public long GetCurrentMOM_PTS()
        {
            // If reading the reader's current item throws, 0 is returned instead.
            try
            {
                return mom.MomItem.prevPts;
            }
            catch(Exception err)
            {
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public long GetCurrentMOM_DTS()
        {
            // Same fallback as GetCurrentMOM_PTS: a thrown exception yields 0.
            try
            {
                return mom.MomItem.prevDts;
            }
            catch (Exception err)
            {
                
            }

            return 0;
        }

        /// <summary>
        /// Raw index dts of the item most recently handed out by GetNextBuffer, with no offset
        /// added.
        /// </summary>
        public long prevDts = 0;
        /// <summary>
        /// When set, GetNextBuffer appends an end sequence to the final buffer of the listed video
        /// stream classes.
        /// </summary>
        public bool NeedSeqEnd = false;
        public long ActivePTS = 0;
        public int Finish = 0;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetDeltaPTS()
        {
            return clipItem.GetDeltaPTS();
        }


        /// <summary>
        /// Raises OnLastPacket only when there are subscribers. Subclasses call it once their index
        /// reaches its last line.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void LastPacket(UInt32 PTS)
        {
            if (OnLastPacket != null)
            {
                OnLastPacket(PTS);
            }
        }
        public event OnLastPES OnLastPacket;
        public byte Counter = 0;
        /// <summary>
        /// MvcMediaStream reports GOP-start PTS values only when this is set.
        /// </summary>
        public bool isMain = false;
        public delegate void OnProgressDelegate(int value);
        /// <summary>
        /// Subclasses call this at each GOP start with a counter that starts at 0 and rises by one.
        /// </summary>
        public OnProgressDelegate progress = null;

        /// <summary>
        /// When set, it receives the PID and each buffer from GetNextBuffer before the index
        /// advances. The buffer can be null at the stream's end.
        /// </summary>
        public Muxer.Events.OnStreamReadEvent OnStreamRead = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsVideo()
        {
            if (mediaStreamInfo != null)
            {
                return mediaStreamInfo.IsVideo();
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAudio()
        {
            if (mediaStreamInfo != null)
            {
                return mediaStreamInfo.IsAudio();
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int I_fields_count()
        {
            if (mediaStreamInfo != null)
            {
                return mediaStreamInfo.I_fields_count();
            }

            // Without stream info, one field is assumed.
            return 1;
        }

        public virtual Int64 InFileLength
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (mms != null)
                {
                    return mms.Length;
                }
                // -1 signals that no buffered clip stream exists.
                return -1;
            }
        }

        /// <summary>
        /// Look-ahead index item. NextBuffer builds its packet from it, and GetNextBuffer swaps in
        /// the following item after each call.
        /// </summary>
        public MomItem nextMomItem = null;

        public Int64 InFilePosition
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return m_InFilePosition;
            }
        }

        /// <summary>
        /// The same PartsCount is also passed to the index reader in the constructor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UInt64 GetPartsCount()
        {
            return mediaStreamInfo.PartsCount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual byte GetDefaultPriority()
        {
            return 0;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public MediaStream(uint presentationStartTime, MediaStreamInfo mediaStreamInfo, bool isPrimary, ClipItem clipItem, byte streamNumber)
		{
			this.clipItem = clipItem;

			this.is_primary = isPrimary;
            this.stream_number = streamNumber;
            this.mediaStreamInfo = mediaStreamInfo;

			// The index path is the info file's path with its extension changed to mom, read over
			// the clip's start and end block range. clipItem must be non-null because it is
			// dereferenced here and below.
			this.mom = new MomReader(Path.ChangeExtension(mediaStreamInfo.MesFileName, "mom"), clipItem.start_block, clipItem.end_block, (Int64)mediaStreamInfo.PartsCount);

			this.ifs = new FileStream(clipItem.file_name, FileMode.Open, FileAccess.Read);
			// Wraps the clip file in a read buffer of 3200 × 1024 = 3,276,800 bytes.
			this.mms = new BufferedStream(this.ifs, 3200 * 1024);


			// Primes nextMomItem with the first index item; the seek and the offsets below depend
			// on it.
			this.nextMomItem = mom.GetNextMomItem();


			// Seeks to the offset of the reader's current item, and the returned position seeds
			// m_InFilePosition.
			this.m_InFilePosition = mms.Seek(mom.MomItem.offset, SeekOrigin.Begin);

            // For example, presentationStartTime 1000, first pts 600 and offset_ms 10 give 1000 -
            // 600 + 900 = 1300, so that first pts is written as 1900.
            this.PTS_DTS_offset = (Int64)presentationStartTime - Convert.ToInt64(this.nextMomItem.pts) + clipItem.offset_ms * 90;
            this.DTS_offset = (Int64)presentationStartTime - Convert.ToInt64(this.nextMomItem.dts) + clipItem.offset_ms * 90;


            // With first dts 500 and offset_ms 10, StartUpTS is 500 - 900 = -400.
            this.StartUpTS = Convert.ToInt64(this.nextMomItem.dts) - clipItem.offset_ms * 90;
		}


        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual TS_program_map_section_2nd_loop_descriptor GetTS_program_map_section_2nd_loop_descriptor()
        {
            // The descriptor is looked up by this stream's PID, so a subclass's GetPID choice
            // determines which entry is used.
            return mediaStreamInfo.GetTS_program_map_section_2nd_loop_descriptor(GetPID());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual streams_in_ps GetClipInfo_streams_in_ps()
        {
            return mediaStreamInfo.GetClipInfo_streams_in_ps(GetPID());
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry GetPlayListStremEntry()
        {
            // Every entry built here is of type set1, with this stream's PID as the main clip
            // reference.
            return new MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry()
            {
                type = MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry.StreamEntryType.set1,
                ref_to_stream_PID_of_mainClip = GetPID()
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes()
        {
            return mediaStreamInfo.GetPlayListStreamAttributes();
        }


		[MethodImpl(MethodImplOptions.NoInlining)]
		public Int64 GetNextDTS()
		{
			// This uses DTS_offset, whereas the shown subclasses shift the PES header dts by
			// PTS_DTS_offset.
			return (Int64)this.nextMomItem.dts + this.DTS_offset;
		}

        public abstract UInt16 GetPID();

        protected byte[] garbage_buffer = new byte[5000];

        /// <summary>
        /// Shown subclasses return a PES header plus payload for nextMomItem, or null at the end.
        /// PTS is -1 unless one is reported, and PES_data_size is the header length.
        /// </summary>
        protected abstract byte[] NextBuffer(out Int64 PTS, out Int64 frameSize, out Int64 PES_data_size);


        /// <summary>
        /// Tests whether the unit at firstPosition starts with a start code followed by 06 25 and a
        /// third byte from a fixed set. A three-byte start code is checked at +3 to +5 and a
        /// four-byte one at +4 to +6. Callers pass units longer than 7 bytes, so reads up to +6
        /// stay inside the unit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool isUserDataSEI(byte[] buffer, int firstPosition) // firstPosition pointer to 0x00
        {
            if ((buffer[firstPosition + 3] == 0x06) && (buffer[firstPosition + 4] == 0x25))
            {
                if ((buffer[firstPosition + 5] == 0xFE) ||
                    (buffer[firstPosition + 5] == 0x89) ||
                    (buffer[firstPosition + 5] == 0xFF) ||
                    (buffer[firstPosition + 5] == 0x81) ||
                    (buffer[firstPosition + 5] == 0xCC) ||
                    (buffer[firstPosition + 5] == 0xEA) ||
                    (buffer[firstPosition + 5] == 0xC1) ||
                    (buffer[firstPosition + 5] == 0x61) ||
                    (buffer[firstPosition + 5] == 0xBD) ||
                    (buffer[firstPosition + 5] == 0xD7) ||
                    (buffer[firstPosition + 5] == 0xE4) ||
                    (buffer[firstPosition + 5] == 0xF1) ||
                    (buffer[firstPosition + 5] == 0xCA) ||
                    (buffer[firstPosition + 5] == 0x62) ||
                    (buffer[firstPosition + 5] == 0x90) ||
                    (buffer[firstPosition + 5] == 0x96) ||
                    (buffer[firstPosition + 5] == 0xB0) ||
                    (buffer[firstPosition + 5] == 0x6F) ||
                    (buffer[firstPosition + 5] == 0x7C) ||
                    (buffer[firstPosition + 5] == 0xB8) ||
                    (buffer[firstPosition + 5] == 0xD6) ||
                    (buffer[firstPosition + 5] == 0x8B) ||
                    (buffer[firstPosition + 5] == 0xE5) ||
                    (buffer[firstPosition + 5] == 0x9A) ||
                    (buffer[firstPosition + 5] == 0xA9) ||
                    (buffer[firstPosition + 5] == 0x6D) ||
                    (buffer[firstPosition + 5] == 0xF4) ||
                    (buffer[firstPosition + 5] == 0xC2) ||
                    (buffer[firstPosition + 5] == 0xAD) ||
                    (buffer[firstPosition + 5] == 0x91) ||
                    (buffer[firstPosition + 5] == 0x75) ||
                    (buffer[firstPosition + 5] == 0xC9) ||
                    (buffer[firstPosition + 5] == 0x73) ||
                    (buffer[firstPosition + 5] == 0xBB) ||
                    (buffer[firstPosition + 5] == 0xA6) ||
                    (buffer[firstPosition + 5] == 0x60) ||
                    (buffer[firstPosition + 5] == 0x8A) ||
                    (buffer[firstPosition + 5] == 0x98) ||
                    (buffer[firstPosition + 5] == 0x83) ||
                    (buffer[firstPosition + 5] == 0xB4) ||
                    (buffer[firstPosition + 5] == 0x86) ||
                    (buffer[firstPosition + 5] == 0x3C) ||
                    (buffer[firstPosition + 5] == 0x68) ||
                    (buffer[firstPosition + 5] == 0xDA) ||
                    (buffer[firstPosition + 5] == 0xAA) ||
                    (buffer[firstPosition + 5] == 0xAE) ||
                    (buffer[firstPosition + 5] == 0x92) ||
                    (buffer[firstPosition + 5] == 0xB2) ||
                    (buffer[firstPosition + 5] == 0x3C) ||
                    (buffer[firstPosition + 5] == 0x6A) ||
                    (buffer[firstPosition + 5] == 0xBA) ||
                    (buffer[firstPosition + 5] == 0x82) ||
                    (buffer[firstPosition + 5] == 0xD2) ||
                    (buffer[firstPosition + 5] == 0x72) ||
                    (buffer[firstPosition + 5] == 0x67) ||
                    (buffer[firstPosition + 5] == 0x64) ||
                    (buffer[firstPosition + 5] == 0x7A) ||
                    (buffer[firstPosition + 5] == 0xFA) ||
                    (buffer[firstPosition + 5] == 0xE8) ||
                    ((buffer[firstPosition + 5] >= 0x3E) && (buffer[firstPosition + 5] <= 0x5E)) ||
                    ((buffer[firstPosition + 5] >= 0xDF) && (buffer[firstPosition + 5] <= 0xE2)) ||
                    ((buffer[firstPosition + 5] >= 0x9F) && (buffer[firstPosition + 5] <= 0xA4)) ||
                    ((buffer[firstPosition + 5] >= 0x21) && (buffer[firstPosition + 5] <= 0x3A)))
                {
                    return true;
                }
            }

            if ((buffer[firstPosition + 4] == 0x06) && (buffer[firstPosition + 5] == 0x25))
            {
                if ((buffer[firstPosition + 6] == 0xFE) ||
                    (buffer[firstPosition + 6] == 0x89) ||
                    (buffer[firstPosition + 6] == 0xFF) ||
                    (buffer[firstPosition + 6] == 0x81) ||
                    (buffer[firstPosition + 6] == 0xCC) ||
                    (buffer[firstPosition + 6] == 0xEA) ||
                    (buffer[firstPosition + 6] == 0xC1) ||
                    (buffer[firstPosition + 6] == 0x61) ||
                    (buffer[firstPosition + 6] == 0xBD) ||
                    (buffer[firstPosition + 6] == 0xD7) ||
                    (buffer[firstPosition + 6] == 0xE4) ||
                    (buffer[firstPosition + 6] == 0xF1) ||
                    (buffer[firstPosition + 6] == 0xCA) ||
                    (buffer[firstPosition + 6] == 0x62) ||
                    (buffer[firstPosition + 6] == 0x90) ||
                    (buffer[firstPosition + 6] == 0x96) ||
                    (buffer[firstPosition + 6] == 0xB0) ||
                    (buffer[firstPosition + 6] == 0x6F) ||
                    (buffer[firstPosition + 6] == 0x7C) ||
                    (buffer[firstPosition + 6] == 0xB8) ||
                    (buffer[firstPosition + 6] == 0xD6) ||
                    (buffer[firstPosition + 6] == 0x8B) ||
                    (buffer[firstPosition + 6] == 0xE5) ||
                    (buffer[firstPosition + 6] == 0x9A) ||
                    (buffer[firstPosition + 6] == 0xA9) ||
                    (buffer[firstPosition + 6] == 0x6D) ||
                    (buffer[firstPosition + 6] == 0xF4) ||
                    (buffer[firstPosition + 6] == 0xC2) ||
                    (buffer[firstPosition + 6] == 0xAD) ||
                    (buffer[firstPosition + 6] == 0x91) ||
                    (buffer[firstPosition + 6] == 0x75) ||
                    (buffer[firstPosition + 6] == 0xC9) ||
                    (buffer[firstPosition + 6] == 0x73) ||
                    (buffer[firstPosition + 6] == 0xBB) ||
                    (buffer[firstPosition + 6] == 0xA6) ||
                    (buffer[firstPosition + 6] == 0x60) ||
                    (buffer[firstPosition + 6] == 0x8A) ||
                    (buffer[firstPosition + 6] == 0x98) ||
                    (buffer[firstPosition + 6] == 0x83) ||
                    (buffer[firstPosition + 6] == 0xB4) ||
                    (buffer[firstPosition + 6] == 0x86) ||
                    (buffer[firstPosition + 6] == 0x3C) ||
                    (buffer[firstPosition + 6] == 0x68) ||
                    (buffer[firstPosition + 6] == 0xDA) ||
                    (buffer[firstPosition + 6] == 0xAA) ||
                    (buffer[firstPosition + 6] == 0xAE) ||
                    (buffer[firstPosition + 6] == 0x92) ||
                    (buffer[firstPosition + 6] == 0xB2) ||
                    (buffer[firstPosition + 6] == 0x3C) ||
                    (buffer[firstPosition + 6] == 0x6A) ||
                    (buffer[firstPosition + 6] == 0xBA) ||
                    (buffer[firstPosition + 6] == 0x82) ||
                    (buffer[firstPosition + 6] == 0xD2) ||
                    (buffer[firstPosition + 6] == 0x72) ||
                    (buffer[firstPosition + 6] == 0x67) ||
                    (buffer[firstPosition + 6] == 0x64) ||
                    (buffer[firstPosition + 6] == 0x7A) ||
                    (buffer[firstPosition + 6] == 0xFA) ||
                    (buffer[firstPosition + 6] == 0xE8) ||
                    ((buffer[firstPosition + 6] >= 0x3E) && (buffer[firstPosition + 6] <= 0x5E)) ||
                    ((buffer[firstPosition + 6] >= 0xDF) && (buffer[firstPosition + 6] <= 0xE2)) ||
                    ((buffer[firstPosition + 6] >= 0x9F) && (buffer[firstPosition + 6] <= 0xA4)) ||
                    ((buffer[firstPosition + 6] >= 0x21) && (buffer[firstPosition + 6] <= 0x3A)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Spreads PTS over five bytes: bits 30-32 in the first, then bits 23-30, 15-22, 8-15 and
        /// 0-7, with the top bit forced on in the second and fourth. For example, PTS 0x100 gives
        /// 00 80 00 81 00.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void setPTSinBuffer(byte[] buffer, int pos, long PTS)
        {
            // Writing past the buffer's end throws and is caught, so a position near the end keeps
            // only the bytes that fit.
            try
            {
            buffer[pos] = (byte)((0x07 & (PTS >> 30)));
            buffer[pos + 1] = (byte)(0x80 | (PTS >> 23));
            buffer[pos + 2] = (byte)(PTS >> 15);
            buffer[pos + 3] = (byte)(0x80 | (PTS >> 8));
            buffer[pos + 4] = (byte)(PTS);
            }
            catch(Exception er)
            {
            }
        }


        /// <summary>
        /// Split state filled by mvcSplitBuffer and drained by getNeedWrite. tsSize holds chunk
        /// sizes of at most 184 bytes, and priorFlag holds the matching flag for each chunk.
        /// </summary>
        private int[] tsSize = null;
        private byte[] priorFlag = null;
        /// <summary>
        /// Index of the next chunk getNeedWrite returns. Each split resets it to 0.
        /// </summary>
        private int needWriteIndex = 0;
        /// <summary>
        /// PTS stamped into matching units. It persists across calls and is updated at GOP starts
        /// by GetNextBuffer.
        /// </summary>
        private long PTS_GOP = 0;
        /// <summary>
        /// Cuts a PES buffer at start codes into units and flags the units that isUserDataSEI
        /// matches. Inside units that begin 00 00 01 06 25 it writes PTS after a fixed marker. It
        /// then merges neighbouring units with equal flags and cuts the runs into 184-byte chunks.
        /// When no unit is flagged both arrays end up null, so isPriorityFlag returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void mvcSplitBuffer(byte[] buffer, long PTS)
        {
            if (buffer == null)
            {
                return;
            }

                int firstPos = 0, pos = 0, size = 0;
                tsSize = null;
                priorFlag = null;
                byte[] tmp = null;
                bool priorityFlagPresent = false;
                // Buffers of 9 bytes or fewer skip the scan and become a single unit.
                if (buffer.Length > (7 + 2))
                {
                // Starting at 1 lets the byte before a start code be checked. Stopping 5 short
                // keeps i + 4 in range.
                for (int i = 1; i < buffer.Length - 5; i++)
                {
                        try
                        {
                        // In such a unit, the first later occurrence of the four-byte marker gets
                        // PTS written from five bytes past the marker's start.
                        if ((buffer[i] == 0x00) &&
                            (buffer[i + 1] == 0x00) &&
                            (buffer[i + 2] == 0x01) &&
                            (buffer[i + 3] == 0x06) &&
                            (buffer[i + 4] == 0x25))
                        {
                            for (int j = i + 5; j < buffer.Length - 5; j++)
                            {
                                if ((buffer[j] == 0x4F) &&
                                    (buffer[j + 1] == 0x46) &&
                                    (buffer[j + 2] == 0x4D) &&
                                    (buffer[j + 3] == 0x44))
                                {
                                    setPTSinBuffer(buffer, j + 5, PTS);
                                    break;
                                }
                            }
                        }
                    }
                        catch
                        {
                        }

                    if ((buffer[i] == 0x00) &&
                        (buffer[i + 1] == 0x00) &&
                        (buffer[i + 2] == 0x01))
                    {
                        // A zero just before 00 00 01 joins the next unit as a four-byte start
                        // code. For example, 00 00 00 01 found with i at the second zero cuts at i
                        // - 1.
                        if (buffer[i - 1] == 0x00)
                        {
                            pos = i - 1;
                        }
                        else
                        {
                            pos = i;
                        }
                        // Each unit runs from the previous cut to this one. The first unit starts
                        // at 0, so it includes the PES header.
                        size = pos - firstPos;

                        tmp = new byte[size];

                        Array.Copy(buffer, firstPos, tmp, 0, size);

                        if (tsSize == null)
                        {
                            tsSize = new int[] { };
                        }
                        Array.Resize<int>(ref tsSize, tsSize.Length + 1);
                        tsSize[tsSize.Length - 1] = tmp.Length;

                        if (priorFlag == null)
                        {
                            priorFlag = new byte[] { };
                        }
                        Array.Resize<byte>(ref priorFlag, priorFlag.Length + 1);

                        priorFlag[priorFlag.Length - 1] = 0;

                        // Units of 7 bytes or fewer are never flagged.
                        if (size > 7)
                        {
                            if (isUserDataSEI(buffer, firstPos))
                            {
                                priorFlag[priorFlag.Length - 1] = 1;
                                priorityFlagPresent = true;
                            }
                        }

                        firstPos = pos;
                    }
                }
            }


            // The tail after the last start code becomes the final unit and is checked the same
            // way.
            size = buffer.Length - firstPos;

            tmp = new byte[size];
            Array.Copy(buffer, firstPos, tmp, 0, size);

            if (tsSize == null)
            {
                tsSize = new int[] { };
            }
            Array.Resize<int>(ref tsSize, tsSize.Length + 1);
            tsSize[tsSize.Length - 1] = tmp.Length;

            if (priorFlag == null)
            {
                priorFlag = new byte[] { };
            }
            Array.Resize<byte>(ref priorFlag, priorFlag.Length + 1);
            priorFlag[priorFlag.Length - 1] = 0;


            if (size > 7)
            {
                if (isUserDataSEI(buffer, firstPos))
                {
                    priorFlag[priorFlag.Length - 1] = 1;
                    priorityFlagPresent = true;
                }
            }


            // When no unit matched, the state is cleared so isPriorityFlag returns false for this
            // buffer.
            if (!priorityFlagPresent)
            {
                tsSize = null;
                priorFlag = null;
                return;
            }




            int[] tmpLen = new int[1];
            tmpLen[0] = tsSize[0];

            byte[] tmpPriorFlag = new byte[1];
            tmpPriorFlag[0] = priorFlag[0];

            int PF_count = 0;

            // Merges consecutive units with equal flags. For example, sizes 10, 20, 30 with flags
            // 0, 0, 1 become runs of 30 with flag 0 and 30 with flag 1.
            for (int i = 1; i < tsSize.Length; i++)
            {
                if (priorFlag[i] == tmpPriorFlag[PF_count])
                {
                    tmpLen[PF_count] = tmpLen[PF_count] + tsSize[i];
                }
                else
                {
                    Array.Resize<int>(ref tmpLen, tmpLen.Length + 1);
                    tmpLen[tmpLen.Length - 1] = tsSize[i];

                    Array.Resize<byte>(ref tmpPriorFlag, tmpPriorFlag.Length + 1);
                    tmpPriorFlag[tmpPriorFlag.Length - 1] = priorFlag[i];
                    PF_count += 1;
                }
            }

            tsSize = tmpLen;
            priorFlag = tmpPriorFlag;


            // A single unflagged run is also cleared, so no split is reported.
            if (tsSize.Length == 1)
            {
                if (priorFlag[0] == 0x00)
                {
                    tsSize = null;
                    priorFlag = null;
                    return;
                }
            }

            tmpLen = new int[] { };
            tmpPriorFlag = new byte[] { };
            // Cuts each run into 184-byte chunks plus a remainder, each keeping the run's flag.
            // Runs of 400 with flag 0 and 100 with flag 1 become 184, 184 and 32 with flag 0, then
            // 100 with flag 1.
            for (int i = 0; i < tsSize.Length; i++)
            {
                while (tsSize[i] >= 184)
                {
                    Array.Resize<int>(ref tmpLen, tmpLen.Length + 1);
                    tmpLen[tmpLen.Length - 1] = 184;

                    Array.Resize<byte>(ref tmpPriorFlag, tmpPriorFlag.Length + 1);
                    tmpPriorFlag[tmpPriorFlag.Length - 1] = priorFlag[i];

                    tsSize[i] -= 184;

                }

                if (tsSize[i] > 0)
                {
                    Array.Resize<int>(ref tmpLen, tmpLen.Length + 1);
                    tmpLen[tmpLen.Length - 1] = tsSize[i];

                    Array.Resize<byte>(ref tmpPriorFlag, tmpPriorFlag.Length + 1);
                    tmpPriorFlag[tmpPriorFlag.Length - 1] = priorFlag[i];
                }
            }

            tsSize = tmpLen;
            priorFlag = tmpPriorFlag;

            needWriteIndex = 0;
        }
        
        /// <summary>
        /// True exactly when tsSize holds at least one chunk from the latest split.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool isPriorityFlag()
        {
            try
            {
            if (tsSize == null)
            {
                return false;
            }

            if (tsSize.Length == 0)
            {
                return false;
            }
            }
            catch(Exception err)
            {
            }
            return true;
        }

        /// <summary>
        /// Returns the next chunk size and its flag, then advances. Call it only while
        /// isPriorityFlag is true and isLastPack is false, because both arrays are indexed
        /// directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int getNeedWrite(out byte priority_flag)
        {
            priority_flag = priorFlag[needWriteIndex];
            needWriteIndex += 1;

            return tsSize[needWriteIndex - 1];
        }

        /// <summary>
        /// tsSize must be non-null here, so check isPriorityFlag first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool isLastPack()
        {
            if (needWriteIndex >= tsSize.Length)
            {
                return true;
            }

            return false;
        }



        /// <summary>
        /// delta must be non-zero because start_arrival is taken modulo it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
		public byte[] GetNextBuffer(Int64 delta, out Int64 start_arrival, out Int64 PTS, out Int64 frameSize, out Int64 PES_data_size)
		{
			PTS = 0;
			frameSize = 0;
			byte[] buffer = NextBuffer(out PTS, out frameSize, out PES_data_size);
            if (OnStreamRead != null)
            {
                this.OnStreamRead(GetPID(), buffer);
            }

			// prevDts is captured before the advance, so start_arrival below reflects the item
			// just packed.
			prevDts = nextMomItem.dts;
			MomItem currentMomItem = this.nextMomItem;
			// Field-mode subclasses have already taken a second item inside NextBuffer, so this
			// advance moves past both.
			this.nextMomItem = mom.GetNextMomItem();
			
			// A next item at the last line means this buffer is the final data buffer, so this is
			// where an end sequence is added.
			if (NeedSeqEnd && (this.nextMomItem != null) && this.nextMomItem.IsLastLine)
            {
				if ((this is AvcMediaStream) || (this is MvcMediaStream) || (this is HevcMediaStream) || (this is M2vMediaStream) || (this is Vc1MediaStream))
				{
					// The closing byte and the tail length depend on the class. tail counts the
					// bytes written after the closing byte.
					byte val = 0x0a;
					
					int tail = 0;
					if (this is HevcMediaStream)
					{
						val = 0x48;
						tail = 1;
					}
					
					if (this is M2vMediaStream)
					{
						val = 0xb7;
					}
					
					if (buffer.Length >= 4)
					{
						// Skipped when the buffer already ends with 01 followed by val (and a
						// trailing 01 when tail is 1), so an existing end sequence is not doubled.
						if (!((buffer[buffer.Length - 1 - tail] == val) &&
								(buffer[buffer.Length - 2 - tail] == 0x01) &&
								(tail == 0 || buffer[buffer.Length - 1] == 0x01)))
						{
							// The buffer grows by 4 + tail and ends 00 00 01 val, plus 01 when
							// tail is 1. For the HEVC class that is 00 00 01 48 01.
							Array.Resize<byte>(ref buffer, buffer.Length + 4 + tail);
							
							buffer[buffer.Length - 1] = 0x01;
							buffer[buffer.Length - 1 - tail] = val;
							buffer[buffer.Length - 2 - tail] = 0x01;
							buffer[buffer.Length - 3 - tail] = 0x00;
							buffer[buffer.Length - 4 - tail] = 0x00;
							
							// frameSize grows by the same count, so it still matches the payload
							// bytes.
							frameSize += 4 + tail;
							
							// PES_packet_length sits in header bytes 4-5; 0 means unbounded and
							// stays 0, otherwise it grows by the added bytes.
							Int32 PES_packet_length = (buffer[4] << 8) + buffer[5];
							
							if (PES_packet_length != 0)
							{
								PES_packet_length += 4 + tail;
								
								buffer[4] = (byte) (PES_packet_length >> 8);
								buffer[5] = (byte) (PES_packet_length);
							}
						}
					}
				}
			}

			// Only the stream on PID 0x1012 is split. At GOP-start items, PTS_GOP is refreshed
			// first.
			if (this.GetPID() == 0x1012)
			{
				if (currentMomItem != null)
				{
					if (currentMomItem.IsGopStart == true)
					{
                        // The first GOP start takes the PTS returned by NextBuffer, which may be
                        // -1. Any nonzero value sends later GOP starts through the branches below.
                        if (PTS_GOP == 0)
                        {
                            PTS_GOP = PTS;
                        }
                        else
                        {
                            if (this.nextMomItem != null)
                            {
                                // If the next item carries a dts, the current item's pts is used;
                                // otherwise the next item's pts is used. At the index end, the
                                // current item's pts is used.
                                if (this.nextMomItem.need_dts == true)
                                {
                                    PTS_GOP = currentMomItem.pts + PTS_DTS_offset;
                                }
                                else
                                {
                                    PTS_GOP = this.nextMomItem.pts + PTS_DTS_offset;
                                }

                            }
                            else
                            {
                                PTS_GOP = currentMomItem.pts + PTS_DTS_offset;
                            }
                        }
                    }
                }

                // The split runs on every buffer of this PID, not only at GOP starts, reusing the
                // latest PTS_GOP.
                mvcSplitBuffer(buffer, PTS_GOP);
			}
			
			// Arrival is (prevDts - StartUpTS) times 300, or 0 when prevDts is below StartUpTS.
			start_arrival = (this.prevDts >= StartUpTS ? (this.prevDts - StartUpTS) * 300 : 0);
			
			
			// Arrival is rounded up to a multiple of delta. For example, 300000 with delta 7000
			// leaves 6000, so 1000 is added to give 301000.
			if ((start_arrival ) % delta != 0)
			{
				start_arrival += (delta - (start_arrival % delta));
			}
			
			return buffer;
		}
	}
}
