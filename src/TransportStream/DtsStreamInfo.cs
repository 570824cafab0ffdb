/*
 * An audio stream variant that adds no descriptors, returning an empty array rather than null, and
 * reports a fixed GetRxMb of 500; all other values come from AudioStreamInfo.
 */
using System.Diagnostics.CodeAnalysis;
using Muxer.ClipInfo;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream
{
	public class DtsStreamInfo : AudioStreamInfo
	{
		#region クラスコンストラクタ
		[MethodImpl(MethodImplOptions.NoInlining)]
		public DtsStreamInfo(MesReader mes, bool isPrimary)
			: base(mes, isPrimary)
		{
		}
		#endregion

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override HDMV_descriptor[] GetHDMVDescriptors()
		{
			return new HDMV_descriptor[0];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override int GetRxMb()
		{
			return 500;
		}
	}
}
