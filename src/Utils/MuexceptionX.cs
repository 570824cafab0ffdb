using System;
using System.Runtime.CompilerServices;

namespace Muxer.Utils
{
	/// <summary>
	///  Mux exception
	/// </summary>
	class MuxException : Exception
	{
		/// <summary>
		/// Base type for errors raised while packaging, so a single catch can handle all of the
		/// subtypes below.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public MuxException(string message) : base(message)
		{
		}
	}
	/// <summary>
	///  Mui exception
	/// </summary>
	class MuiException : MuxException
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public MuiException(string message) : base(message)
		{
		}
	}

	/// <summary>
	///  Xui exception
	/// </summary>
	class XuiException : MuxException
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public XuiException(string message) : base(message)
		{
		}
	}

	/// <summary>
	///  mom exception
	/// </summary>
	class MomException : MuxException
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public MomException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// ves exception
	/// </summary>
	class VesException : MuxException
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public VesException(string message) : base(message)
		{
		}
	}
}
