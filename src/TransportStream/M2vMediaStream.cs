/*
 * Builds one video stream's PES packets, one index item per packet with no field pairing. Each
 * NextBuffer call wraps the look-ahead item's bytes from the clip file in a PES header, and
 * MediaStream.GetNextBuffer then advances the index and may append a closing 00 00 01 b7 sequence.
 */
using System;
using System.Runtime.CompilerServices;

using Muxer.ClipInfo;
using Muxer.Project;
using Muxer.Playlist;

namespace Muxer.TransportStream
{
	public class M2vMediaStream : MediaStream
	{
        /// <summary>
        /// The primary stream uses 0x1011. Otherwise the PID is 0x1B00 plus the low five bits of
        /// stream_number, for example 5 gives 0x1B05.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override UInt16 GetPID()
        {
            return (UInt16)(is_primary ? 0x1011 : (0x1B00 | (stream_number & 0x1f)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public M2vMediaStream(uint presentationStartTime, MediaStreamInfo mediaStreamInfo, bool isPrimary, ClipItem clipItem, byte streamNumber)
            : base(presentationStartTime, mediaStreamInfo, isPrimary, clipItem, streamNumber)
        {

        }

        private int ProgressCounter = 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override byte[] NextBuffer(out Int64 PTS, out Int64 frameSize, out Int64 PES_data_size)
		{
			PTS = -1;
			frameSize = 0;
			Int64 size = 0;
			bool DTS_present = false;
            PES_data_size = 0;
            
			// The last index line ends the stream: subscribers get the shifted end PTS, the file
			// closes and null is returned.
			if (this.nextMomItem.IsLastLine)
			{
                LastPacket((UInt32)(this.nextMomItem.pts + this.PTS_DTS_offset));

				this.mms.Close();
								
				return null;
			}
            
            
            size = this.nextMomItem.size;
			DTS_present = this.nextMomItem.need_dts;
			
			frameSize = size;

            // A PTS goes back to the caller only at GOP starts; -1 means none.
            PTS = nextMomItem.IsGopStart ? this.nextMomItem.pts + this.PTS_DTS_offset : -1;
            
            // Both pts and dts are shifted by PTS_DTS_offset. The stream id is 0xe0 with
            // stream_number's low four bits, so 2 gives 0xe2.
            PES_packet pES_packet = new PES_packet((byte)(0xe0 | (this.stream_number & 0x0f)),
                    (UInt32)(this.nextMomItem.pts + this.PTS_DTS_offset),
                    (UInt32)(this.nextMomItem.dts + this.PTS_DTS_offset),
                    DTS_present,
                    (int)size, 0);
			
			byte[] packet_array = pES_packet.ToArray();
			Int32 packet_array_length = packet_array.Length;
            // PES_data_size carries the header length only, and the payload starts at that offset.
            PES_data_size = packet_array.Length;
			
			byte[] buffer = new byte[packet_array_length + size];
			
			Array.Copy(packet_array, buffer, packet_array_length);


			
			// m_InFilePosition advances by the bytes actually read.
			this.m_InFilePosition += this.mms.Read(buffer, packet_array_length, (Int32)size);


            if (progress != null)
            {
                if (nextMomItem.IsGopStart)
                {
                    // The progress value starts at 0 and rises by one at each GOP start.
                    progress(ProgressCounter++);
                }
            }

            return buffer;
		}
	}
}
