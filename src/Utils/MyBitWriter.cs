using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Muxer.Utils
{
	/// <summary>
	/// Bit writer class
	/// </summary>
	public class MyBitWriter
	{
		/// <summary>
		/// Holds only whole bytes; the partially filled byte stays in bufferByte until it completes
		/// or Compensate flushes it.
		/// </summary>
		private MemoryStream memStream;
		/// <summary>
		/// Buffer byte
		/// </summary>
		byte bufferByte;
		/// <summary>
		/// Bits already occupied in bufferByte, 0 to 7, taken from the low three bits of the
		/// running bit total.
		/// </summary>
		protected byte bufferByteFullBits
		{
			[MethodImpl(MethodImplOptions.NoInlining)]get
			{
				return (byte)(this.bitCount & 0x7);
			}
		}

		/// <summary>
		/// Number of bits in buffer byte
		/// </summary>
		int bitCount;

		struct SizeStackItem //-V1044
		{
			public byte size;
			public long position;
		}
		Stack<SizeStackItem> sizeStack;
		Dictionary<string,SizeStackItem> sizeDictionary;

		Dictionary<string,SizeStackItem> addressDictionary;
		/// <summary>
		/// Добавление к буферу нескольких битов из байта
		/// </summary>
		/// <param name="value">Добавляемый байт</param>
		/// <param name="count">Количество добавляемых бит</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void AddBitsFromByte(byte value, byte count)
		{
			//обрезаем count если больше 8
			if (count > 8)
			{
				count = 8;
			}
			// обрезаем value до размера count битов
			value &= (byte)(0xff >> (8 - count));

			byte full = this.bufferByteFullBits;
			byte empty = (byte)(8 - full);
			if (count < empty)
			{
				// Bits fill from the most significant end. With 3 bits held and count 2, empty is
				// 5 and the value lands at shift 3.
				bufferByte = (byte)(bufferByte | (value << (empty - count)));

			}
			else
			{
				// Here count reaches or passes the free space: the high bits complete the byte,
				// which is written out, and the low remainder starts the next buffer byte.
				bufferByte = (byte)(bufferByte | (value >> (count - empty)));
				//если буфер заполнился
				this.memStream.WriteByte(bufferByte);
				// пишем остаток значащих битов
				bufferByte = (byte)(value << (8 - (count - empty)));
			}

			// Every byte-level write must also add to bitCount, or bufferByteFullBits loses its
			// place in the current byte.
			this.bitCount += count;
		}

		/// <summary>
		/// LSB
		/// </summary>
		/// <param name="Bits">Значение</param>
		/// <param name="Count">Количество младших бит</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int SetBits(long Bits, int Count)
		{
			byte count;
			// Walks the 64-bit value from its highest byte down to its lowest, writing Count low
			// bits MSB first. For Count 12 it takes 4 bits from byte 1, then 8 bits from byte 0,
			// using BitConverter's little-endian order.
			for (int i = 7; i >= 0; i--)
			{
				count = (byte)(i * 8);
				if (Count > count)
				{
					// GetBytes runs on every pass through the loop; the bits come out the same
					// each time.
					AddBitsFromByte((BitConverter.GetBytes(Bits))[i], (byte)(Count - count));
					Count = count;
				}
			}
			return 0;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public MyBitWriter()
		{
			sizeDictionary = new Dictionary<string, SizeStackItem>();
			addressDictionary = new Dictionary<string, SizeStackItem>();
			memStream = new MemoryStream();
			sizeStack = new Stack<SizeStackItem>();
		}

		/// <summary>
		/// get Length In Bits
		/// </summary>
		public int LengthInBits
		{
			[MethodImpl(MethodImplOptions.NoInlining)]get
			{
				return this.bitCount;
			}
		}

		/// <summary>
		/// Lenght in Bytes
		/// </summary>
		/// <value>The length.</value>
		public int Length
		{
			[MethodImpl(MethodImplOptions.NoInlining)]get
			{
				// Reading Length pads any partial byte with zero bits, so after this call the next
				// bit written starts a new byte.
				this.Compensate();
				 return this.LengthInBits / 8;
			}
		}

		/// <summary>
		/// дотянуть последний байт, если он недобит
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Compensate()
		{
			if (bufferByteFullBits > 0)
			{
				this.memStream.WriteByte(this.bufferByte);
				// Counts the padding bits as written, so bitCount returns to a multiple of 8.
				this.bitCount += 8 - this.bufferByteFullBits;
				this.bufferByte = 0;
			}
		}

		/// <summary>
		/// Writes or appendsto file.
		/// </summary>
		/// <param name="fileName">file name.</param>
		/// <param name="append">if set to <c>true</c> [append].</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void WriteOrAppendToFile(string fileName, bool append)
		{
			Compensate();
			// Append adds the buffer after the existing file content; Create replaces the file.
			// The buffer itself is not cleared and can be saved again.
			var MeFile = new System.IO.FileStream(fileName, append ? FileMode.Append : FileMode.Create);
			memStream.WriteTo(MeFile);
			MeFile.Close();
		}

		/// <summary>
		/// Записать буфер в файл
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteToFile(string fileName)
		{
			WriteOrAppendToFile(fileName, false);
		}

		/// <summary>
		/// Append буфер to file.
		/// </summary>
		/// <param name="fileName">имя файла</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AppendToFile(string fileName)
		{
			WriteOrAppendToFile(fileName, true);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddBuffer(byte[] buffer, int offset, int count)
		{
			// Raw bytes always start on a byte boundary, so a partial byte is padded with zeros
			// first.
			Compensate();
			this.memStream.Write(buffer, offset, count);
			this.bitCount += count * 8;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddBuffer(byte[] buffer)
		{
			this.AddBuffer(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Добавляет указанное значение в буфер указанное количество раз.
		/// </summary>
		/// <param name="value">Значение</param>
		/// <param name="count">Количество</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void FillByByte(byte value, int count)
		{
			Compensate();
			for (int i = 0; i < count; i++)
			{
				this.memStream.WriteByte((byte)value);
			}
			this.bitCount += count * 8;
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		public byte[] GetBuffer()
		{
			Compensate();
			return this.memStream.ToArray();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int GetResultBuffer(out byte[] Buffer)
		{
			Buffer = GetBuffer();
			return 0;
		}

		/// <summary>
		/// Резервируем место под размер
		/// </summary>
		/// <param name="length">Длина под запись длины, байты</param>
		[MethodImpl(MethodImplOptions.NoInlining), Obsolete]
		public void ReserveSize(byte length)
		{
			SizeStackItem SizeStackItem = new SizeStackItem();
			SizeStackItem.size = length;
			// The position is recorded before the padding. When a byte is partially filled, that
			// byte becomes the first byte of the field and one fewer zero is written; its existing
			// bits are later ORed with the size.
			SizeStackItem.position = this.memStream.Position;
			this.sizeStack.Push(SizeStackItem);
			if (this.bufferByteFullBits > 0)
			{
				this.Compensate();
				length--;
			}
			for (byte i = 0; i < length; i++)
			{
				this.memStream.WriteByte(0x00);
			}
			this.bitCount += length * 8;
		}

		/// <summary>
		/// Запись зарезервированного размера
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining), Obsolete]
		public int WriteSize(int addition)
		{
			this.Compensate();
			long endPos = this.memStream.Position;
			var sizeStackItem = this.sizeStack.Pop();
			// Size counts the bytes after the reserved field up to the current end, plus addition.
			// If it does not fit in size bytes, nothing is patched, and the caller has to compare
			// the result against the limit.
			int size = (int)(this.memStream.Position - (sizeStackItem.position + sizeStackItem.size) + addition);
			if (size > ((1L << sizeStackItem.size * 8) - 1L))
			{
				return size;
			}
			this.memStream.Position = sizeStackItem.position;
			// Written big-endian: GetBytes is little-endian, so index size-1 goes first.
			for (int i = (int)(sizeStackItem.size - 1); i >= 0; i--)
			{
				// Each byte is read back and ORed with the size, so bits already in the field are
				// kept; the zero filler contributes nothing.
				var b = (byte)this.memStream.ReadByte();
				this.memStream.Seek(-1, SeekOrigin.Current);
				this.memStream.WriteByte((byte)(System.BitConverter.GetBytes(size)[i] | b)); //-V3069 strange but unwarning
			}
			// Returns to the end so that writing carries on after the data already in the buffer.
			this.memStream.Position = endPos;
			return size;
		}

		[MethodImpl(MethodImplOptions.NoInlining), Obsolete]
		public int WriteSize()
		{
			return this.WriteSize(0);
		}

		/// <summary>
		/// Резервируем место под размер
		/// </summary>
		/// <param name="key">ключ</param>
		/// <param name="length">Длина под запись длины, биты</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ReserveSize(string key, byte length)
		{
			// Here length is still in bytes, even though the parameter description says bits.
			// Adding a key that is already reserved throws, because Dictionary.Add rejects
			// duplicates.
			SizeStackItem SizeStackItem = new SizeStackItem();
			SizeStackItem.size = length;
			SizeStackItem.position = this.memStream.Position;
			this.sizeDictionary.Add(key, SizeStackItem);
			if (this.bufferByteFullBits > 0)
			{
				this.Compensate();
				length--;
			}
			for (byte i = 0; i < length; i++)
			{
				this.memStream.WriteByte(0x00);
			}
			this.bitCount += length * 8;
		}

		/// <summary>
		/// Запись значения в позицию
		/// </summary>
		/// <param name="pos">Позиция</param>
		/// <param name="value">Значение</param>
		/// <param name="size">Размер в байтах</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteInPos(int pos, int value, int size)
		{
			// Patches the bytes in place, big-endian, overwriting what is there without ORing.
			// Neither bitCount nor the end position changes.
			this.Compensate();
			long endPos = this.memStream.Position;
			this.memStream.Position = pos;
			// пишем размер в зарезервированное место
			for (int i = size - 1; i >= 0; i--)
			{
				this.memStream.WriteByte(System.BitConverter.GetBytes(value)[i]);
			}
			this.memStream.Position = endPos;
		}

		/// <summary>
		/// Запись зарезервированного размера
		/// </summary>
		/// <param name="key">Ключ записи</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int WriteSize(string key, int addition)
		{
			this.Compensate();
			long endPos = this.memStream.Position;
            // The key has to be reserved first, or the indexer throws KeyNotFoundException.
            // Removing it lets the same key be reserved again.
            var sizeItem = this.sizeDictionary[key];
			this.sizeDictionary.Remove(key);
            int size = (int)(this.memStream.Position - (sizeItem.position + sizeItem.size) + addition);
            if (size > ((1L << sizeItem.size * 8) - 1L))
			{
				return size;
			}
            this.memStream.Position = sizeItem.position;
			// пишем размер в зарезервированное место
            for (int i = (int)(sizeItem.size - 1); i >= 0; i--)
			{
				var b = (byte)this.memStream.ReadByte();
				this.memStream.Seek(-1, SeekOrigin.Current);
				this.memStream.WriteByte((byte)(System.BitConverter.GetBytes(size)[i] | b)); //-V3069 strange but unwarning
			}
            this.memStream.Position = endPos;
			return size;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int WriteSize(string key)
		{
            return this.WriteSize(key, 0);
		}

		/// <summary>
		/// Резервируем место под указатель
		/// </summary>
		/// <param name="key">ключ</param>
		/// <param name="length">Длина под запись длины, биты</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ReserveAddress(string key, byte length)
		{
			SizeStackItem SizeStackItem = new SizeStackItem();
			SizeStackItem.size = length;
			SizeStackItem.position = this.memStream.Position;
			this.addressDictionary.Add(key, SizeStackItem);
			if (this.bufferByteFullBits > 0)
			{
				this.Compensate();
				length--;
			}
			for (byte i = 0; i < length; i++)
			{
				this.memStream.WriteByte(0x00);
			}
			this.bitCount += length * 8;
		}

		/// <summary>
		/// Запись зарезервированного размера
		/// </summary>
		/// <param name="key">Ключ записи</param>
		/// <param name="addition">смещение, байтов</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int WriteAddress(string key,int addition)
		{
			this.Compensate();
			long endPos = this.memStream.Position;
			var sizeItem = this.addressDictionary[key];
			this.addressDictionary.Remove(key);
			// An address is the absolute offset of the current end within this buffer plus
			// addition, not a distance from the reserved field.
			int size = (int)(this.memStream.Position+addition);
			if (size > ((1L << sizeItem.size * 8) - 1L))
			{
				return size;
			}
			this.memStream.Position = sizeItem.position;
			// пишем размер в зарезервированное место
			for (int i = (int)(sizeItem.size - 1); i >= 0; i--)
			{
				var b = (byte)this.memStream.ReadByte();
				this.memStream.Seek(-1, SeekOrigin.Current);
				this.memStream.WriteByte((byte)(System.BitConverter.GetBytes(size)[i] | b));  //-V3069 strange but unwarning
			}
			this.memStream.Position = endPos;
			return size;
		}

		/// <summary>
		/// Запись зарезервированного размера
		/// </summary>
		/// <param name="key">Ключ записи</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int WriteAddress(string key)
		{
			return this.WriteAddress(key,0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteASCIIString(string value)
		{
			Compensate();
			foreach (char c in value)
			{
				// Each char is cut to its low byte, so characters outside ASCII are not encoded
				// correctly.
				var b = (byte)c;
				this.memStream.WriteByte(b);
				this.bitCount += 8;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		long CalcCRC()
		{
			var buff = memStream.ToArray();
			// The CRC covers the buffer as it is at this point. Any partial byte held in
			// bufferByte has not been flushed yet and is left out.
			return CRC_32.compute_crc(buff, (buff.Length - 1), 1);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteCRC()
		{
			// Written as 32 bits through SetBits, so if the bits are not byte-aligned the checksum
			// does not start on a byte boundary either.
			this.SetBits(CalcCRC(), 32);
		}
	}
}
