/*
 * Builds one PES packet per mom item for an audio stream whose transport priority follows GOP
 * starts. NextBuffer first records whether the current item starts a GOP, and GetDefaultPriority
 * reports that value. The priority must therefore be read after NextBuffer for it to match that
 * item. The payload is read from the current input position without any offset-based skipping.
 */
using System;
using System.Linq;
using Muxer.ClipInfo;
using Muxer.Playlist;
using Muxer.Project;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream {
	public class DtsHDExceptXLLMediaStream : MediaStream {
		/// <summary>
		/// Starts at 1 and is rewritten by every NextBuffer call, including the final one that
		/// returns null.
		/// </summary>
		byte default_priority;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override ushort GetPID() {
			return (ushort)(is_primary ? 0x1100 | (stream_number & 0x1f) : 0x1a00 | (stream_number & 0x1f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override byte GetDefaultPriority() {
			return this.default_priority;
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DtsHDExceptXLLMediaStream(uint presentationStartTime, MediaStreamInfo mediaStreamInfo, bool isPrimary, ClipItem clipItem, byte streamNumber)
			: base(presentationStartTime, mediaStreamInfo, isPrimary, clipItem, streamNumber) {
			this.default_priority = 1;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override byte[] NextBuffer(out long PTS, out long frameSize, out long PES_data_size) {
			// This is set before the last-line check. A GOP-start item gives priority 1 and PES
			// header byte 0x71; any other item gives 0 and 0x72.
			this.default_priority = this.nextMomItem.IsGopStart ? (byte)1 : (byte)0;

			PTS = -1;
			// frameSize stays 0 when the terminating item is reached.
			frameSize = 0;

			long nextSize = 0;

			PES_data_size = 0;

			if (nextMomItem.IsLastLine) {
				LastPacket((uint)(nextMomItem.pts + PTS_DTS_offset));
				mms.Close();
				return null;
			}

			// mom読み込み回数を減らす為、1mom単位でバッファに詰める
			nextSize = nextMomItem.size;
			frameSize = nextSize;

            PTS = this.isMain ? nextMomItem.pts + PTS_DTS_offset : -1L;	// PTSは本ストリームがメインのときのみ付ける

			PES_packet pes_packet = new PES_packet( 0xFD,
													(uint)(nextMomItem.pts + PTS_DTS_offset),
													0,
													false,
													(int)nextSize,
													(byte)(nextMomItem.IsGopStart ? 0x71 : 0x72));
			byte[] pes_header_buff = pes_packet.ToArray();
			int copyStart = pes_header_buff.Length;
			PES_data_size = copyStart;
			byte[] buff = new byte[copyStart + nextSize];

			Array.Copy(pes_header_buff, buff, copyStart);
            // Reads nextSize bytes from wherever the stream is now, without consulting the item's
            // offset.
            m_InFilePosition += mms.Read(buff, copyStart, (int)nextSize);

			return buff;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override streams_in_ps GetClipInfo_streams_in_ps() {
			return ((AudioStreamInfo)this.mediaStreamInfo).GetClipInfo_streams_in_ps(GetPID(), ((AudioClipItem)this.clipItem).language);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes() {
			return ((AudioStreamInfo)this.mediaStreamInfo).GetPlayListStreamAttributes(((AudioClipItem)this.clipItem).language);
		}
	}
}
