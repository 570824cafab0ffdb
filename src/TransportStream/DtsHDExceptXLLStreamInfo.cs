/*
 * An audio stream variant that adds no descriptors, returning an empty array rather than null, and
 * reports a fixed GetRxMb of 4800; every other value comes from AudioStreamInfo.
 */
using System.Diagnostics.CodeAnalysis;
using Muxer.ClipInfo;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream
{
	public class DtsHDExceptXLLStreamInfo : AudioStreamInfo
	{
		#region クラスコンストラクタ
		[MethodImpl(MethodImplOptions.NoInlining)]
		public DtsHDExceptXLLStreamInfo(MesReader mes, bool isPrimary)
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
			return 4800;
		}

	}
}
