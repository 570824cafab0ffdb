/*
 * Builds the PES-wrapped segments of one Ies stream. Each NextBuffer call turns the current
 * nextMomItem into a PES header carrying its offset PTS and offset DTS with the entry's need_dts
 * flag, followed by the frame bytes read from mms. The stream is always built as primary. Its PID
 * range switches on the isHDR flag given at construction.
 */
using System;
using System.Linq;

using Muxer.Project;
using Muxer.ClipInfo;
using Muxer.Playlist;

namespace Muxer.TransportStream
{
    public class IesMediaStream : MediaStream
    {
        private bool isHDR;

        public override UInt16 GetPID()
        {
            //ICSのPIDは0x1400〜0x141F
            if (this.isHDR)
                return (UInt16)(0x14A0 + this.stream_number);

            // Non-HDR PIDs keep only the low five bits of stream_number, so stream 2 gives 0x1402;
            // the HDR branch above adds stream_number unmasked, so stream 2 gives 0x14A2.
            return (UInt16)(0x1400 | (this.stream_number & 0x1F));
        }

        public IesMediaStream(UInt32 presentationStartTime, MediaStreamInfo mediaStreamInfo, ClipItem clipItem, byte streamNumber,bool isHDR)
            :
            base(presentationStartTime, mediaStreamInfo, true, clipItem, streamNumber)
        {
            this.isHDR = isHDR;
        }

        protected override byte[] NextBuffer(out Int64 PTS, out Int64 frameSize, out Int64 PES_data_size)
        {
            PTS = -1;
            frameSize = nextMomItem.size;
            Int64 myFrameSize = 0;
            Boolean need_DTS = false;
            PES_data_size = 0;

            // An end entry produces no packet: the final packet is sent at the offset PTS, mms is
            // closed and null is returned.
            if (nextMomItem.IsLastLine == true)
            {
                LastPacket((UInt32)(nextMomItem.pts + PTS_DTS_offset));
                mms.Close();
                return null;
            }

            myFrameSize = nextMomItem.size;
            need_DTS = nextMomItem.need_dts;

            PTS = isMain ? nextMomItem.pts + PTS_DTS_offset : -1;
            // Both timestamps are shifted by the same PTS_DTS_offset, and the entry's need_dts
            // flag is passed alongside them.
            PES_packet pes = new PES_packet(0xBD, (UInt32)(nextMomItem.pts + PTS_DTS_offset), (UInt32)(nextMomItem.dts + PTS_DTS_offset), need_DTS, (int)myFrameSize, 0);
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
            return ((IesStreamInfo)mediaStreamInfo).GetClipInfo_streams_in_ps(this.GetPID(), ((InteractiveGraphicsClipItem)this.clipItem).language);
        }

        public override MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes()
        {
            return ((IesStreamInfo)mediaStreamInfo).GetPlayListStreamAttributes(((InteractiveGraphicsClipItem)this.clipItem).language);
        }


    }

}
