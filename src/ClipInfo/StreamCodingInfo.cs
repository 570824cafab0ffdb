/*
 * Holds the coding parameters of one elementary stream and writes them through Mux as a block
 * bracketed by ReserveSize and WriteSize under the same resource key. The stream_coding_type value
 * decides which other properties matter. The DynamicPropertyFilter attributes show the video,
 * audio, graphics or text fields in the property editor only for matching type codes. Mux writes
 * only the group for the current type. Every typed group places four bytes of type-specific data
 * after the type byte, then the ISRC block, then four zero bytes. The constructor fills in
 * defaults so a fresh instance can be written straight away.
 */
using Muxer.ObjectEditorAttributes;
using Muxer.Utils;
using System;
using System.ComponentModel;
using RRR = Muxer.Resources.Resources;

namespace Muxer.ClipInfo
{
	[TypeConverter(typeof(PropertySorter))]
	public class StreamCodingInfo : FilterablePropertyBase, IMuxer
	{
		#region nested types
		/// <summary>
		/// Each value is the raw byte Mux writes first. Mux groups the codes into video (0x02,
		/// 0x1B, 0xEA, 0x20, 0x24), audio (0x80 to 0x86, 0xA1, 0xA2) and the single codes 0x90,
		/// 0x91 and 0x92, each with its own layout.
		/// </summary>
		public enum StreamCodingType
		{
			[Description("0x02 (MPEG-2 video stream for Primary / Secondary video)")]
			x02 = 0x02,
			[Description("0x1B (MPEG-4 AVC video stream for Primary / Secondary video)")]
			x1B = 0x1B,
			[Description("0x20 (MPEG-4 MVC stereo video stream for Primary / Secondary video)")]
			x20 = 0x20,
			[Description("0x24 (HEVC video stream for Primary video / enhancement layer video stream of Dolby Vision)")]
			x24 = 0x24,
			[Description("0xEA (SMPTE VC-1 video stream for Primary / Secondary video)")]
			xEA = 0xEA,
			[Description("0x80 (HDMV LPCM audio stream for Primary audio)")]
			x80 = 0x80,
			[Description("0x81 (Dolby Digital (AC-3) audio stream for Primary audio)")]
			x81 = 0x81,
			[Description("0x82 (DTS audio stream for Primary audio)")]
			x82 = 0x82,
			[Description("0x83 (Dolby Lossless audio stream for Primary audio)")]
			x83 = 0x83,
			[Description("0x84 (Dolby Digital Plus audio stream for Primary audio)")]
			x84 = 0x84,
			[Description("0x85 (DTS-HD audio stream except XLL for Primary audio)")]
			x85 = 0x85,
			[Description("0x86 (DTS-HD audio stream XLL for Primary audio)")]
			x86 = 0x86,
			[Description("0xA1 (Dolby Digital Plus audio stream for Secondary audio)")]
			xA1 = 0xA1,
			[Description("0xA2 (DTS-HD audio stream for Secondary audio stream)")]
			xA2 = 0xA2,
			[Description("0x90 (Presentation Graphics stream)")]
			x90 = 0x90,
			[Description("0x91 (Interactive Graphics stream)")]
			x91 = 0x91,
			[Description("0x92 (Text subtitle stream)")]
			x92 = 0x92,
		}
		/// <summary>
		/// VideoFormat, FrameRate and AspectRatio are each written as 4-bit fields, so any value
		/// added here must stay within 0 to 15.
		/// </summary>
		public enum VideoFormat
		{
			[Description("1 (480i)")]
			vf480i = 1,
			[Description("2 (576i)")]
			vf576i = 2,
			[Description("3 (480p)")]
			vf480p = 3,
			[Description("4 (1080i)")]
			vf1080i = 4,
			[Description("5 (720p)")]
			vf720p = 5,
			[Description("6 (1080p)")]
			vf1080p = 6,
			[Description("7 (576p)")]
			vf576p = 7,
			[Description("8 (2160p)")]
			vf2160p = 8,
		}
		/// <summary>
		/// NotSet (0) is never the default, because the constructor starts frame_rate at fr23_97.
		/// </summary>
		public enum FrameRate
		{
			[Description("Not set")]
			NotSet = 0,
			[Description("1 (24 000/1001 (23.976...) Hz)")]
			fr23_97 = 1,
			[Description("2 (24 Hz)")]
			fr24 = 2,
			[Description("3 (25 Hz)")]
			fr25 = 3,
			[Description("4 (30 000/1001 (29.97...) Hz)")]
			fr29_97 = 4,
			[Description("6 (50 Hz)")]
			fr50 = 6,
			[Description("7 (60 000/1001 (59.94...) Hz)")]
			fr59_94 = 7,
			[Description("8 (60 Hz)")]
			fr60 = 8,

		}
		public enum AspectRatio
		{
			[Description("2 (4:3 display aspect ratio)")]
			ar4_3 = 2,
			[Description("3 (16:9 display aspect ratio)")]
			ar16_9 = 3,
		}
		/// <summary>
		/// Written as the high nibble of the audio byte, so values must fit in 4 bits; 12 does.
		/// </summary>
		public enum AudioPresentationType
		{
			[Description("1 (mono)")]
			apt1 = 1,
			[Description("3 (stereo)")]
			apt3 = 3,
			[Description("6 (multi-chanel)")]
			apt6 = 6,
			[Description("12 (stereo or multi-chanel)")]
			apt12 = 12,
		}
		/// <summary>
		/// Written as the low nibble of the audio byte; 12 and 14 still fit in 4 bits.
		/// </summary>
		public enum SamplingFrequency
		{
			[Description("1 (48 kH)")]
			sf1 = 1,
			[Description("4 (96 kH)")]
			sf4 = 4,
			[Description("5 (192 kH)")]
			sf5 = 5,
			[Description("12 (48/96 and 192 kH)")]
			sf12 = 12,
			[Description("14 (48 and 96 kH)")]
			sf14 = 14,
		}
		/// <summary>
		/// Written as a whole byte ahead of the text subtitle language code.
		/// </summary>
		public enum CharacterCode
		{
			[Description("0x01 (Unicode 2.0 ISO 10646-1 UTF8)")]
			cc01 = 1,
			[Description("0x02 (Unicode 2.0 ISO 10646-1 UTF16 Big Endian)")]
			cc02 = 2,
			[Description("0x03 (Shift JIS Japanese)")]
			cc03 = 3,
			[Description("0x04 (KSC 5601-1987 Korean)")]
			cc04 = 4,
			[Description("0x05 (GB18030-2000 Chinese)")]
			cc05 = 5,
			[Description("0x06 (GB2312 Chinese)")]
			cc06 = 6,
			[Description("0x07 (BIG5 Chinese)")]
			cc07 = 7,

		}
		#endregion nested types
		/// <summary>
		/// The constructor sets the enum and string fields, while the int fields start at 0 and
		/// _cc_flag at false.
		/// </summary>
		StreamCodingType _stream_coding_type;
        VideoFormat _video_format;
        FrameRate _frame_rate;
        AspectRatio _aspect_ration;
        bool _cc_flag;
        int _cri_present_flag;
        int _dynamic_range_type;
        int _color_space;
        int _HDR10plus_present_flag;

        int _number_of_offset_sequences;

        AudioPresentationType _audio_presentation_type;
        SamplingFrequency _sampling_frequency;
        string _audio_language_code;

        string _PG_language_code;
        string _IG_language_code;

        CharacterCode _character_code;
        string _textST_language_code;

        ISRC _isrc;
        /// <summary>
        /// Changing the type leaves every other field as it was. Values hidden by the filters are
        /// kept but ignored by Mux.
        /// </summary>
        [PropertyOrder(10)]
		[TypeConverter(typeof(EnumTypeConverter))]
		public StreamCodingType stream_coding_type
		{
			get
			{
				return _stream_coding_type;
			}
			set
			{
				_stream_coding_type = value;
			}
		}
		/// <summary>
		/// The five codes in this filter match the video branch in Mux. If one list changes without
		/// the other, the editor would show fields that are not written, or hide fields that are.
		/// </summary>
		[PropertyOrder(20)]
		[DynamicPropertyFilter("stream_coding_type", "0x02,0x1B,0xEA,0x20,0x24")]
		[TypeConverter(typeof(EnumTypeConverter))]
		public VideoFormat video_format
		{
			get
			{
				return _video_format;
			}
			set
			{
				_video_format = value;
			}
		}
		[PropertyOrder(30)]
		[DynamicPropertyFilter("stream_coding_type", "0x02,0x1B,0xEA,0x20,0x24")]
		[TypeConverter(typeof(EnumTypeConverter))]
		public FrameRate frame_rate
		{
			get
			{
				return _frame_rate;
			}
			set
			{
				_frame_rate = value;
			}
		}
		[PropertyOrder(40)]
		[DynamicPropertyFilter("stream_coding_type", "0x02,0x1B,0xEA,0x20,0x24")]
		[TypeConverter(typeof(EnumTypeConverter))]
		public AspectRatio aspect_ration
		{
			get
			{
				return _aspect_ration;
			}
			set
			{
				_aspect_ration = value;
			}
		}
		[PropertyOrder(50)]
		[DynamicPropertyFilter("stream_coding_type", "0x02,0x1B,0xEA,0x20,0x24")]
		public bool cc_flag
		{
			get
			{
				return _cc_flag;
			}
			set
			{
				_cc_flag = value;
			}
		}
		/// <summary>
		/// Only written for 0x24, as a single bit, so only 0 or 1 is meaningful.
		/// </summary>
		[PropertyOrder(53)]
		[DynamicPropertyFilter("stream_coding_type", "0x24")]
		public int cri_present_flag
		{
			get
			{
				return _cri_present_flag;
			}
			set
			{
				_cri_present_flag = value;
			}
		}
		/// <summary>
		/// dynamic_range_type and color_space occupy 4 bits each in the 0x24 layout, so 0 to 15.
		/// </summary>
		[PropertyOrder(55)]
		[DynamicPropertyFilter("stream_coding_type", "0x24")]
		public int dynamic_range_type
		{
			get
			{
				return _dynamic_range_type;
			}
			set
			{
				_dynamic_range_type = value;
			}
		}
		[PropertyOrder(55)]
		[DynamicPropertyFilter("stream_coding_type", "0x24")]
		public int color_space
		{
			get
			{
				return _color_space;
			}
			set
			{
				_color_space = value;
			}
		}
		[PropertyOrder(55)]
		[DynamicPropertyFilter("stream_coding_type", "0x24")]
		public int HDR10plus_present_flag
		{
			get
			{
				return _HDR10plus_present_flag;
			}
			set
			{
				_HDR10plus_present_flag = value;
			}
		}
		[PropertyOrder(58)]
		[DynamicPropertyFilter("stream_coding_type", "0x20")]
		public int number_of_offset_sequences
		{
			get
			{
				return _number_of_offset_sequences;
			}
			set
			{
				_number_of_offset_sequences = value;
			}
		}
		/// <summary>
		/// These nine codes match the audio branch condition in Mux.
		/// </summary>
		[PropertyOrder(60)]
		[DynamicPropertyFilter("stream_coding_type", "0x80,0x81,0x82,0x83,0x84,0x85,0x86,0xA1,0xA2")]
		[TypeConverter(typeof(EnumTypeConverter))]
		public AudioPresentationType audio_presentation_type
		{
			get
			{
				return _audio_presentation_type;
			}
			set
			{
				_audio_presentation_type = value;
			}
		}
		[PropertyOrder(70)]
		[DynamicPropertyFilter("stream_coding_type", "0x80,0x81,0x82,0x83,0x84,0x85,0x86,0xA1,0xA2")]
		[TypeConverter(typeof(EnumTypeConverter))]
		public SamplingFrequency sampling_frequency
		{
			get
			{
				return _sampling_frequency;
			}
			set
			{
				_sampling_frequency = value;
			}
		}
		///3 bytes(0x00 fill)
		[PropertyOrder(80)]
		[DynamicPropertyFilter("stream_coding_type", "0x80,0x81,0x82,0x83,0x84,0x85,0x86,0xA1,0xA2")]
		public string audio_language_code
		{
			get
			{
				return _audio_language_code;
			}
			// Any length other than three throws; for example "en" raises
			// ArgumentOutOfRangeException with localized name and message. A null value fails on
			// value.Length with NullReferenceException before the check.
			set
			{
				if (value.Length != 3)
				{
					throw new ArgumentOutOfRangeException(RRR.ln_audio_language_code, RRR.ln_allowed_length_is_3);
				}
				_audio_language_code = value;
			}
		}
		///3 bytes(0x00 fill)
		[PropertyOrder(90)]
		[DynamicPropertyFilter("stream_coding_type", "0x90")]
		public string PG_language_code
		{
			get
			{
				return _PG_language_code;
			}
			// Same three-character rule as audio_language_code, and Mux writes exactly these
			// characters.
			set
			{
				if (value.Length != 3)
				{
					throw new ArgumentOutOfRangeException(RRR.ln_PG_language_code, RRR.ln_allowed_length_is_3);
				}
				_PG_language_code = value;
			}
		}

		///3 bytes(0x00 fill)
		[PropertyOrder(100)]
		[DynamicPropertyFilter("stream_coding_type", "0x91")]
		public string IG_language_code
		{
			get
			{
				return _IG_language_code;
			}
			set
			{
				if (value.Length != 3)
				{
					throw new ArgumentOutOfRangeException(RRR.ln_IG_language_code, RRR.ln_allowed_length_is_3);
				}
				_IG_language_code = value;
			}
		}
		[PropertyOrder(110)]
		[DynamicPropertyFilter("stream_coding_type", "0x92")]
		[TypeConverter(typeof(EnumTypeConverter))]
		public CharacterCode character_code
		{
			get
			{
				return _character_code;
			}
			set
			{
				_character_code = value;
			}
		}
		///3 bytes(0x00 fill)
		[PropertyOrder(120)]
		[DynamicPropertyFilter("stream_coding_type", "0x92")]
		public string textST_language_code
		{
			get
			{
				return _textST_language_code;
			}
			// Same three-character rule, enforced before the field changes, so a rejected value
			// leaves the previous code in place.
			set
			{
				if (value.Length != 3)
				{
					throw new ArgumentOutOfRangeException(RRR.ln_textST_language_code, RRR.ln_allowed_length_is_3);
				}
				_textST_language_code = value;
			}
		}
		/// <summary>
		/// Has no filter, so it is shown for every type, and Mux writes it in every typed branch.
		/// </summary>
		[PropertyOrder(130)]
		public ISRC isrc
		{
			get
			{
				return _isrc;
			}
			set
			{
				_isrc = value;
			}
		}
		/// <summary>
		/// The constructor assigns fields directly and bypasses the setters. The "und" defaults
		/// already have the required length of three, so Mux writes three characters.
		/// </summary>
		public StreamCodingInfo()
		{
			_stream_coding_type = StreamCodingType.x02;
			_video_format = VideoFormat.vf480i;
			_frame_rate = FrameRate.fr23_97;
			_aspect_ration = AspectRatio.ar4_3;
			_audio_presentation_type = AudioPresentationType.apt1;
			_sampling_frequency = SamplingFrequency.sf1;
			_audio_language_code = "und";
			_PG_language_code = "und";
			_IG_language_code = "und";
			_character_code = CharacterCode.cc01;
			_textST_language_code = "und";
			_isrc = new ISRC();
		}

		public void Mux(MyBitWriter bw)
		{
			// Must come before any body bits. WriteSize at the end uses the same key to fill in
			// this reserved slot.
			bw.ReserveSize(RRR.ln_StreamCodingInfo, 1);
			bw.SetBits((int)stream_coding_type, 8);
			// Video layout after the type byte: 4+4+4+2+1 = 15 bits, plus 17 more from either
			// inner branch, gives 32 bits. ISRC therefore starts byte-aligned, four bytes after
			// the type.
			if (stream_coding_type == StreamCodingType.x02 ||
				stream_coding_type == StreamCodingType.x1B ||
				stream_coding_type == StreamCodingType.xEA ||
				stream_coding_type == StreamCodingType.x24 ||
                stream_coding_type == StreamCodingType.x20)
            {
                bw.SetBits((int)video_format, 4);
				bw.SetBits((int)frame_rate, 4);
				bw.SetBits((int)aspect_ration, 4);
				bw.SetBits(0, 2);
				bw.SetBits(cc_flag ? 1 : 0, 1);
                // The HEVC layout splits the 17 bits as 1+4+4+1+7, the same width as the zero fill
                // in the else branch, so everything after it keeps the same offsets.
                if (stream_coding_type == StreamCodingType.x24)
                {
                    bw.SetBits(cri_present_flag, 1);	
                    bw.SetBits(dynamic_range_type, 4);	
                    bw.SetBits(color_space, 4);	
                    bw.SetBits(HDR10plus_present_flag, 1);								
					bw.SetBits(0, 7);
				}
				else
				{
					bw.SetBits(0, 17);
				}				
				// ISRC followed by four zero bytes closes every typed branch.
				isrc.Mux(bw);
				bw.FillByByte(0, 4);
			}
			// Audio layout: presentation type and sampling frequency share one byte. For example,
			// apt6 with sf4 gives 0x64, followed by the three language code bytes, which makes
			// four bytes before ISRC.
			if (stream_coding_type == StreamCodingType.x80 ||
				stream_coding_type == StreamCodingType.x81 ||
				stream_coding_type == StreamCodingType.x82 ||
				stream_coding_type == StreamCodingType.x83 ||
				stream_coding_type == StreamCodingType.x84 ||
				stream_coding_type == StreamCodingType.x85 ||
				stream_coding_type == StreamCodingType.x86 ||
				stream_coding_type == StreamCodingType.xA1 ||
				stream_coding_type == StreamCodingType.xA2)
			{
				bw.SetBits((int)audio_presentation_type, 4);
				bw.SetBits((int)sampling_frequency, 4);				
				bw.WriteASCIIString(audio_language_code);
				isrc.Mux(bw);
				bw.FillByByte(0, 4);
			}
			// PG writes three language bytes plus one zero byte, keeping the same four-byte span
			// before ISRC as the other branches.
			if (stream_coding_type == StreamCodingType.x90)
			{
				bw.WriteASCIIString(PG_language_code);
				bw.FillByByte(0, 1);
				isrc.Mux(bw);
				bw.FillByByte(0, 4);
			}
			// IG uses the same layout as PG, with its own language code.
			if (stream_coding_type == StreamCodingType.x91)
			{
				bw.WriteASCIIString(IG_language_code);
				bw.FillByByte(0, 1);
				isrc.Mux(bw);
				bw.FillByByte(0, 4);
			}
			// Text layout: the character code byte plus three language bytes, again four bytes
			// before ISRC.
			if (stream_coding_type == StreamCodingType.x92)
			{
				bw.SetBits((int)character_code, 8);
				bw.WriteASCIIString(textST_language_code);
				isrc.Mux(bw);
				bw.FillByByte(0, 4);
			}
			// Closes the block opened by ReserveSize. A type value that matches no branch leaves
			// only the type byte inside the block.
			bw.WriteSize(RRR.ln_StreamCodingInfo);
			
		}
	}
}
