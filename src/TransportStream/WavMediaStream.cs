/*
 * Builds PES packets for one Wav audio stream. Each NextBuffer call reads a frame of
 * nextMomItem.size bytes from mms and has WavStreamInfo scramble it. A PES header and the stream's
 * header bytes are then placed in front of the scrambled frame. The header is taken once from
 * WavStreamInfo at construction and reused for every frame.
 */
using System;
using System.Linq;

using Muxer.Project;
using Muxer.ClipInfo;
using Muxer.Playlist;

namespace Muxer.TransportStream
{
    public class WavMediaStream : MediaStream
    {
        private Byte[] header;

        public override UInt16 GetPID()
        {
            // Uses the same rule as the other audio streams: 0x1100 for primary and 0x1A00
            // otherwise, plus the low five bits of stream_number, so secondary stream 4 gives
            // 0x1A04.
            return (UInt16)((this.is_primary ? 0x1100 : 0x1A00) | (this.stream_number & 0x1F));
        }

        public override byte GetDefaultPriority()
        {
            return 0;
        }

        public WavMediaStream(UInt32 presentationStartTime, MediaStreamInfo mediaStreamInfo, Boolean isPrimary, ClipItem clipItem, byte streamNumber)
            :
            base(presentationStartTime, mediaStreamInfo, isPrimary, clipItem, streamNumber)
        {
            header = ((WavStreamInfo)mediaStreamInfo).Header;
        }

        protected override byte[] NextBuffer(out Int64 PTS, out Int64 frameSize, out Int64 PES_data_size)
        {
            PTS = -1;
            // frameSize is set from nextMomItem before the last-line check, so it is reported even
            // when no frame follows.
            frameSize = nextMomItem.size;
            Int64 myFrameSize = 0;
            PES_data_size = 0;

            if (nextMomItem.IsLastLine == true)
            {
                LastPacket((UInt32)(nextMomItem.pts + PTS_DTS_offset));
                mms.Close();
                return null;
            }

            myFrameSize = nextMomItem.size;
            // The frame is read into its own buffer first because the scrambled array, not the raw
            // read, goes into the packet, and its length sets the PES size.
            Byte[] readb = new Byte[myFrameSize];
            m_InFilePosition += mms.Read(readb, 0, (int)myFrameSize);
            Byte[] readb_scramble = ((WavStreamInfo)mediaStreamInfo).ScrambleBuffer(readb);

            PTS = isMain ? nextMomItem.pts + PTS_DTS_offset : -1;
            PES_packet pes = new PES_packet(0xBD, (UInt32)(nextMomItem.pts + PTS_DTS_offset), 0, false, (int)(readb_scramble.Length + 4), 0);
            Byte[] pesb = pes.ToArray();
            Int32 pes_size = pesb.Length;
            PES_data_size = pes_size;
            // The output holds the PES header, then the stream header, then the scrambled frame,
            // each copied at the running offset.
            Byte[] output = new Byte[pes_size + header.Length + readb_scramble.Length];
            Array.Copy(pesb, output, pes_size);
            Array.Copy(this.header, 0, output, pes_size, this.header.Length);
            Array.Copy(readb_scramble, 0, output, pes_size + this.header.Length, readb_scramble.Length);
            return output;

        }
        public override streams_in_ps GetClipInfo_streams_in_ps()
        {
            return ((AudioStreamInfo)mediaStreamInfo).GetClipInfo_streams_in_ps(this.GetPID(), ((AudioClipItem)this.clipItem).language);
        }
        public override MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes()
        {
            return ((AudioStreamInfo)mediaStreamInfo).GetPlayListStreamAttributes(((AudioClipItem)this.clipItem).language);
        }
    }
}
