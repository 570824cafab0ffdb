/*
 * Describes an AC-3 style audio stream from named values held by a MesReader, turning them into a
 * registration descriptor plus an AC-3 audio descriptor. Every property reads the reader afresh on
 * each access: frmsizecod, acmod and bsid are read directly, while langcod and bsmod fall back to
 * 0. GetRxMb reports a fixed 200.
 */
using System.Diagnostics.CodeAnalysis;
using Muxer.ClipInfo;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream
{
	public class Ac3StreamInfo : AudioStreamInfo
	{
		#region クラスコンストラクタ
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Ac3StreamInfo(MesReader mes, bool isPrimary)
			: base(mes, isPrimary)
		{
		}
		#endregion

		public byte FrameSizeCode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return MesReader.GetByte("frmsizecod");
			}
		}

		public byte AudioCodingMode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return MesReader.GetByte("acmod");
			}
		}
		public byte BitStreamIdentification
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return MesReader.GetByte("bsid");
			}
		}
		public byte LangCod
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Yields 0 both when langcod is absent and when the lookup throws, so descriptor
				// building does not fail on this field.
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
			// The argument order here (bsid, frame size, bsmod, acmod, langcod) differs from the
			// property order and has to match the descriptor constructor's positional parameters.
			return new HDMV_descriptor[]{
				new AC_3_registration_descriptor(),
				new AC_3_audio_descriptor(BitStreamIdentification, FrameSizeCode, BSMode, AudioCodingMode, LangCod)
			};
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override int GetRxMb()
		{
			return 200;
		}
	}
}
