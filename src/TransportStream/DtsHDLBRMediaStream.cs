/*
 * Builds the PES-wrapped frames of one DtsHDLBR audio stream. Each NextBuffer call takes the
 * current frame description from nextMomItem, writes a PES header for it and reads the frame bytes
 * from mms directly after that header. The PID and stream id depend on whether the stream is
 * primary. Clip info and playlist attributes are delegated to the AudioStreamInfo, using the clip
 * item's language.
 */
using System;
using System.Linq;

using Muxer.Project;
using Muxer.ClipInfo;
using Muxer.Playlist;

namespace Muxer.TransportStream
{
    public class DtsHDLBRMediaStream : MediaStream
    {
        public override UInt16 GetPID()
        {
            // Primary streams take PIDs from 0x1100 and others from 0x1A00, plus the low five bits
            // of stream_number: primary stream 3 gives 0x1103, and stream 33 wraps to 0x1101.
            return (UInt16)((this.is_primary ? 0x1100 : 0x1A00) | (this.stream_number & 0x1F));
        }

        public override byte GetDefaultPriority()
        {
            return 0;
        }

        public DtsHDLBRMediaStream(UInt32 presentationStartTime, MediaStreamInfo mediaStreamInfo, Boolean isPrimary, ClipItem clipItem, byte streamNumber)
            :
            base(presentationStartTime, mediaStreamInfo, isPrimary, clipItem, streamNumber)
        {
        }

        protected override byte[] NextBuffer(out Int64 PTS, out Int64 frameSize, out Int64 PES_data_size)
        {
            PTS = -1;
            frameSize = nextMomItem.size;
            Int64 myFrameSize = 0;
            PES_data_size = 0;

            // The last line carries no frame: it sends the final packet at its offset PTS, closes
            // the input and returns null instead of a buffer.
            if (nextMomItem.IsLastLine == true)
            {
                LastPacket((UInt32)(nextMomItem.pts + PTS_DTS_offset));
                mms.Close();
                return null;
            }

            myFrameSize = nextMomItem.size;
            // The PTS reported to the caller is set only when isMain; the PES header always gets
            // the offset PTS.
            PTS = isMain ? nextMomItem.pts + PTS_DTS_offset : -1;
            byte stid = 0x71;
            if (!this.is_primary) stid = 0x72;
            PES_packet pes = new PES_packet(0xFD, (UInt32)(nextMomItem.pts + PTS_DTS_offset), 0, false, (int)myFrameSize, stid);
            Byte[] pesb = pes.ToArray();
            Int32 pes_size = pesb.Length;
            PES_data_size = pes_size;
            Byte[] readb = new Byte[pes_size + myFrameSize];
            Array.Copy(pesb, readb, pes_size);

            m_InFilePosition += mms.Read(readb, pes_size, (int)myFrameSize);
            return readb;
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
