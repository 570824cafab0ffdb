/*
 * Reads bit fields from a byte array, most significant bit first, while tracking a byte position
 * and the number of bits left in the current byte. GetBits reads whole bytes at once when the
 * position is on a byte boundary and the count is a multiple of 8. Otherwise it reads one bit at a
 * time through Get1Bit. NextBits peeks by saving and restoring both positions, and the char and
 * string readers take 8 bits per character.
 */
namespace Muxer.BitStream
{
    using Muxer;
    using Muxer.ObjectEditorAttributes;
    using System;

    public class BitStream
    {
        private byte[] FBuffer;
        private int FByteIndex;
        /// <summary>
        /// Bits not yet read in the current byte; 8 means the position is on a byte boundary, and
        /// the next bit taken is bit FBitIndex - 1.
        /// </summary>
        private int FBitIndex = 8;
        private int FBufLen;
        /// <summary>
        /// Masks[k] selects bit k of a byte, so Get1Bit can pick out the bit at FBitIndex - 1.
        /// </summary>
        private int[] Masks = new int[8];

        public BitStream(byte[] Buffer, int BufferLen, int StartIdx)
        {
            this.FBuffer = Buffer;
            this.FByteIndex = StartIdx;
            this.FBitIndex = 8;
            this.FBufLen = BufferLen;
            this.Masks[0] = 1;
            this.Masks[1] = 2;
            this.Masks[2] = 4;
            this.Masks[3] = 8;
            this.Masks[4] = 0x10;
            this.Masks[5] = 0x20;
            this.Masks[6] = 0x40;
            this.Masks[7] = 0x80;
        }

        public char[] GetChars(int Count)
        {
            char[] chArray = new char[Count];
            for (int i = 0; i < Count; i++)
            {
                chArray[i] = (char) this.GetBits(8);
            }
            return chArray;
        }

        public string GetString(int Count)
        {
            string str = "";
            for (int i = 0; i < Count; i++)
            {
                str = str + ((char) this.GetBits(8)).ToString();
            }
            return str;
        }

        /// <summary>
        /// With bytes 0xAB 0xCD at a byte boundary, Count 16 takes the whole-byte path and returns
        /// 0xABCD. Count 12 goes bit by bit, returns 0xABC and leaves the low four bits of 0xCD
        /// unread. An index exception yields 0, with the position left wherever the read stopped.
        /// </summary>
        public long GetBits(int Count)
        {
            try
            {
                int left;
                long value = 0L;
                if ((this.FBitIndex == 8) && ((Count & 7) == 0))
                {
                    for (left = Count >> 3; left > 0; left--)
                    {
                        value = (value << 8) | this.FBuffer[this.FByteIndex];
                        this.FByteIndex++;
                        // At the array end the byte index stays at the end and the missing bytes
                        // read as 0.
                        if (this.FByteIndex >= this.FBuffer.Length)
                        {
                            return value << ((left - 1) << 3);
                        }
                    }
                    return value;
                }
                for (left = Count; left > 0; left--)
                {
                    long bit = this.Get1Bit();
                    value = (value << 1) | bit;
                }
                return value;
            }
            catch (IndexOutOfRangeException)
            {
                return 0L;
            }
        }

        /// <summary>
        /// Peeks without consuming: both positions are restored after the read, so a following
        /// GetBits with the same Count returns the same value.
        /// </summary>
        public long NextBits(int Count)
        {
            int fByteIndex = this.FByteIndex;
            int fBitIndex = this.FBitIndex;
            long bits = this.GetBits(Count);
            this.FByteIndex = fByteIndex;
            this.FBitIndex = fBitIndex;
            return bits;
        }

        public long Get1Bit()
        {
            if (this.FByteIndex >= this.FBuffer.Length)
            {
                return 0L;
            }
            // At FBitIndex 8 the mask is 0x80 and the shift is 7, giving the top bit as 0 or 1.
            long bit = ((long) (this.FBuffer[this.FByteIndex] & this.Masks[this.FBitIndex - 1])) >> (this.FBitIndex - 1);
            this.FBitIndex--;
            if (this.FBitIndex == 0)
            {
                this.FBitIndex = 8;
                this.FByteIndex++;
                if (this.FByteIndex >= this.FBuffer.Length)
                {
                    // When the byte that was just finished is the last in the buffer, the bit read
                    // is still returned.
                    return bit;
                }
            }
            return bit;
        }

        public int GetByteIndex()
        {
            return this.FByteIndex;
        }

        /// <summary>
        /// Setting the byte index also resets the bit index to 8, so any partly read byte is
        /// abandoned and reading restarts on a byte boundary.
        /// </summary>
        public void SetByteIndex(int ByteIndex)
        {
            this.FByteIndex = ByteIndex;
            this.FBitIndex = 8;
        }
    }
}
