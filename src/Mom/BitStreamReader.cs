/*
 * Reads bit fields, most significant bit first, from a file through a sliding window of 0x10008
 * bytes. bufferInFileOffset is the file offset of buffer[0]; bufferPos and bufferPosAdditional
 * give the byte and bit within the window; maxBufferPos marks the end of valid data. GetBits reads
 * through GetBufferBits and then calls resetBuffer once bufferPos reaches 0x10000, which slides
 * the window. M2vNextStartCode, SkipBytes and the Position setter first align to the next byte,
 * then scan, jump or seek.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Muxer.Mom {
 public class BitStreamReader {
  // Methods
  [MethodImpl(MethodImplOptions.NoInlining)]
  private ulong GetBufferBits(byte count) {
   ulong value;
   // The window slides once bufferPos reaches 0x10000, so reads start below that index. A read of
   // up to 64 bits then ends by index 0x10007, inside the 8 spare bytes; the maxBufferPos checks
   // stop reads past the data itself.
   if (this.bufferPos >= this.maxBufferPos) {
    throw new UeofException();
   }
   if ((count <= (8 - this.bufferPosAdditional))) {
    value = (ulong)unchecked((byte)((this.buffer[this.bufferPos] << this.bufferPosAdditional)) >> (8 - (count & 0x1f)));
    this.bufferPosAdditional = unchecked((byte)(this.bufferPosAdditional + count));
    if ((this.bufferPosAdditional == 8)) {
     this.bufferPos++;
     this.bufferPosAdditional = 0;
    }
   } else {
    count = unchecked((byte)(count - unchecked((byte)(8 - this.bufferPosAdditional))));
    value = (byte)(this.buffer[this.bufferPos] << this.bufferPosAdditional);
    if ((count >= this.bufferPosAdditional)) {
     value = value << (count - this.bufferPosAdditional);
    } else {
     value = value >> (this.bufferPosAdditional - count);
    }
    this.bufferPos++;
    while ((count >= 8)) {
     if ((this.bufferPos >= this.maxBufferPos)) {
      throw new UeofException();
     }
     count = unchecked((byte)(count - 8));
     value |= checked((ulong)this.buffer[this.bufferPos] << count);
     this.bufferPos++;
    }
    if (((count != 0) && (this.bufferPos >= this.maxBufferPos))) {
     throw new UeofException();
    }
    value |= (ulong)this.buffer[this.bufferPos] >> (8 - (count & 0x1f));
    this.bufferPosAdditional = count;
   }
   return value;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void resetBuffer() {
   // Keeps the last 8 bytes of the old buffer in slots 0..7 and reads the file after them. That
   // moves the base offset forward by 0x10000, and bufferPos drops by 0x10000, so it points at the same
   // file byte as before.
   this.bufferInFileOffset = checked(this.bufferInFileOffset + 0x10000L);
   for (int i = 0; (i < 8); i++) {
    this.buffer[i] = this.buffer[(65536 + i)];
   }
   int bytesRead = this.stream.Read(this.buffer, 8, 0x10000);
   this.bufferPos -= 0x10000;
   // A fill shorter than 0x10008 means the file already ended, so the data end just moves down
   // with the window; otherwise it is 8 plus the bytes read. A 70000-byte file first fills 65544
   // bytes, then reads 4456 more, giving maxBufferPos 4464 at base 65536.
   this.maxBufferPos = ((this.maxBufferPos < 0x10008) ? (this.maxBufferPos - 0x10000) : (bytesRead + 8));
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public BitStreamReader(FileStream stream) {
   this.buffer = new byte[0x10008];
   this.maxBufferPos = 0x10008;
   this.stream = stream;
   // maxBufferPos is the count actually read, which is below 0x10008 for short files.
   int bytesRead = stream.Read(this.buffer, 0, 0x10008);
   this.maxBufferPos = bytesRead;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Close() {
   this.stream.Close();
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public ulong GetBits(byte count) {
   ulong bufferBits = this.GetBufferBits(count);
   if (this.bufferPos >= 0x10000) {
    this.resetBuffer();
   }
   return bufferBits;
  }
  
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void M2vNextStartCode() {
   // Drops a partly read byte so the scan starts on a byte boundary.
   if ((this.bufferPosAdditional != 0)) {
    this.bufferPosAdditional = 0;
    this.bufferPos++;
    if ((this.bufferPos >= this.maxBufferPos)) {
     throw new UeofException();
    }
    if ((this.bufferPos >= 0x10000)) {
     this.resetBuffer();
    }
   }
   while (true) {
    // Stops at maxBufferPos-3 so buffer[pos+2] stays in range. The 0x10000 cap lets a match that
    // straddles the refill boundary be found after resetBuffer carries the last 8 bytes over.
    int lastStart = Math.Min((this.maxBufferPos - 3), 0x10000);
    int pos = this.bufferPos;
    while ((pos <= lastStart)) {
     if ((((this.buffer[pos] == 0) && (this.buffer[(pos + 1)] == 0)) && (this.buffer[(pos + 2)] == 1))) {
      // Stops with bufferPos on the first 00 byte of the 00 00 01 prefix, so the caller still
      // reads the prefix itself.
      this.bufferPos = pos;
      if ((this.bufferPos >= 0x10000)) {
       this.resetBuffer();
      }
      return;
     }
     pos = checked(pos + 1);
    }
    this.bufferPos = pos;
    // When pos plus 2 reaches maxBufferPos the data has run out, and the method returns without
    // throwing, leaving Eof true. Otherwise the scan has passed 0x10000, and resetBuffer slides
    // the window so the search continues.
    if (((this.bufferPos + 2) >= this.maxBufferPos)) {
     this.bufferPos = this.maxBufferPos;
     break;
    }
    this.resetBuffer();
   }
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
  public void SkipBytes(long Length) {
   if ((this.bufferPosAdditional != 0)) {
    this.bufferPosAdditional = 0;
    this.bufferPos++;
    if ((this.bufferPos >= this.maxBufferPos)) {
     throw new UeofException();
    }
    if ((this.bufferPos >= 0x10000)) {
     this.resetBuffer();
    }
   }
   // Short skips only move the index. Longer ones seek the stream to the absolute target and
   // refill the window from index 0, so the bytes in between are never read.
   if (((this.bufferPos + Length) < 0x10000L)) {
    this.bufferPos += checked((int)Length);
   } else {
    this.bufferInFileOffset = checked((long)(this.bufferInFileOffset + checked((this.bufferPos + Length))));
    this.stream.Position = this.bufferInFileOffset;
    this.maxBufferPos = this.stream.Read(this.buffer, 0, 0x10008);
    this.bufferPos = 0;
    this.bufferPosAdditional = 0;
   }
  }
  
  // Properties
  public bool ByteAligned {
   [MethodImpl(MethodImplOptions.NoInlining)]
   get {
    return this.bufferPosAdditional == 0;
   }
  }
  
  public bool Eof {
   [MethodImpl(MethodImplOptions.NoInlining)]
   get {
    return this.bufferPos >= this.maxBufferPos;
   }
  }
  
  public string FileName {
   [MethodImpl(MethodImplOptions.NoInlining)]
   get {
    return this.stream.Name;
   }
  }
  
  public long Length {
   [MethodImpl(MethodImplOptions.NoInlining)]
   get {
    return this.stream.Length;
   }
  }
  
  public long Position {
   [MethodImpl(MethodImplOptions.NoInlining)]
   get {
    // Byte position in the file; partly read bits are not counted.
    return checked((this.bufferInFileOffset + this.bufferPos));
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   set {
    if ((this.bufferPosAdditional != 0)) {
     this.bufferPosAdditional = 0;
     this.bufferPos++;
     if ((this.bufferPos >= this.maxBufferPos)) {
      throw new UeofException();
     }
     if ((this.bufferPos >= 0x10000)) {
      this.resetBuffer();
     }
    }
    // A target inside the current window only moves the index; any other target seeks the file and
    // refills the window from that offset.
    if (((value >= this.bufferInFileOffset) && (value < (this.bufferInFileOffset + 0x10000L)))) {
     this.bufferPos = ((int) (value - this.bufferInFileOffset));
    } else {
     this.stream.Position = value;
     this.bufferInFileOffset = value;
     int bytesRead = this.stream.Read(this.buffer, 0, 0x10008);
     this.bufferPos = 0;
     this.maxBufferPos = bytesRead;
    }
   }
  }
  
  // Fields
  private byte[] buffer;
  private long bufferInFileOffset;
  private int bufferPos;
  private byte bufferPosAdditional;
  private int maxBufferPos;
  private FileStream stream;
 }
}
