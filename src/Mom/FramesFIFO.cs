/*
 * Keeps the last length values in a ring, with Add overwriting the oldest once full. Size sums
 * every slot, and unfilled slots count as zero.
 */
using System.Runtime.CompilerServices;

namespace Muxer.Mom {
 public class FramesFIFO {
  private int idx = 0;
  private ulong[] arr;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public FramesFIFO(int length) {
   arr = new ulong[length];
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Add(ulong value) {
   if (idx == arr.Length) idx = 0;
   arr[idx] = value;
   idx += 1;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public ulong Size() {
   ulong size = 0;

   for (int i = 0; i < arr.Length; i++) {
    size += arr[i];
   }

   return size;
  }
 }
}
