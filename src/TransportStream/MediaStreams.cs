/*
 * Describes each elementary stream from its MesReader settings and turns them into the records the
 * muxer writes: PMT stream entries, clip info stream entries and playlist stream attributes.
 * GetMediaStreamInfo reads the StreamCodingType key, maps it to a coding type and builds the
 * matching subclass; the base constructor reads that key again and keeps the result. Video
 * subclasses read format, frame rate, aspect ratio, profile and level from the same reader on each
 * access and feed them into the video registration descriptor. GetRxMb gives a per-codec rate
 * value that defaults to 1440.
 */
using System;

using Muxer.ClipInfo;
using Muxer.Playlist;

namespace Muxer.TransportStream
{
    /// <summary>
    /// Subclasses supply the HDMV descriptors and the clip info and playlist records; the base
    /// holds the reader and the coding type fixed at construction.
    /// </summary>
    public abstract class MediaStreamInfo
    {
        private MesReader m_mesReader;
        protected bool isPrimary;
        private StreamCodingInfo.StreamCodingType m_streamCodingType;

        protected abstract HDMV_descriptor[] GetHDMVDescriptors();

        public abstract streams_in_ps GetClipInfo_streams_in_ps(UInt16 PID);
        public abstract Muxer.Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes();

        /// <summary>
        /// Both type checks default to false; VideoStreamInfo overrides IsVideo to return true.
        /// </summary>
        public virtual Boolean IsVideo()
        {
            return false;
        }

        public virtual Boolean IsAudio()
        {
            return false;
        }

        public virtual int I_fields_count()
        {
            return 1;
        }

        public MesReader MesReader { get { return this.m_mesReader; } }

        /// <summary>
        /// The coding type is resolved here, so a reader whose StreamCodingType value is not in the
        /// table throws EMesValueIncorrect before any subclass code runs.
        /// </summary>
        public MediaStreamInfo(MesReader mes, Boolean isPrimary)
        {
            this.m_mesReader = mes;
            this.isPrimary = isPrimary;

            m_streamCodingType = GetMesStreamCodingType(mes, isPrimary);
        }

        /// <summary>
        /// Maps the numeric StreamCodingType key onto the enum; both 0x2B and 0x20 map to x20, and
        /// the isPrimary argument does not change the result.
        /// </summary>
        public static StreamCodingInfo.StreamCodingType GetMesStreamCodingType(MesReader mes, Boolean isPrimary)
        {
            switch (mes.GetInt("StreamCodingType"))
            {
                case 0x02:
                    return StreamCodingInfo.StreamCodingType.x02;
                
                case 0x1B:
                    return StreamCodingInfo.StreamCodingType.x1B;
                
                case 0x2B:
                case 0x20:
                    return StreamCodingInfo.StreamCodingType.x20;
                
                case 0x24:
                    return StreamCodingInfo.StreamCodingType.x24;
                
                case 0xEA:
                    return StreamCodingInfo.StreamCodingType.xEA;
                
                case 0x80:
                    return StreamCodingInfo.StreamCodingType.x80;
                
                case 0x81:
                    return StreamCodingInfo.StreamCodingType.x81;
                
                case 0x82:
                    return StreamCodingInfo.StreamCodingType.x82;
                
                case 0x83:
                    return StreamCodingInfo.StreamCodingType.x83;
                
                case 0x84:
                    return StreamCodingInfo.StreamCodingType.x84;
                
                case 0x85:
                    return StreamCodingInfo.StreamCodingType.x85;
                
                case 0x86:
                    return StreamCodingInfo.StreamCodingType.x86;
                
                case 0xA1:
                    return StreamCodingInfo.StreamCodingType.xA1;
                
                case 0xA2:
                    return StreamCodingInfo.StreamCodingType.xA2;
                
                case 0x90:
                    return StreamCodingInfo.StreamCodingType.x90;
                
                case 0x91:
                    return StreamCodingInfo.StreamCodingType.x91;
                
                default:
                    throw new Utils.EMesValueIncorrect(mes.FileName, "StreamCodingType", mes.GetValue("StreamCodingType"));
            }
        }

        /// <summary>
        /// Each coding type the lookup can return has a case here, so an unknown value ends in the
        /// lookup's exception rather than a null result. The key is read twice, once here and once
        /// by the built object's base constructor. The x90 and x91 cases build PesStreamInfo and
        /// IesStreamInfo without isPrimary.
        /// </summary>
        public static MediaStreamInfo GetMediaStreamInfo(MesReader mes, Boolean isPrimary)
        {
            switch (MediaStreamInfo.GetMesStreamCodingType(mes, isPrimary))
            {
                case StreamCodingInfo.StreamCodingType.x02:
                    return new M2vStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x1B:
                    return new AvcStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x20:
                    return new MvcStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x24:
                    return new HevcStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.xEA:
                    return new Vc1StreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x80:
                    return new WavStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x81:
                    return new Ac3StreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x82:
                    return new DtsStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x83:
                    return new MlpStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x84:
                    return new Ec3PrimaryStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x85:
                    return new DtsHDExceptXLLStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x86:
                    return new DtsHDXLLStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.xA1:
                    return new Ec3SecondaryStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.xA2:
                    return new DtsHDLBRStreamInfo(mes, isPrimary);
                
                case StreamCodingInfo.StreamCodingType.x90:
                    return new PesStreamInfo(mes);
                
                case StreamCodingInfo.StreamCodingType.x91:
                    return new IesStreamInfo(mes);
                
                default:
                    return null;
            }
        }

        /// <summary>
        /// Opens a new MesReader on the given file name and then builds through the reader
        /// overload, so each call opens its own reader.
        /// </summary>
        public static MediaStreamInfo GetMediaStreamInfo(String mesFileName, Boolean isPrimary)
        {
            return MediaStreamInfo.GetMediaStreamInfo(new MesReader(mesFileName), isPrimary);
        }

        public String MesFileName { get { return this.MesReader.FileName; } }

        public StreamCodingInfo.StreamCodingType StreamCodingType { get { return this.m_streamCodingType; } }

        /// <summary>
        /// Combines the coding type byte, the PID chosen by the caller and the subclass's HDMV
        /// descriptors into the PMT entry for this stream.
        /// </summary>
        public TS_program_map_section_2nd_loop_descriptor GetTS_program_map_section_2nd_loop_descriptor(UInt16 PID)
        {
            TS_program_map_section_2nd_loop_descriptor output = new TS_program_map_section_2nd_loop_descriptor((byte)this.StreamCodingType, PID, this.GetHDMVDescriptors());
            return output;
        }
        public UInt64 PartsCount { get { return (System.UInt64)this.MesReader.GetInt64("RemuxFrameCount"); } }//本当は_part_countにしたいが存在しないのでFrameCountを使う

        public int GetTB()
        {
            //512kbps
            return 512;
        }

        /// <summary>
        /// Streams that do not override this get 1440; M2v picks a value by profile and level, and
        /// Hevc returns 11000.
        /// </summary>
        public virtual int GetRxMb()
        {
            //オーディオは100%
            return 1440;
        }
    }

    /// <summary>
    /// Video streams read their format fields from the MesReader each time a property is used; none
    /// of the values is stored on the object.
    /// </summary>
    public abstract class VideoStreamInfo : MediaStreamInfo
    {
        public override Boolean IsVideo()
        {
            return true;
        }

        public VideoStreamInfo(MesReader mes, Boolean isPrimary)
            : base(mes, isPrimary)
        {
        }

        /// <summary>
        /// VideoFormat is read as an int, while FrameRate and AspectRatio are read as bytes before
        /// the cast to their enums.
        /// </summary>
        protected StreamCodingInfo.VideoFormat GetVideoFormat()
        {
            return (StreamCodingInfo.VideoFormat)this.MesReader.GetInt("VideoFormat");
        }

        public StreamCodingInfo.VideoFormat VideoFormat { get { return GetVideoFormat(); } }

        protected StreamCodingInfo.FrameRate GetFrameRate()
        {
            return (StreamCodingInfo.FrameRate)this.MesReader.GetByte("FrameRate");
        }

        public StreamCodingInfo.FrameRate FrameRate { get { return GetFrameRate(); } }


        protected StreamCodingInfo.AspectRatio GetAspectRatio()
        {
            return (StreamCodingInfo.AspectRatio)this.MesReader.GetByte("AspectRatio");
        }

        public StreamCodingInfo.AspectRatio AspectRatio { get { return GetAspectRatio(); } }


        /// <summary>
        /// Video yields exactly one descriptor, built from the coding type, format, frame rate and
        /// aspect ratio, each cast to a byte.
        /// </summary>
        protected override HDMV_descriptor[] GetHDMVDescriptors()
        {
            return new HDMV_descriptor[] { new HDMV_video_registration_descriptor((byte)this.StreamCodingType, (byte)this.VideoFormat, (byte)this.FrameRate, (byte)this.AspectRatio) };
        }

        /// <summary>
        /// The clip info entry carries aspect ratio in addition to the fields set in the playlist
        /// attributes below.
        /// </summary>
        public override streams_in_ps GetClipInfo_streams_in_ps(UInt16 PID)
        {
            return new global::Muxer.ClipInfo.streams_in_ps()
            {
                stream_PID = PID,
                stream_coding_info = 
                {
                    stream_coding_type = this.StreamCodingType,
                    video_format = this.VideoFormat,
                    frame_rate = this.FrameRate,
                    aspect_ration = this.AspectRatio
                }
            };
        }

        /// <summary>
        /// Unlike the clip info entry, aspect ratio is not set here.
        /// </summary>
        public override MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes()
        {
            return new Muxer.Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes()
            {
                stream_coding_type = this.StreamCodingType,
                video_format = this.VideoFormat,
                frame_rate = this.FrameRate
            };
        }
        /// <summary>
        /// Builds the plain clip info entry first and then sets cc_flag on its coding info, so
        /// callers that need the flag use this overload.
        /// </summary>
        public streams_in_ps GetClipInfo_streams_in_ps(ushort PID, bool cc_flag)
        {
            streams_in_ps output = this.GetClipInfo_streams_in_ps(PID);
            output.stream_coding_info.cc_flag = cc_flag;

            return output;
        }


        /*
         * hdmv関連
         */

        public virtual byte GetProfile()
        {
            // Reads the Profile key for every video codec unless
            // overridden; M2vStreamInfo compares it with 0x4.
            return this.MesReader.GetByte("Profile");
        }

        /// <summary>
        /// No video subclass shown overrides this, so Level is read under the same key for M2v and
        /// Hevc alike.
        /// </summary>
        public virtual byte GetLevel()
        {
            return this.MesReader.GetByte("Level");
        }

        public byte GetConstraintSet0Flag()
        {
            return this.MesReader.GetByte("constraint_set0_flag");
        }

        public byte GetConstraintSet1Flag()
        {
            return this.MesReader.GetByte("constraint_set1_flag");
        }

        public byte GetConstraintSet2Flag()
        {
            return this.MesReader.GetByte("constraint_set2_flag");
        }

        public byte GetConstraintSet3Flag()
        {
            return this.MesReader.GetByte("constraint_set3_flag");
        }

        public virtual int Getmax_numbers_of_fields_in_GOP()
        {
            return this.MesReader.GetInt("max_numbers_of_fields_in_GOP");
        }

    }

    public class M2vStreamInfo : VideoStreamInfo
    {
        public M2vStreamInfo(MesReader mes, Boolean isPrimary)
            : base(mes, isPrimary)
        {
        }

        /// <summary>
        /// Only profile 0x4 gets its own values: level 0x4 or 0x6 gives 4800 and level 0x8 gives
        /// 1800. Any other level or profile falls back to the base 1440. For example, profile 0x4
        /// with level 0x8 returns 1800, and profile 0x5 returns 1440.
        /// </summary>
        public override int GetRxMb()
        {
            if (this.GetProfile() != 0x4)
                return base.GetRxMb();

            switch (this.GetLevel())
            {
                case 0x4:
                case 0x6:
                    return 4800;
                
                case 0x8:
                    return 1800;
                
                default:
                    return base.GetRxMb();
            }
        }
        

    }

    /// <summary>
    /// Keeps all AvcStreamInfo behaviour unchanged; the factory builds it for StreamCodingType
    /// values 0x20 and 0x2B.
    /// </summary>
    public class MvcStreamInfo : AvcStreamInfo
    {
        public MvcStreamInfo(MesReader mes, Boolean isPrimary) : base(mes, isPrimary) { }
    }

    public class HevcStreamInfo : VideoStreamInfo
    {
        public HevcStreamInfo(MesReader mes, Boolean isPrimary)
            : base(mes, isPrimary)
        {
        }

        /// <summary>
        /// Reads the profile from profile_of_profile_tier_level_general instead of the Profile key
        /// used by the other video codecs.
        /// </summary>
        public override byte GetProfile()
        {
            return this.MesReader.GetByte("profile_of_profile_tier_level_general");
        }
        /// <summary>
        /// Returns a fixed value for every Hevc stream, whatever its profile and level.
        /// </summary>
        public override int GetRxMb()
        {
            return 11000;
        }
    }
}
