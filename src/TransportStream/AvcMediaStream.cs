/*
 * Builds one video stream's PES packets from a clip file and its index. MediaStream.GetNextBuffer
 * calls NextBuffer, which turns the look-ahead index item (nextMomItem) into a PES header plus
 * that item's payload bytes read from the buffered clip stream. When PIC_STRUCT marks field mode,
 * the item that follows is folded into the same packet. At the index's last line it signals
 * OnLastPacket, closes the file and returns null.
 */
using System;
using System.Runtime.CompilerServices;

using Muxer.ClipInfo;
using Muxer.Project;
using Muxer.Playlist;

namespace Muxer.TransportStream
{
	public class AvcMediaStream : MediaStream
	{


        /// <summary>
        /// A primary stream gets the fixed PID 0x1011. Any other stream gets 0x1B00 plus the low
        /// five bits of stream_number, so stream number 3 gives 0x1B03 and 0x25 wraps to 0x1B05.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override UInt16 GetPID()
        {
            return (UInt16)(is_primary ? 0x1011 : (0x1B00 | (stream_number & 0x1f)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AvcMediaStream(uint presentationStartTime, MediaStreamInfo mediaStreamInfo, bool isPrimary, ClipItem clipItem, byte streamNumber)
            : base(presentationStartTime, mediaStreamInfo, isPrimary, clipItem, streamNumber)
        {

        }
        private int ProgressCounter = 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override byte[] NextBuffer(out Int64 PTS, out Int64 frameSize, out Int64 PES_data_size)
        {
            byte PIC_STRUCT = mediaStreamInfo.MesReader.GetByte(MesMediaStreamItems.PIC_STRUCT);

            // When PIC_STRUCT is 1 or 2, two consecutive index items are packed into one PES
            // payload.
            bool isFirstPacketFieldMode = ((PIC_STRUCT == 0x01) || (PIC_STRUCT == 0x02));
            
            
			PTS = -1;
			frameSize = 0;
			Int64 size = 0;
			bool DTS_present = false;
            PES_data_size = 0;
            
            // The end PTS is shifted by PTS_DTS_offset, like every timestamp written here.
            if (this.nextMomItem.IsLastLine)
            {
                LastPacket((UInt32)(this.nextMomItem.pts + this.PTS_DTS_offset));

                this.mms.Close();

                return null;
            }

			size = this.nextMomItem.size;
			DTS_present = this.nextMomItem.need_dts;

			frameSize = size;

            if (isFirstPacketFieldMode)
            {
                // This item is taken straight from the index reader, so GetNextBuffer's later
                // advance moves past it. The single Read below takes both items' bytes as one
                // contiguous run.
                MomItem secondMomItem = mom.GetNextMomItem();
                size += secondMomItem.size;

                frameSize = size;
            }

			// Only GOP-start items report a PTS to the caller; every other item returns -1.
			PTS = this.nextMomItem.IsGopStart ? this.nextMomItem.pts + this.PTS_DTS_offset : -1;
            
			// The stream id keeps only the low four bits of stream_number, so 0x13 gives 0xe3.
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


            // The payload lands right after the header. The position grows by the count Read
            // returns, not by size.
            this.m_InFilePosition += this.mms.Read(buffer, packet_array_length, (Int32)size);


            if (progress != null)
            {
                if (nextMomItem.IsGopStart)
                {
                    // Callbacks see 0, 1, 2 and so on, one per GOP start.
                    progress(ProgressCounter++);
                }
            }

            return buffer;
        }
    }
}
