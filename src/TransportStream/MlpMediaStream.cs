/*
 * Feeds an audio stream whose data is split over two input files: the base stream mms and a second
 * file opened in the constructor. Each mom item's stream_id selects the file, its position
 * counter, the transport priority and the last PES header byte. Items from both files therefore
 * interleave in one output sequence. Each file has its own offset-based gap skipping, and
 * InFileLength reports their combined size.
 */
using System;
using System.Linq;
using System.IO;
using Muxer.ClipInfo;
using Muxer.Playlist;
using Muxer.Project;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream {
	public class MlpMediaStream : MediaStream {
		FileStream ifs1;
		BufferedStream mms1;
		byte default_priority;
		/// <summary>
		/// This is the read position in the second file. It is kept apart from m_InFilePosition so
		/// that each item's offset is compared against the counter of the file it is read from.
		/// </summary>
		protected long m_InFilePosition1;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override ushort GetPID() {
			return (ushort)(is_primary ? 0x1100 | (stream_number & 0x1f) : 0x1a00 | (stream_number & 0x1f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override byte GetDefaultPriority() {
			return this.default_priority;
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MlpMediaStream(uint presentationStartTime, MediaStreamInfo mediaStreamInfo, bool isPrimary, ClipItem clipItem, byte streamNumber)
			: base(presentationStartTime, mediaStreamInfo, isPrimary, clipItem, streamNumber) {
			this.default_priority = 1;
			// The second file is the clip file with its extension changed to .mlp. If that file
			// does not exist, the name stored under Muxer.Momreader.Sup is used in the clip's
			// directory. If that file is also missing, the FileStream constructor throws.
			string fileName = Path.ChangeExtension(clipItem.file_name, ".mlp");
			if(!File.Exists(fileName)) {
				fileName = Path.GetDirectoryName(clipItem.file_name) + Path.DirectorySeparatorChar + mediaStreamInfo.MesReader.GetValue("Muxer.Momreader.Sup");
			}
			this.ifs1 = new FileStream(fileName, FileMode.Open, FileAccess.Read);
			this.mms1 = new BufferedStream(ifs1, 65536);
		}

		public override long InFileLength {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get {
				// Returns -1 until both streams exist; otherwise it returns the sum, so 10,000 and
				// 4,000 bytes give 14,000.
				if ((this.mms == null) || (this.mms1 == null)) {
					return -1;
				} else {
					return this.mms.Length + this.mms1.Length;
				}
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override byte[] NextBuffer(out long PTS, out long frameSize, out long PES_data_size) {
			// The priority is the current item's raw stream_id and is set before the end check.
			this.default_priority =  this.nextMomItem.stream_id;
			PTS = -1;
			frameSize = nextMomItem.size;
			long nextSize = 0;
			PES_data_size = 0;
			if (nextMomItem.IsLastLine) {
				LastPacket((uint)(nextMomItem.pts + PTS_DTS_offset));
				mms.Close();
				mms1.Close();
				return null;
			}

			// mom読み込み回数を減らす為、1mom単位でバッファに詰める
			nextSize = nextMomItem.size;
			// No PTS is reported here, even when this stream is main.
			PTS = -1L;

			PES_packet pes_packet = new PES_packet(0xFD,
												   (uint)(nextMomItem.pts + PTS_DTS_offset),
												   0,
												   false,
												   (int)nextSize,
												   (byte)((nextMomItem.stream_id==1)?0x76:0x72));
			byte[] pes_header_buff = pes_packet.ToArray();
			int copyStart = pes_header_buff.Length;
			PES_data_size = pes_header_buff.Length;
			byte[] buff = new byte[copyStart + nextSize];
			Array.Copy(pes_header_buff, buff, copyStart);

			// stream_id 0 reads from the first file, and every other value reads from the second.
			// In the header, stream_id 1 alone gets 0x76; all others get 0x72.
			if(nextMomItem.stream_id == 0) {
				// mdf対応
				if (m_InFilePosition < nextMomItem.offset) {
					int skpSize = (int)(nextMomItem.offset - m_InFilePosition);
					if (garbage_buffer.Length < skpSize) {
						garbage_buffer = new byte[skpSize];
					}
					mms.Read(garbage_buffer, 0, skpSize);
					m_InFilePosition = nextMomItem.offset;
				}
				m_InFilePosition += mms.Read(buff, copyStart, (int)nextSize);
			} else {
				// mdf対応
				if(m_InFilePosition1 < nextMomItem.offset) {
					int skpSize = (int)(nextMomItem.offset - m_InFilePosition1);
					if (garbage_buffer.Length < skpSize) {
						garbage_buffer = new byte[skpSize];
					}
					mms1.Read(garbage_buffer, 0, skpSize);
					m_InFilePosition1 = nextMomItem.offset;
				}
				m_InFilePosition1 += mms1.Read(buff, copyStart, (int)nextSize);
			}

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
