/*
 * Shared base for audio streams: it marks the stream as audio and exposes the presentation type
 * and sampling frequency. Both are read from the MesReader as integers and cast to
 * StreamCodingInfo enums on every access, with no caching. Those two values plus the stream coding
 * type feed both the clip-info stream entry and the playlist stream attributes, so the two outputs
 * stay consistent. The language-code overloads build through the overridable one-argument versions
 * and then set only audio_language_code on the result.
 */
using System.Diagnostics.CodeAnalysis;
using Muxer.Playlist;
using Muxer.ClipInfo;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream
{
    public abstract class AudioStreamInfo : MediaStreamInfo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool IsAudio()
        {
            return true;
        }

        #region クラスコンストラクタ
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AudioStreamInfo(MesReader mes, bool isPrimary)
            : base(mes, isPrimary)
        {
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected StreamCodingInfo.AudioPresentationType GetAudioPresentationType()
        {
            // The enum cast is unchecked, so an integer with no named member passes through as is
            // rather than failing.
            return (StreamCodingInfo.AudioPresentationType)MesReader.GetInt("audio_presentation_type");
        }

        public StreamCodingInfo.AudioPresentationType AudioPresentationType { 
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return GetAudioPresentationType();
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected StreamCodingInfo.SamplingFrequency GetSamplingFrequency()
        {
            return (StreamCodingInfo.SamplingFrequency)MesReader.GetInt("sampling_frequency");
        }

        public StreamCodingInfo.SamplingFrequency SamplingFrequency { 
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return GetSamplingFrequency();
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override streams_in_ps GetClipInfo_streams_in_ps(ushort PID)
        {
            // The nested initializer has no new, so it assigns into the stream_coding_info object
            // the streams_in_ps constructor already supplies instead of replacing it. The PID is
            // stored as given.
            streams_in_ps clip_streams_in_ps = new streams_in_ps()
            {
                stream_PID = PID,
                stream_coding_info =
				{
					stream_coding_type = StreamCodingType,
					audio_presentation_type = AudioPresentationType,
					sampling_frequency = SamplingFrequency
				}
            };
            return clip_streams_in_ps;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public streams_in_ps GetClipInfo_streams_in_ps(ushort PID, string language_code)
        {
            // Dispatches to the overridable builder, so any subclass override of it also gets the
            // language code added.
            streams_in_ps clip_streams_in_ps = GetClipInfo_streams_in_ps(PID);
            clip_streams_in_ps.stream_coding_info.audio_language_code = language_code;
            return clip_streams_in_ps;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes()
        {
            MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes play_item_streams_attributes = new MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes()
            {
                stream_coding_type = StreamCodingType,
                audio_presentation_type = AudioPresentationType,
                sampling_frequency = SamplingFrequency
            };
            return play_item_streams_attributes;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes(string language_code)
        {
            // This follows the same pattern as the clip-info overload; nothing here checks the
            // value, so a null language_code is stored as null.
            MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes play_item_streams_attributes = this.GetPlayListStreamAttributes();
            play_item_streams_attributes.audio_language_code = language_code;
            return play_item_streams_attributes;
        }
    }
}
