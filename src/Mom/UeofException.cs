/*
 * Signals that a read would pass the end of the data; the parameterless form carries a fixed
 * default message.
 */
using System;
using System.Runtime.CompilerServices;

namespace Muxer.Mom {
 internal partial class UeofException : Exception {
  // Methods
  [MethodImpl(MethodImplOptions.NoInlining)]
  public UeofException(string message) : base(message) {
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public UeofException() : base("Unexpected end of the stream.") {
  }
 }
}
