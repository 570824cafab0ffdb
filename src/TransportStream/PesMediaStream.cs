/*
 * Builds PES packets for one Pes graphics stream. At construction it computes the timestamp
 * offsets from PesStreamInfo's ZeroFrameTS and the clip's offset. Each NextBuffer call wraps the
 * current nextMomItem's bytes from mms in a PES header carrying the offset PTS and DTS. It reports
 * progress at each GOP start.
 */
using System;
using System.Linq;

using Muxer.Project;
using Muxer.ClipInfo;
using Muxer.Playlist;

namespace Muxer.TransportStream
{
    public class PesMediaStream : MediaStream
    {
        private int ProgressCounter;
        private bool isHDR;
        public override UInt16 GetPID()
        {
            if (this.isHDR)
                return (UInt16)(0x12A0 + this.stream_number);
            // Non-HDR PIDs add the low five bits of stream_number to 0x1200, so stream 1 gives
            // 0x1201; the HDR branch adds it unmasked to 0x12A0.
            return (UInt16)(0x1200 | (this.stream_number & 0x1F));
        }

        public PesMediaStream(UInt32 presentationStartTime, MediaStreamInfo mediaStreamInfo, ClipItem clipItem, byte streamNumber,bool isHDR)
            :
            base(presentationStartTime, mediaStreamInfo, true, clipItem, streamNumber)
        {
            this.isHDR = isHDR;

            // Shifts ZeroFrameTS to presentationStartTime and adds offset_ms at 90 per
            // millisecond: with start 0, ZeroFrameTS 1000 and an offset of 10 ms, the result is
            // -1000 + 900 = -100.
            this.PTS_DTS_offset = presentationStartTime - Convert.ToInt32(((PesStreamInfo)this.mediaStreamInfo).ZeroFrameTS) + (clipItem.offset_ms * 90L);
            try
            {
                // The DTS offset and StartUpTS also subtract the first entry's PTS minus DTS gap;
                // if reading nextMomItem or the conversion throws, fixed fallback values are used
                // instead.
                this.DTS_offset = presentationStartTime - Convert.ToInt32(((PesStreamInfo)this.mediaStreamInfo).ZeroFrameTS - (nextMomItem.pts - nextMomItem.dts)) + (clipItem.offset_ms * 90L);
                this.StartUpTS = Convert.ToInt64(((PesStreamInfo)this.mediaStreamInfo).ZeroFrameTS - (nextMomItem.pts - nextMomItem.dts)) - clipItem.offset_ms * 90L;
            }
            catch
            {
                this.DTS_offset = 54000000;
                this.StartUpTS = ((PesStreamInfo)this.mediaStreamInfo).ZeroFrameTS;
            }
        }

        protected override byte[] NextBuffer(out Int64 PTS, out Int64 frameSize, out Int64 PES_data_size)
        {
            // Unlike the audio streams, PTS is never set here and stays -1, and frameSize stays 0
            // when the last line is reached.
            PTS = -1;
            frameSize = 0;
            Int64 myFrameSize = 0;
            Boolean need_DTS = false;
            PES_data_size = 0;

            if (nextMomItem.IsLastLine == true)
            {
                LastPacket((UInt32)(nextMomItem.pts + PTS_DTS_offset));
                mms.Close();
                return null;
            }

            myFrameSize = nextMomItem.size;
            need_DTS = nextMomItem.need_dts;

            frameSize = myFrameSize;

            PES_packet pes = new PES_packet(0xBD, (UInt32)(nextMomItem.pts + PTS_DTS_offset), (UInt32)(nextMomItem.dts + PTS_DTS_offset), need_DTS, (int)myFrameSize, 0);
            Byte[] pesb = pes.ToArray();
            Int32 pes_size = pesb.Length;
            PES_data_size = pesb.Length;
            Byte[] readb = new Byte[pes_size + myFrameSize];
            Array.Copy(pesb, readb, pes_size);

            m_InFilePosition += mms.Read(readb, pes_size, (int)myFrameSize);

            // progress is called only for entries that start a GOP, with a counter that starts at
            // 0 and rises by one per call.
            if (this.progress != null && nextMomItem.IsGopStart == true)
            {
                this.progress(ProgressCounter++);
            }

            return readb;
        }

        public override streams_in_ps GetClipInfo_streams_in_ps()
        {
            return ((PesStreamInfo)mediaStreamInfo).GetClipInfo_streams_in_ps(this.GetPID(), ((PresentationGraphicsClipItem)this.clipItem).language);
        }
        public override MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes()
        {
            return ((PesStreamInfo)mediaStreamInfo).GetPlayListStreamAttributes(((PresentationGraphicsClipItem)this.clipItem).language);
        }


    }

}
