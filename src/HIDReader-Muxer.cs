/*
 * Describes the elementary streams a transport-stream muxer handles, and reads the unit index
 * files that drive it. The stream-info classes derive from AudioStreamInfo or MediaStreamInfo and
 * supply HDMV descriptors, clip-info and playlist attributes, and a per-stream GetRxMb value. The
 * WAV and PES classes read their parameters at fixed byte offsets through MesReader. WavStreamInfo
 * also builds a 32-bit header and a byte permutation, computed once in its constructor, that
 * ScrambleBuffer applies to each block of interleaved samples. MomReader checks a file signature
 * and a unit range, moves to the GOP start of the first requested unit, and then returns 25-byte
 * MomItem records one at a time until the range ends.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;

namespace Muxer
{
	namespace TransportStream
	{
		public class DtsHDXLLStreamInfo :
			AudioStreamInfo
		{
			public DtsHDXLLStreamInfo(MesReader mes, bool isPrimary) :
				base(mes, isPrimary)
			{
			}

			/// <summary>
			/// Adds no HDMV descriptors for this stream type.
			/// </summary>
			protected override HDMV_descriptor[] GetHDMVDescriptors()
			{
				HDMV_descriptor[] descriptors = new HDMV_descriptor[0];
				return descriptors;
			}

			/// <summary>
			/// Returns a fixed value; nothing read from the stream changes it.
			/// </summary>
			public override int GetRxMb()
			{
				return 4800;
			}
		};

		public class DtsHDLBRStreamInfo :
			AudioStreamInfo
		{
			public DtsHDLBRStreamInfo(MesReader mes, bool isPrimary) :
				base(mes, isPrimary)
			{
			}

			protected override HDMV_descriptor[] GetHDMVDescriptors()
			{
				HDMV_descriptor[] descriptors = new HDMV_descriptor[0];
				return descriptors;
			}

			/// <summary>
			/// Fixed value, lower than the XLL class's 4800.
			/// </summary>
			public override int GetRxMb()
			{
				return 200;
			}
		};


		public class WavStreamInfo :
			AudioStreamInfo
		{
			public WavStreamInfo(MesReader mes, bool isPrimary) :
				base(mes, isPrimary)
			{
				// These placeholders are overwritten by InitForScramble, except scrambleArray. Its
				// empty length makes the first ScrambleBuffer call allocate a buffer of the right
				// size.
				scrambleDivisor = 1;
				scrambleMultiplier = 1;
				scrambleArray = new byte[0];
				// Must run after the base constructor, because it reads BitsPerSample,
				// NumberOfChannels and ChannelAssign through MesReader.
				InitForScramble();
				}

				public byte BitsPerSample
				{
					get
					{
						return this.MesReader.GetByte(128);   // Bits Per Sample
					}
				}

				public byte SampleSizeInBytes
				{
					get
					{
						// Any depth other than 16, including 20 and 24, is treated as 3 bytes per
						// sample.
						return (byte)((BitsPerSample == 16) ? 2 : 3);
					}
				}

				protected override HDMV_descriptor[] GetHDMVDescriptors()
				{
					HDMV_descriptor[] descriptors = new HDMV_descriptor[1];
					byte _bit_depth = 0;
					// Maps 16, 20 and 24 bits to 1, 2 and 3. Any other depth leaves 0.
					switch (this.BitsPerSample)
					{
						case 16:
							_bit_depth = 1 * 16 / 16;
							break;
						case 20:
							_bit_depth = 2 * 20 / 20;
							break;
						case 24:
							_bit_depth = 3 * 24 / 24;
							break;
					}
					descriptors[0] = new HDMV_LPCM_registration_descriptor((byte)this.AudioPresentationType, (byte)this.SamplingFrequency, _bit_depth);
					return descriptors;
				}

				public byte SampleFrequency
				{
					get
					{
						return this.MesReader.GetByte(232);   // Sampling Frequency
					}
				}

				public byte ChannelAssign
				{
					get
					{
						return this.MesReader.GetByte(252);   // Channel Assign
					}
				}

				public byte NumberOfChannels
				{
					get
					{
						byte numChannels = this.MesReader.GetByte(262);   // Number of Channels
						// Rounds an odd count up to even, for example 3 becomes 4 and 5 becomes 6.
						// XChanelPresent reports the odd case.
						if (numChannels % 2 == 1) numChannels++;
						return numChannels;
					}
				}

				public bool XChanelPresent
				{
					get
					{
						return (this.MesReader.GetByte(262) % 2 == 1);   // X Channel Present
					}
				}

				/// <summary>
				/// For each byte of an output frame, the offset of the input byte copied into it.
				/// </summary>
				private int[] scrambleIndexes;
				/// <summary>
				/// Bytes per input frame: sample size times the channel count, minus the odd
				/// channel if there is one.
				/// </summary>
				private int scrambleDivisor;
				/// <summary>
				/// Bytes per output frame: sample size times the even channel count.
				/// </summary>
				private int scrambleMultiplier;
				/// <summary>
				/// Output buffer reused across ScrambleBuffer calls. It is reallocated only when
				/// the output length changes.
				/// </summary>
				private byte[] scrambleArray;
				private byte sample_size_in_bytes;
				private byte number_of_chanels;
				private bool x_chanel_present;

				public byte[] Header
				{
					get
					{
						ushort frame_size = 0;
						byte freq_idx = 0;
						byte reserved = 0;
						freq_idx = this.SampleFrequency;
						// frame_size grows linearly with the channel count. 20 and 24 bits give
						// 1.5 times the 16-bit value, code 0x04 doubles 0x01, and 0x05 doubles
						// 0x04. For example, 0x01, 16 bits and 2 channels give 960. Combinations
						// not listed, such as 0x05 with 8 channels, leave frame_size at 0.
						switch (freq_idx)
						{
							case 0x01:
								switch (this.BitsPerSample)
								{
									case 16:
										switch (this.NumberOfChannels)
										{
											case 2:
												frame_size = 960;
												break;
											case 4:
												frame_size = 1920;
												break;
											case 6:
												frame_size = 2880;
												break;
											case 8:
												frame_size = 3840;
												break;
										}
										break;
									case 20:
									case 24:
										switch (this.NumberOfChannels)
										{
											case 2:
												frame_size = 1440;
												break;
											case 4:
												frame_size = 2880;
												break;
											case 6:
												frame_size = 4320;
												break;
											case 8:
												frame_size = 5760;
												break;
										}
										break;
								}
								break;

							case 0x04:
								switch (this.BitsPerSample)
								{
									case 16:
										switch (this.NumberOfChannels)
										{
											case 2:
												frame_size = 1920;
												break;
											case 4:
												frame_size = 3840;
												break;
											case 6:
												frame_size = 5760;
												break;
											case 8:
												frame_size = 7680;
												break;
										}
										break;
									case 20:
									case 24:
										switch (this.NumberOfChannels)
										{
											case 2:
												frame_size = 2880;
												break;
											case 4:
												frame_size = 5760;
												break;
											case 6:
												frame_size = 8640;
												break;
											case 8:
												frame_size = 11520;
												break;
										}
										break;
								}
								break;

							case 0x05:
								switch (this.BitsPerSample)
								{
									case 16:
										switch (this.NumberOfChannels)
										{
											case 2:
												frame_size = 3840;
												break;
											case 4:
												frame_size = 7680;
												break;
											case 6:
												frame_size = 11520;
												break;
										}
										break;
									case 20:
									case 24:
										switch (this.NumberOfChannels)
										{
											case 2:
												frame_size = 5760;
												break;
											case 4:
												frame_size = 11520;
												break;
											case 6:
												frame_size = 17280;
												break;
										}
										break;
								}
								break;
						}

						// Same 1/2/3 depth code that GetHDMVDescriptors computes, written into the
						// header's 2-bit field.
						switch (this.BitsPerSample)
						{
							case 16:
								reserved = 1;
								break;
							case 20:
								reserved = 2;
								break;
							case 24:
								reserved = 3;
								break;
						}

						// Fields total 16+4+4+2+6 = 32 bits, with the last 6 bits always zero.
						Utils.MyBitWriter bitWriter = new Utils.MyBitWriter();
						bitWriter.SetBits(frame_size, 16);
						bitWriter.SetBits(this.ChannelAssign, 4);
						bitWriter.SetBits(freq_idx, 4);
						bitWriter.SetBits(reserved, 2);
						bitWriter.SetBits(0, 6);

						byte[] header = bitWriter.GetBuffer();
						return header;
					}
				}

				/// <summary>
				/// Builds scrambleIndexes by pushing the identity offsets of one input frame
				/// through the same steps a real frame would take. Worked example: 16-bit samples
				/// with raw channel count 3 give multiplier 2*4 = 8, divisor 2*3 = 6, and
				/// scrambleIndexes [1,0,3,2,5,4].
				/// </summary>
				private void InitForScramble()
				{
					this.sample_size_in_bytes = this.SampleSizeInBytes;
					this.number_of_chanels = this.NumberOfChannels;
					this.x_chanel_present = this.XChanelPresent;

					// Computed before the odd channel is removed, so the output frame keeps room
					// for the even channel count.
					scrambleMultiplier = this.sample_size_in_bytes * this.number_of_chanels;

					if (this.x_chanel_present)
					{
						this.number_of_chanels -= 1;
					}

					scrambleDivisor = this.sample_size_in_bytes * this.number_of_chanels;

					byte[] deinterleave_indexes = new byte[this.number_of_chanels * this.sample_size_in_bytes];
					for (int i = 0; i < deinterleave_indexes.Length; i++)
					{
						deinterleave_indexes[i] = (byte)i;
					}
					MemoryStream input_memory_stream = new MemoryStream(deinterleave_indexes);
					MemoryStream output_memory_stream = new MemoryStream();

					// sample2 holds the one channel that ChannelAssign 9, 10 or 11 moves to the
					// end of the frame.
					byte[] sample = new byte[this.sample_size_in_bytes];
					byte[] sample2 = new byte[this.sample_size_in_bytes];
					for (int i = 0; i < this.number_of_chanels; i++)
					{
						// For ChannelAssign 9 or 11, channel 3 is set aside. For ChannelAssign 10,
						// channel 4 is set aside.
						if ((this.ChannelAssign == 9 && i == 3) ||
							(this.ChannelAssign == 10 && i == 4) ||
							(this.ChannelAssign == 11 && i == 3))
						{
							input_memory_stream.Read(sample2, 0, this.sample_size_in_bytes);
							// Each sample's bytes are reversed, so the permutation also flips the
							// byte order within every sample.
							Array.Reverse(sample2);
							continue;
						}

						input_memory_stream.Read(sample, 0, this.sample_size_in_bytes);
						Array.Reverse(sample);
						output_memory_stream.Write(sample, 0, this.sample_size_in_bytes);
					}

					if (this.ChannelAssign == 9 ||
						this.ChannelAssign == 10 ||
						this.ChannelAssign == 11)
					{
						output_memory_stream.Write(sample2, 0, this.sample_size_in_bytes);
					}

					deinterleave_indexes = output_memory_stream.ToArray();

					this.scrambleIndexes = new int[deinterleave_indexes.Length];
					for (int i = 0; i < deinterleave_indexes.Length; i++)
					{
						this.scrambleIndexes[i] = deinterleave_indexes[i];
					}
				}

				/// <summary>
				/// Walks the input in divisor-sized frames and writes each to a multiplier-sized
				/// output frame through scrambleIndexes. With the example above, each 6 input bytes
				/// become 8 output bytes. The last 2 bytes of each output frame are never written
				/// and stay zero. The returned array is the shared scrambleArray, so its contents
				/// change on the next call.
				/// </summary>
				public byte[] ScrambleBuffer(byte[] buffer)
				{
					// For example, 600 input bytes with multiplier 8 and divisor 6 give 800 output
					// bytes.
					int outputLength = buffer.Length * scrambleMultiplier / scrambleDivisor;
					if (scrambleArray.Length != outputLength)
					{
						scrambleArray = new byte[outputLength];
					}

					int index = 0;
					int sample_offset = 0;
					do
					{
						for (int chanelIndex = 0; chanelIndex < this.scrambleIndexes.Length; chanelIndex++)
						{
							scrambleArray[sample_offset + chanelIndex] = buffer[index + scrambleIndexes[chanelIndex]];
						}
						index += scrambleDivisor;
						sample_offset += scrambleMultiplier;
					}
					while (sample_offset < outputLength);

					return scrambleArray;
				}

				public override int GetRxMb()
				{
					// Codes 0x01 and 0x04 share one value and 0x05 has a higher one. Any other
					// code uses the base class's value.
					switch (this.SampleFrequency)
					{
						case 0x01:
						case 0x04:
							return 2000;
						case 0x05:
							return 3000;
						default:
							return base.GetRxMb();
					}
				}

			
		};


		public class PesStreamInfo :
			MediaStreamInfo
		{
			public PesStreamInfo(MesReader mes) :
				base(mes, true)
			{
			}

			/// <summary>
			/// Read as an int at offset 50 of the stream's MES data.
			/// </summary>
			public int ZeroFrameTS
			{
				get
				{
					return this.MesReader.GetInt(50);  // Zero Frame Timestamp
				}
			}

			public override Muxer.ClipInfo.streams_in_ps GetClipInfo_streams_in_ps(ushort PID)
			{
				// The nested initializer sets stream_coding_type on the stream_coding_info object
				// that streams_in_ps already holds, rather than creating a new one.
				return new ClipInfo.streams_in_ps()
				{
					stream_PID = PID,
					stream_coding_info =
						{
							stream_coding_type = this.StreamCodingType
						}
				};
			}

			/// <summary>
			/// Builds on the single-argument overload and only adds the language code.
			/// </summary>
			public ClipInfo.streams_in_ps GetClipInfo_streams_in_ps(ushort PID, string language_code)
			{
				ClipInfo.streams_in_ps _streams_in_ps = this.GetClipInfo_streams_in_ps(PID);
				_streams_in_ps.stream_coding_info.PG_language_code = language_code;
				return _streams_in_ps;
			}

			public override Muxer.Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes()
			{
				return new Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes()
				{
					stream_coding_type = this.StreamCodingType
				};
			}

			public Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes(string language_code)
			{
				Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes _stream_attributes = this.GetPlayListStreamAttributes();
				_stream_attributes.PG_language_code = language_code;
				return _stream_attributes;
			}

			protected override HDMV_descriptor[] GetHDMVDescriptors()
			{
				HDMV_descriptor[] descriptors = new HDMV_descriptor[0];
				return descriptors;
			}

			public override int GetRxMb()
			{
				return 4800;
			}
		};

		public class IesStreamInfo :
			MediaStreamInfo
		{
			public IesStreamInfo(MesReader mes) :
				base(mes, true)
			{
			}

			public override Muxer.ClipInfo.streams_in_ps GetClipInfo_streams_in_ps(ushort PID)
			{
				return new ClipInfo.streams_in_ps()
				{
					stream_PID = PID,
					stream_coding_info =
						{
							stream_coding_type = this.StreamCodingType
						}
				};
			}

			public ClipInfo.streams_in_ps GetClipInfo_streams_in_ps(ushort PID, string language_code)
			{
				ClipInfo.streams_in_ps _streams_in_ps = this.GetClipInfo_streams_in_ps(PID);
				_streams_in_ps.stream_coding_info.PG_language_code = language_code;
				return _streams_in_ps;
			}

			public override Muxer.Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes()
			{
				return new Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes()
				{
					stream_coding_type = this.StreamCodingType
				};
			}

			public Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes GetPlayListStreamAttributes(string language_code)
			{
				Playlist.MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_attributes _stream_attributes = this.GetPlayListStreamAttributes();
				_stream_attributes.PG_language_code = language_code;
				return _stream_attributes;
			}

			protected override HDMV_descriptor[] GetHDMVDescriptors()
			{
				HDMV_descriptor[] descriptors = new HDMV_descriptor[0];
				return descriptors;
			}

			public override int GetRxMb()
			{
				return 4800;
			}
		}

		public class MomReader
		{
			private string fileName;
			private long unitsLimit;

			/// <summary>
			/// Opens the file for shared reading and checks the 7-byte ASCII signature against
			/// three accepted values. It then checks that startUnit ≤ endUnit and that both are
			/// below blocksCount, throwing MomException on any failure.
			/// </summary>
			public MomReader(string fileName, long startUnit, long endUnit, long blocksCount)
			{
				this.fileName = fileName;

				FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				byte[] signature_buf = new byte[7];
				fs.Read(signature_buf, 0, 7);
				string signature = new ASCIIEncoding().GetString(signature_buf);
				if ((signature != "MV2BMOM") && (signature != "MV2PMOM") && (signature != "MEDIAOM"))
				{
					throw new Utils.MomException(string.Format("{0}: unknown file signature", fileName));
				}

				if (startUnit > endUnit)
				{
					throw new Utils.MomException("mom start unit can't be more than mom end unit");
				}
				if (startUnit >= blocksCount)
				{
					throw new Utils.MomException("mom start unit more than total mom units in file!");
				}
				if (endUnit >= blocksCount)
				{
					throw new Utils.MomException("mom end unit more than total mom units in file!");
				}

				// Wraps the same FileStream, already past the signature, in a 64 KB buffer.
				// Records are read from the byte right after the signature.
				this.br = new BinaryReader(new BufferedStream(fs, 0x10000));

				// The loop stops after startUnit+1 GOP-start records. For example, with startUnit
				// 2, the third GOP start drops the counter to -1, so the last record read starts
				// unit 2.
				long startSearchIndex = startUnit;
				do
				{
					MomItem tmpMomItem = MomItem.Read(this.br, false);
					if (tmpMomItem.IsGopStart) startSearchIndex--;
				}
				while (startSearchIndex >= 0);

				// Steps back one 25-byte record, so the first GetNextMomItem call returns that GOP
				// start again.
				this.br.BaseStream.Seek(-25, SeekOrigin.Current);
				// Number of units to return, for example 3 for units 2 to 4.
				this.unitsLimit = endUnit - startUnit + 1;
			}

			private BinaryReader br;
			private MomItem momItem = null;

			public MomItem MomItem
			{
				get
				{
					return this.momItem;
				}
				set
				{
					this.momItem = value;
				}
			}

			/// <summary>
			/// Returns null once unitsLimit is negative. Each item carries the previous item's pts
			/// and dts, or 0 for the first item. Each GOP start decrements unitsLimit. After the
			/// requested units are used up (unitsLimit 0), the next record is read with
			/// LastLineIfGopStart set, so the following GOP start counts as the last line. That
			/// record is still returned; the reader is then closed and later calls return null.
			/// </summary>
			public MomItem GetNextMomItem()
			{
				if (this.unitsLimit < 0) return null;

				long prevPts = 0, prevDts = 0;
				if (this.momItem != null) prevPts = this.momItem.pts;
				if (this.momItem != null) prevDts = this.momItem.dts;
				this.momItem = MomItem.Read(this.br, this.unitsLimit == 0);
				if (this.momItem != null) this.momItem.prevPts = prevPts;
				if (this.momItem != null) this.momItem.prevDts = prevDts;

				if (this.momItem == null)
				{
					// Exceptions from closing are ignored, so reaching the end always ends with
					// null and unitsLimit -1.
					try
					{
						this.br.Close();
					}
					catch
					{
					}
					this.unitsLimit = -1;
					return null;
				}

				if (this.momItem.IsGopStart) this.unitsLimit--;

				if (this.momItem.IsLastLine)
				{
					this.unitsLimit = -1;
					try
					{
						this.br.Close();
					}
					catch
					{
					}
				}
				return this.momItem;
			}
		}

		public class MomItem
		{
			private byte gop_start;
			public bool need_dts;
			public long size;
			public long offset;
			public long dts;
			public long pts;
			public byte stream_id;

			public long prevPts;
			public long prevDts;
			private bool IsLastLineIfGopStart;
			public bool nextLineIsLast;

			public bool IsLastLine
			{
				get
				{
					// A gop_start nibble of 2 always ends the range. A GOP start ends it only when
					// it was read with the last-line flag.
					return this.gop_start == 0x2 || (this.IsGopStart && this.IsLastLineIfGopStart);
				}
			}

			public bool IsGopStart
			{
				get
				{
					return this.gop_start == 0x1;
				}
			}

			/// <summary>
			/// Decodes the 25-byte record that the BinaryReader overload reads. Byte 0 holds
			/// gop_start in its high nibble and need_dts in its low nibble. Size, dts and pts are
			/// each 5 bytes: one high byte, then a little-endian 32-bit value. For example,
			/// buffer[1]=0x01 and buffer[2]=0x10 give size 0x100000010. Offset is 8 bytes
			/// little-endian, and byte 24 is stream_id.
			/// </summary>
			static public MomItem Parse(byte[] buffer)
			{
				return new MomItem()
				{
					gop_start = (byte)(buffer[0] >> 4),
					need_dts = (((byte)(buffer[0] & 0xF)) == 1),
					size = (((long)buffer[1]) << 32) | (((long)buffer[5]) << 24) | (((long)buffer[4]) << 16) | (((long)buffer[3]) << 8) | buffer[2],
					offset = (((long)buffer[13]) << 56) | (((long)buffer[12]) << 48) | (((long)buffer[11]) << 40) | (((long)buffer[10]) << 32) | (((long)buffer[9]) << 24) | (((long)buffer[8]) << 16) | (((long)buffer[7]) << 8) | (((long)buffer[6])),
					dts = (((long)buffer[14]) << 32) | (((long)buffer[18]) << 24) | (((long)buffer[17]) << 16) | (((long)buffer[16]) << 8) | ((long)buffer[15]),
					pts = (((long)buffer[19]) << 32) | (((long)buffer[23]) << 24) | (((long)buffer[22]) << 16) | (((long)buffer[21]) << 8) | ((long)buffer[20]),
					stream_id = (byte)(buffer[24]),
					nextLineIsLast = false
				};
			}

			static public MomItem Read(Stream stream)
			{
				byte[] buffer = new byte[25];
				stream.Read(buffer, 0, buffer.Length);
				MomItem res = MomItem.Parse(buffer);
				// Flags the record when at most one more 25-byte record follows it.
				if ((stream.Length - stream.Position) <= 25) res.nextLineIsLast = true;
				return res;
			}

			static public MomItem Read(BinaryReader Reader, bool LastLineIfGopStart)
			{
				// Returns null only when the stream is exactly at its end.
				if (Reader.BaseStream.Length == Reader.BaseStream.Position) return null;

				MomItem res = new MomItem();
				res.IsLastLineIfGopStart = LastLineIfGopStart;

				byte gop_startOrNeedDts = Reader.ReadByte();
				res.gop_start = (byte)(gop_startOrNeedDts >> 4);
				res.need_dts = (((byte)(gop_startOrNeedDts & 0xF)) == 1);
				// BinaryReader reads the 32-bit part little-endian, which matches the byte order
				// that Parse assembles by hand.
				res.size = (((long)Reader.ReadByte()) << 32) | ((long)Reader.ReadUInt32());
				res.offset = Reader.ReadInt64();
				res.dts = (((long)Reader.ReadByte()) << 32) | ((long)Reader.ReadUInt32());
				res.pts = (((long)Reader.ReadByte()) << 32) | ((long)Reader.ReadUInt32());
				res.stream_id = Reader.ReadByte();
				if ((Reader.BaseStream.Length - Reader.BaseStream.Position) <= 25) res.nextLineIsLast = true;

				return res;
		}
	}
}

}
