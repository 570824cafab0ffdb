/*
 * Describes a primary audio stream by reading named MesReader values on each access and packing
 * them into a registration descriptor and an AC-3 audio descriptor. For acmod and bsid it first
 * checks the Hdmv section. When sample_rate_code_ex is 2 and stream_type reads exactly "0x83",
 * those values come from the mlp_audio_streaming_descriptor section instead. GetRxMb reports a
 * fixed 4800.
 */
using System.Diagnostics.CodeAnalysis;
using Muxer.ClipInfo;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream
{
	public class Ec3PrimaryStreamInfo : AudioStreamInfo
	{
		#region クラスコンストラクタ
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Ec3PrimaryStreamInfo(MesReader mes, bool isPrimary)
			: base(mes, isPrimary)
		{
		}
		#endregion

		public byte FrameSizeCode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// In the default unchecked context the int is truncated to its low 8 bits, so 300
				// becomes 44.
				return (byte)MesReader.GetInt("frame_size_code");
			}
		}
		public byte AudioCodingMode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Any exception from the Hdmv or descriptor lookups is swallowed, and the
					// plain acmod read below is used instead. That read sits outside the try, so
					// its own failure propagates.
					if (MesReader.GetByte("Hdmv", "sample_rate_code_ex") == 2 && MesReader.GetValue("Hdmv", "stream_type") == "0x83")
					{
						return MesReader.GetByte("mlp_audio_streaming_descriptor", "TBD1_1");
					}
				}
				catch { }
				return MesReader.GetByte("acmod");
			}
		}

		public byte BitStreamIdentification
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					if (MesReader.GetByte("Hdmv", "sample_rate_code_ex") == 2 && MesReader.GetValue("Hdmv", "stream_type") == "0x83")
					{
						return MesReader.GetByte("mlp_audio_streaming_descriptor", "TBD2_1");
					}
				}
				catch { }
				return MesReader.GetByte("bsid");
			}
		}

		public byte LangCod
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					if (MesReader.Exists("langcod") == true)
					{
						return MesReader.GetByte("langcod");
					}
				}
				catch { }
				return 0;
			}
		}
		public byte BSMode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					if (MesReader.Exists("bsmod") == true)
					{
						return MesReader.GetByte("bsmod");
					}
				}
				catch { }
				return 0;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override HDMV_descriptor[] GetHDMVDescriptors()
		{
			return new HDMV_descriptor[]{
				new AC_3_registration_descriptor(),
				new AC_3_audio_descriptor(BitStreamIdentification, FrameSizeCode, BSMode, AudioCodingMode, LangCod)
			};
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override int GetRxMb()
		{
			return 4800;
		}

	}
}
