/*
 * Builds PES packets for the stream whose primary PID is 0x1012, which MediaStream.GetNextBuffer
 * additionally splits into priority-flagged chunks. NextBuffer wraps the look-ahead index item's
 * bytes from the clip file in a PES header, joining the following item when PIC_STRUCT is 1 or 2.
 * Unlike the other video classes, it reports a GOP-start PTS only when isMain is set.
 */
using System;
using System.Runtime.CompilerServices;

using Muxer.ClipInfo;
using Muxer.Project;
using Muxer.Playlist;

namespace Muxer.TransportStream
{
	public class MvcMediaStream : MediaStream
	{
        /// <summary>
        /// The primary stream gets 0x1012, which is the value GetNextBuffer checks before
        /// splitting. Other streams get 0x1B00 plus the low five bits of stream_number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override UInt16 GetPID()
        {
            return (UInt16)(is_primary ? 0x1012 : (0x1B00 | (stream_number & 0x1f)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MvcMediaStream(uint presentationStartTime, MediaStreamInfo mediaStreamInfo, bool isPrimary, ClipItem clipItem, byte streamNumber)
            : base(presentationStartTime, mediaStreamInfo, isPrimary, clipItem, streamNumber)
        {

        }

        private int ProgressCounter = 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override byte[] NextBuffer(out Int64 PTS, out Int64 frameSize, out Int64 PES_data_size)
		{
            byte PIC_STRUCT = mediaStreamInfo.MesReader.GetByte(MesMediaStreamItems.PIC_STRUCT);

            // PIC_STRUCT 1 or 2 makes each packet carry two consecutive index items.
            bool isFirstPacketFieldMode = ((PIC_STRUCT == 0x01) || (PIC_STRUCT == 0x02));


            PTS = -1;
			frameSize = 0;
			Int64 size = 0;
			bool DTS_present = false;
            PES_data_size = 0;

            // At the last index line, the shifted end PTS goes to subscribers, the clip file
            // closes and null is returned.
            if (this.nextMomItem.IsLastLine)
            {
                LastPacket((UInt32)(this.nextMomItem.pts + this.PTS_DTS_offset));

                this.mms.Close();

                return null;
            }

            size = this.nextMomItem.size;
            frameSize = size;

            DTS_present = this.nextMomItem.need_dts;

            if (isFirstPacketFieldMode)
            {
                // The second item is read directly from the index reader, so GetNextBuffer's
                // advance moves past it. Both items' bytes are read as one run below.
                MomItem secondMomItem = mom.GetNextMomItem();
                size += secondMomItem.size;

                frameSize = size;
            }

            // A GOP start yields a PTS only on the stream marked isMain; otherwise -1 is returned.
            PTS = (this.nextMomItem.IsGopStart && isMain) ? this.nextMomItem.pts + this.PTS_DTS_offset : -1;

            // Both header timestamps use PTS_DTS_offset. The stream id is 0xe0 with
            // stream_number's low four bits.
            PES_packet pES_packet = new PES_packet((byte)(0xe0 | (this.stream_number & 0x0f)),
					(UInt32)(this.nextMomItem.pts + this.PTS_DTS_offset),
					(UInt32)(this.nextMomItem.dts + this.PTS_DTS_offset),
					DTS_present,
					(int)size, 0);
			
			byte[] packet_array = pES_packet.ToArray();
			Int32 packet_array_length = packet_array.Length;
            PES_data_size = packet_array.Length;
			
			byte[] buffer = new byte[packet_array_length + size];
			
			Array.Copy(packet_array, buffer, packet_array_length);


			
			// The payload follows the header, and the file position grows by the bytes Read
			// returns.
			this.m_InFilePosition += this.mms.Read(buffer, packet_array_length, (Int32)size);


            if (progress != null)
            {
                if (nextMomItem.IsGopStart)
                {
                    // The progress counter starts at 0 and rises at each GOP start.
                    progress(ProgressCounter++);
                }
            }

            return buffer;
        }
    }
}
