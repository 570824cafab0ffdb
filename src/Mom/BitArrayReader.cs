/*
 * Reads bit fields, most significant bit first, from a byte array in memory, keeping a byte index
 * and a bit offset 0..7 within that byte. GetBufferBits alone consumes bits; GetBits, GetUe and
 * GetSe build on it, and NextBits peeks by saving and restoring the position around it. SkipBits,
 * SetPos and Reset move the position directly, and CanRead asks whether bits remain.
 */
using System.Runtime.CompilerServices;

namespace Muxer.Mom {
 public class BitArrayReader {
  // Methods
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool CanRead() {
   // False only when the reader sits inside the final byte with some of its bits already taken.
   if (((this.bufferPos == (this.buffer.Length - 1)) && (this.bufferPosAdditional != 0))) {
    return false;
   }
   return true;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool CanRead(byte count) {
   if (((checked((this.bufferPos * 8)) + this.bufferPosAdditional) + count) >= (this.buffer.Length * 8)) {
    return false;
   }
   return true;
  }
  
  /// <summary>
  /// As CanRead(byte), for a bit count that may pass 255.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool CanRead(int count) {
   return (this.bufferPos * 8L + this.bufferPosAdditional + count) < (this.buffer.Length * 8L);
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  private ulong GetBufferBits(byte count) {
   ulong value;
   if (((checked((this.bufferPos * 8)) + this.bufferPosAdditional) + count) >= (this.buffer.Length * 8)) {
    throw new UeofException();
   }
   // Fits in the current byte: shifting left by the offset and truncating to a byte drops the bits
   // already read, then the right shift keeps count bits; offset 3 and count 4 take bits 3 to 6
   // and leave offset 7.
   if ((count <= (8 - this.bufferPosAdditional))) {
    value = (ulong)unchecked((byte)((this.buffer[this.bufferPos] << this.bufferPosAdditional)) >> (8 - (count & 0x1f)));
    this.bufferPosAdditional = unchecked((byte)(this.bufferPosAdditional + count));
    if ((this.bufferPosAdditional == 8)) {
     this.bufferPos++;
     this.bufferPosAdditional = 0;
    }
   } else {
    // Spans bytes: count becomes the bits still owed after this byte. Offset 6 and count 5 give
    // count 3; the byte's last two bits, shifted right by 3, leave room for the next byte's top
    // three bits, ending at offset 3.
    count = unchecked((byte)(count - unchecked((byte)(8 - this.bufferPosAdditional))));
    value = (byte)(this.buffer[this.bufferPos] << this.bufferPosAdditional);
    if ((count >= this.bufferPosAdditional)) {
     value = value << (count - this.bufferPosAdditional);
    } else {
     value = value >> (this.bufferPosAdditional - count);
    }
    this.bufferPos++;
    while ((count >= 8)) {
     if ((this.bufferPos >= this.buffer.Length)) {
      throw new UeofException();
     }
     count = unchecked((byte)(count - 8));
     value |= checked((ulong)this.buffer[this.bufferPos] << count);
     this.bufferPos++;
    }
    value |= (ulong)this.buffer[this.bufferPos] >> (8 - (count & 0x1f));
    this.bufferPosAdditional = count;
   }
   return value;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public ulong GetBits(byte count) {
   return this.GetBufferBits(count);
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public int GetBufferPos() {
   return this.bufferPos;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public byte GetBufferPosAdditional() {
   return this.bufferPosAdditional;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public long GetSe() {
   ulong ue = this.GetUe();
   // Odd codes give positive values and even ones negative, so codes 0, 1, 2, 3, 4 become 0, 1,
   // -1, 2, -2.
   return (((ue & 1L)==0 ? -1 : 1) * unchecked((long)(((ulong) ((long)ue + 1L)) >> 1)));
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public ulong GetUe() {
   int leadingZeros = 0;
   // Counts zeros before the first 1. Bits 00101 give two zeros, a prefix of 3 and a suffix 01
   // worth 1, so the result is 4.
   while ((this.GetBits(1) != 1UL)) {
    leadingZeros = checked(leadingZeros + 1);
   }
   if ((leadingZeros == 0)) {
    return 0L;
   }
   ulong prefix = unchecked((ulong)(1 << leadingZeros) - 1UL);
   return unchecked((prefix + this.GetBits(unchecked(((byte) leadingZeros)))));
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public BitArrayReader(byte[] buffer) {
   this.buffer = buffer;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public ulong NextBits(byte count) {
   int bufferPos = this.bufferPos;
   byte bufferPosAdditional = this.bufferPosAdditional;
   ulong bufferBits = this.GetBufferBits(count);
   this.bufferPos = bufferPos;
   this.bufferPosAdditional = bufferPosAdditional;
   return bufferBits;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Reset() {
   this.bufferPos = 0;
   this.bufferPosAdditional = 0;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SetPos(int bufferPos, byte bufferPosAdditional) {
   this.bufferPos = bufferPos;
   this.bufferPosAdditional = bufferPosAdditional;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SkipBits(int bitsCount) {
   // Carries the leftover bits into the offset: offset 5 plus 13 bits gives offset 10, so the
   // reader moves two bytes and lands at offset 2. The bounds check runs before any field changes.
   int wholeBytes = unchecked((bitsCount / 8));
   int leftoverBits = unchecked((bitsCount % 8));
   int bitOffset = unchecked((this.bufferPosAdditional + leftoverBits));
   if ((bitOffset >= 8)) {
    wholeBytes = checked(wholeBytes + 1);
    leftoverBits = unchecked((this.bufferPosAdditional + leftoverBits - 8));
   } else {
    leftoverBits = bitOffset;
   }
   int bufferPos = checked(this.bufferPos + wholeBytes);
   int partialByte = unchecked((leftoverBits != 0 ? 1 : 0));
   int lastByte = unchecked(bufferPos + partialByte);
   if ((lastByte >= this.buffer.Length)) {
    throw new UeofException();
   }
   this.bufferPos = bufferPos;
   this.bufferPosAdditional = unchecked(((byte) leftoverBits));
  }
  
  // Properties
  public bool MoreRbspData {
   [MethodImpl(MethodImplOptions.NoInlining)]
   get {
    byte count = unchecked(((byte) (8 - this.bufferPosAdditional)));
    // Peeks the rest of the current byte, shifted back to the top. The result equals 0x80 only
    // when those bits are a single 1 followed by zeros.
    bool flag = !((this.NextBits(count) << this.bufferPosAdditional) == 0x80UL);
    // On that pattern, with more bytes left, the getter advances to the next byte and checks
    // again, so reading this property can move the reader.
    if ((!flag && ((this.bufferPos + 1) < (this.buffer.Length - 1)))) {
     this.bufferPosAdditional = 0;
     this.bufferPos++;
     return this.MoreRbspData;
    }
    return flag;
   }
  }
  
  // Fields
  public byte[] buffer;
  private int bufferPos;
  private byte bufferPosAdditional;
 }
}
