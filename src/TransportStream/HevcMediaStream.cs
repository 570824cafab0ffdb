/*
 * Packs video items into PES packets, with the stream id taken from stream_number and a DTS
 * written when the item asks for one. When the MesReader key Muxer.Momreader.PreFrameStreamType is
 * 1 or 2, NextBuffer pulls one more mom item and merges both into one packet. It also fires the
 * progress callback once per GOP start.
 */
using System;
using System.Linq;
using Muxer.Project;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream {
	public class HevcMediaStream : MediaStream {
		int ProgressCounter;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ushort GetPID() {
			// Non-primary PIDs OR the low five bits into 0x1015, so stream_number 0 and 1 both
			// give 0x1015, and 2 gives 0x1017.
			return (ushort)(is_primary ? 0x1011 : (0x1015 | (stream_number & 0x1f)));
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HevcMediaStream(uint presentationStartTime, MediaStreamInfo mediaStreamInfo, bool isPrimary, ClipItem clipItem, byte streamNumber)
			: base(presentationStartTime, mediaStreamInfo, isPrimary, clipItem, streamNumber) {
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override byte[] NextBuffer( out long PTS, out long frameSize, out long PES_data_size) {

			// TMPGEnc Authoring Toolキャプチャ用ファイル（通称エアキャプ）のフィールドピクチャ対応フィールドmomの判定
			byte val = mediaStreamInfo.MesReader.GetByte("Muxer.Momreader.PreFrameStreamType");
			bool fieldFlg = val == 1 || val == 2;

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

			if (fieldFlg) {
				// The extra item contributes only its size, which the single Read below covers.
				// Its PTS and DTS go unused.
				MomItem mi = mom.GetNextMomItem();
				nextSize += mi.size;
				frameSize = nextSize;
			}

			PTS = nextMomItem.IsGopStart && this.isMain ? nextMomItem.pts + PTS_DTS_offset : -1L;	// PTSは本ストリームがメインのときのみ付ける

			//非ランダムアクセス参照のときもPTSを付ける
			if(nextMomItem.IsGopStart && this.GetPID() == 0x1015) {
				PTS = nextMomItem.pts + PTS_DTS_offset;
			}


			// The stream id is 0xE1 ORed with the low four bits of stream_number, so stream_number
			// 2 gives 0xE3.
			PES_packet pes_packet = new PES_packet((byte)(0xE1 | (stream_number & 0xf)),
												   (uint)(nextMomItem.pts + PTS_DTS_offset),
												   (uint)(nextMomItem.dts + PTS_DTS_offset),
												   nextDts,
												   (int)nextSize,
												   0);
			byte[] pes_header_buff = pes_packet.ToArray();
			int copyStart = pes_header_buff.Length;
			PES_data_size = copyStart;
			byte[] buff = new byte[copyStart + nextSize];

			Array.Copy(pes_header_buff, buff, copyStart);
			m_InFilePosition += mms.Read(buff, copyStart, (int)nextSize);

			if ((this.progress != null) && nextMomItem.IsGopStart) {
				this.progress((ProgressCounter++));
			}

			return buff;
		}
	}
}
