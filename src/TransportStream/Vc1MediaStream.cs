/*
 * Wraps each video mom item in a PES packet that carries the PTS and, when the item needs it, the
 * DTS, with a fixed final header byte of 0x55. The payload is read from the current input
 * position. The progress callback is called with a rising counter at every GOP start.
 */
using System;
using System.Linq;
using Muxer.Project;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream {
	public class Vc1MediaStream : MediaStream {
		int ProgressCounter;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override ushort GetPID() {
			// Non-primary PIDs are 0x1B00 plus the low five bits of stream_number, so 4 gives
			// 0x1B04.
			return (ushort)(is_primary ? 0x1011 : (0x1B00 | (stream_number & 0x1f)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vc1MediaStream(uint presentationStartTime, MediaStreamInfo mediaStreamInfo, bool isPrimary, ClipItem clipItem, byte streamNumber)
			: base(presentationStartTime, mediaStreamInfo, isPrimary, clipItem, streamNumber) {
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override byte[] NextBuffer( out long PTS, out long frameSize, out long PES_data_size) {
			PTS = -1;
			frameSize = 0;

			long nextSize = 0;
			bool nextDts = false;

			PES_data_size = 0;

			if (nextMomItem.IsLastLine) {
				LastPacket((uint)(nextMomItem.pts + PTS_DTS_offset));
				mms.Close();
				return null;
			}

			// mom読み込み回数を減らす為、1mom単位でバッファに詰める
			nextSize = nextMomItem.size;
			frameSize = nextSize;
			nextDts = nextMomItem.need_dts;

			// A PTS is returned for every GOP start, whether or not this stream is main.
			PTS = nextMomItem.IsGopStart ? nextMomItem.pts + PTS_DTS_offset : -1L;

			PES_packet pes_packet = new PES_packet(0xFD,
												   (uint)(nextMomItem.pts + PTS_DTS_offset),
												   (uint)(nextMomItem.dts + PTS_DTS_offset),
												   nextDts,
												   (int)nextSize,
												   0x55);
			byte[] pes_header_buff = pes_packet.ToArray();
			int copyStart = pes_header_buff.Length;
			PES_data_size = copyStart;
			byte[] buff = new byte[copyStart + nextSize];

			Array.Copy(pes_header_buff, buff, copyStart);
			m_InFilePosition += mms.Read(buff, copyStart, (int)nextSize);

			// The counter passes 0 on the first GOP start, then 1, 2 and so on.
			if((this.progress != null) && nextMomItem.IsGopStart) {
				this.progress((ProgressCounter++));
			}

			return buff;
		}
	}
}
