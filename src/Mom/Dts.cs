/*
 * Scans a DTS audio stream, bare or wrapped in a DTSHD container, frame by frame and writes up to
 * three maps: a binary .mom index, a readable .momtxt table and a .mes summary. The constructor
 * opens the input. CreateMaps opens the writers, passes them with the stream to
 * audio_sequence.Load, then closes them and builds the summary from what Load left behind. Load
 * reads each core header with GetDTSInfo and parses any extension substream after it with
 * GetDTSExtensionHeader. Timestamps come from the frame index alone, and warnings gather in an
 * ErrorWarningList that each progress report hands over and then replaces.
 */
using System;
using System.IO;
using Muxer.Utils;

namespace Muxer.Mom
{
	public class Dts : MediaFile
	{
		protected FileStream InFile;

		public Dts(string FileName)
			: base(FileName)
		{
			// Load closes this stream when it finishes, so CreateMaps can run only once per
			// instance.
			InFile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		public override int MaxProgress()
		{
			// Progress is counted in whole MiB, so a 300 MiB file gives 300; Load reports position
			// >> 20 on the same scale.
			return (int)(InFile.Length >> 20);
		}
		/// <summary>
		/// The number of channels in a speaker mask: each bit is one speaker, and the bits of
		/// speaker pairs (0xAE66) count twice.
		/// </summary>
		internal static int CountMaskChannels(int mask)
		{
			int channels = 0;
			// Example: mask 0x000F sets bits 0 to 3, and bits 1 and 2 are also set in 0xAE66, so
			// the count is 1 + 2 + 2 + 1 = 6. Only the low 16 bits of mask are examined.
			for (int bit = 0; bit < 16; bit++)
				channels += ((mask >> bit) & 1) * (((0xAE66 >> bit) & 1) + 1);
			return channels;
		}

		private void OnProgress(int value, out bool abort, ErrorWarningList ewl)
		{
			// abort starts as false, so with no handler attached Load keeps going.
			abort = false;
			if (progress != null)
				progress(value, out abort, ewl);
		}

		public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
		{
			string file_name = FileName;
			// With the manager enabled, the outputs go in a subdirectory of its temp dir named
			// after the first two characters of the hash name, and the hash becomes the base name.
			// Otherwise the extension is appended to the full input name, so "a.dts" gives
			// "a.dts.mom".
			if (UseMESManager)
			{
				if (MESManagerDir != null)
					MESManager.MESManager.TempDir = MESManagerDir;
				string h = MESManager.MESManager.GetHashFileName(FileName);
				string subdir = h.Substring(0, 2);
				Directory.CreateDirectory(MESManager.MESManager.TempDir + "\\" + subdir);
				file_name =
					MESManager.MESManager.TempDir + "\\" + subdir + "\\" +
					h;
			}

			audio_sequence audio = new audio_sequence();
			// The sequence reports through this wrapper, which forwards to the outer progress
			// handler only when one is set.
			audio.progress = OnProgress;
			FileStream mom_file = null;
			BinaryWriter mom_writer = null;
			FileStream momtxt_file = null;
			StreamWriter momtxt_writer = null;
			if (options.OutputFilesOptions.Mom)
			{
				mom_file = new FileStream(file_name + ".mom", FileMode.Create, FileAccess.Write, FileShare.Read);
				mom_writer = new BinaryWriter(new BufferedStream(mom_file, 65536));
				// The .mom file starts with a seven-character signature. BinaryWriter writes each
				// of these ASCII chars as one byte, and Load then appends records of 25 bytes
				// each.
				mom_writer.Write('m');
				mom_writer.Write('o');
				mom_writer.Write('m');
				mom_writer.Write('0');
				mom_writer.Write('2');
				mom_writer.Write('0');
				mom_writer.Write('0');
			}
			if (options.OutputFilesOptions.MomTxt)
			{
				momtxt_file = new FileStream(file_name + ".momtxt", FileMode.Create, FileAccess.Write, FileShare.Read);
				momtxt_writer = new StreamWriter(new BufferedStream(momtxt_file, 65536));
				momtxt_writer.WriteLine("# type         length        position            PTS                 PTS/90            DTS                 DTS/90");
			}
			// The writers must stay open until Load returns, because it writes the closing End
			// record last.
			audio.Load(InFile, mom_writer, momtxt_writer, options, FileName);
			InFile.Close();
			if (options.OutputFilesOptions.Mom)
			{
				// Closing the BinaryWriter flushes its 64 KiB buffer into the file; without this
				// the tail of the index would be lost.
				mom_writer.Close();
				mom_file.Close();
			}
			if (options.OutputFilesOptions.MomTxt)
			{
				momtxt_writer.Close();
				momtxt_file.Close();
			}

			if (options.OutputFilesOptions.Mes)
			using (StreamWriter mes_file = new StreamWriter(file_name + ".mes"))
			{
				mes_file.WriteLine("Part          Value");
				mes_file.WriteLine("----------------------------------------------------------------------------");

				// The label is chosen from the sync word read just past the first extension
				// header. When no extension substream was found, the field is reported as absent.
				if (audio.firstDTSExtensionHeader == null)
					mes_file.WriteLine("DTS_Extension  Отсутствует");
				else
					if (audio.firstDTSExtensionHeader.SyncWord == 0x41A29547)
						mes_file.WriteLine("DTS_Extension  DTS-HD Master Audio");
					else
						mes_file.WriteLine("DTS_Extension  DTS-HD High-Resolution");

				mes_file.WriteLine("----------------------------------------------------------------------------");
				mes_file.WriteLine("   Значение        Параметры аудиопотока");
				mes_file.WriteLine("----------------------------------------------------------------------------");
				mes_file.WriteLine("Frames         " + audio.units_count.ToString());
				// With an extension substream, Parts counts both core and extension frames.
				// Without one it equals the number of full-header frames.
				mes_file.WriteLine("Parts          " + (audio.firstDTSExtensionHeader != null ? audio.parts_count : audio.units_count).ToString());

				if (audio.firstDTSHeader.EXT_AUDIO_ID == 0x2 || audio.firstDTSHeader.EXT_AUDIO_ID == 0x3) //Если есть расширение
					mes_file.WriteLine("ExtAudio       Присутствует");
				else
					mes_file.WriteLine("ExtAudio       Отсутствует");

				if (audio.firstDTSHeader.AMODE == 0x0)
					mes_file.WriteLine("AMode          Сумма двух кадров");
				else if (audio.firstDTSHeader.AMODE <= 0x4)
					mes_file.WriteLine("AMode          Моно или Сумма звукого содержимого каналов");
				else
					mes_file.WriteLine("AMode          n-й режим");

				mes_file.WriteLine("NBlks          " + audio.firstDTSHeader.NBLKS.ToString());
				// FSIZE holds the frame byte count minus one, so the report adds 1, as the .mom
				// records do.
				mes_file.WriteLine("FSIZE          " + (audio.firstDTSHeader.FSIZE + 1).ToString());
				mes_file.WriteLine("Rate           " + audio.firstDTSHeader.RATE.ToString());
				mes_file.WriteLine("SFreq          " + audio.firstDTSHeader.SFREQ.ToString());
				mes_file.WriteLine("AMode          " + audio.firstDTSHeader.AMODE.ToString());
				mes_file.WriteLine("LFF            " + audio.firstDTSHeader.LFF.ToString());
				mes_file.WriteLine("ExtAudioID     " + audio.firstDTSHeader.EXT_AUDIO_ID.ToString());
				mes_file.WriteLine("ExtAudio       " + (audio.firstDTSHeader.EXT_AUDIO ? "Есть" : "Нет"));
				mes_file.WriteLine("XChCh          " + audio.firstDTSHeader.XChChannelArrangement.ToString());
				mes_file.WriteLine("PCMR           " + audio.firstDTSHeader.PCMR.ToString());

				if (audio.firstDTSExtensionHeader != null)
				{
					mes_file.WriteLine("RefClckCod     " + audio.firstDTSExtensionHeader.nuRefClockCode.ToString());
					mes_file.WriteLine("ExSSFrmDurCod  " + audio.firstDTSExtensionHeader.nuExSSFrameDurationCode.ToString());
					mes_file.WriteLine("CoreExtMask    " + audio.firstDTSExtensionHeader.nuCoreExtensionMask.ToString());
					mes_file.WriteLine("NumChan        " + audio.firstDTSExtensionHeader.numberOfChannels.ToString());
					mes_file.WriteLine("ChanMask       " + audio.firstDTSExtensionHeader.channelsMask.ToString());
					mes_file.WriteLine("FrqIdx         " + audio.firstDTSExtensionHeader.freqIndex.ToString());
				}

				mes_file.WriteLine("Time           " + TimeSpanConverter.ToString(audio.duration));
				mes_file.WriteLine("----------------------------------------------------------------------------");

				mes_file.Close();
			}
		}

		/// <summary>
		/// Parse state for a single pass. Load fills in the counters, the first core and extension
		/// headers and the duration, and CreateMaps reads them afterwards.
		/// </summary>
		private class audio_sequence
		{
			protected ErrorWarningList ewl;
			public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);
			public OnProgressDelegate progress;

			/// <summary>
			/// units_count counts frames with a full header. parts_count counts every core frame
			/// plus every extension substream frame.
			/// </summary>
			public long units_count;
			public long parts_count;
			public TimeSpan duration;

			public DTSHeader firstDTSHeader;
			/// <summary>
			/// Size code (bytes minus one) applied to every core frame. It is taken from the first
			/// frame, supplies the size of short-header frames and the step to the next frame, and
			/// grows when zero padding is absorbed.
			/// </summary>
			private ushort FrameSize;
			public DTSHeader prevDTSHeader;
			public bool first_frame_data_set;


			public bool first_extension_data_set;
			public DTSExtensionHeader firstDTSExtensionHeader;


			/// <summary>
			/// Multiplier over divisor gives the 90 kHz ticks per frame. The default 46080000/1
			/// equals 32 * 16 * 90000, the value for NBLKS 15; Load sets the real pair from the
			/// first frame.
			/// </summary>
			private long FrameRateMultiplier;
			private long FrameRateDivisor;

			private long first_frame_order_length;

			public audio_sequence()
			{
				ewl = new ErrorWarningList();
				firstDTSHeader = new DTSHeader();
				prevDTSHeader = new DTSHeader();
				FrameRateMultiplier = 46080000;
				FrameRateDivisor = 1;
			}

			public static int MaxProgress(BitStreamReader bsr)
			{
				return (int)(bsr.Length >> 20);
			}

			/// <summary>
			/// Gives the timestamp of frame_order in 90 kHz ticks, offset by 131070. With NBLKS 15
			/// at 48 kHz, frame 1 gets 46080000 / 48000 + 131070 = 960 + 131070 = 132030. Computing
			/// from the index each time stops the truncating division from adding up across frames.
			/// </summary>
			private ulong CalculateTS(long frame_order)
			{
				return (ulong)((frame_order - first_frame_order_length) * FrameRateMultiplier / FrameRateDivisor + 131070);
			}


			/// <summary>
			/// Fields of a DTS core frame header, kept as raw bit-field codes rather than converted
			/// values.
			/// </summary>
			public class DTSHeader
			{
				public ulong SYNC;
				public bool FTYPE;
				public byte SHORT;
				public bool CPF;
				public byte NBLKS;
				public ushort FSIZE;
				public byte AMODE;
				public byte SFREQ;
				public byte RATE;
				public bool MIX;
				public bool DYNF;
				public bool TIMEF;
				public bool AUXF;
				public bool HDCD;
				public byte EXT_AUDIO_ID;
				public bool EXT_AUDIO;
				public bool ASPF;
				public byte LFF;
				public bool HFLAG;
				public ushort HCRC;
				public bool FILTS;
				public byte VERNUM;
				public byte CHIST;
				public byte PCMR;
				public bool SUMF;
				public bool SUMS;
				public byte DIALNORM;
				public byte XChChannelArrangement;

				/// <summary>
				/// Copies every field from this header into value, so callers pass the object that
				/// should receive the copy. Load keeps snapshots this way, so later frames cannot
				/// change them.
				/// </summary>
				public void Clone(DTSHeader value)
				{
					value.SYNC = SYNC;
					value.FTYPE = FTYPE;
					value.SHORT = SHORT;
					value.CPF = CPF;
					value.NBLKS = NBLKS;
					value.FSIZE = FSIZE;
					value.AMODE = AMODE;
					value.SFREQ = SFREQ;
					value.RATE = RATE;
					value.MIX = MIX;
					value.DYNF = DYNF;
					value.TIMEF = TIMEF;
					value.AUXF = AUXF;
					value.HDCD = HDCD;
					value.EXT_AUDIO_ID = EXT_AUDIO_ID;
					value.EXT_AUDIO = EXT_AUDIO;
					value.ASPF = ASPF;
					value.LFF = LFF;
					value.HFLAG = HFLAG;
					value.HCRC = HCRC;
					value.FILTS = FILTS;
					value.VERNUM = VERNUM;
					value.CHIST = CHIST;
					value.PCMR = PCMR;
					value.SUMF = SUMF;
					value.SUMS = SUMS;
					value.DIALNORM = DIALNORM;
					value.XChChannelArrangement = XChChannelArrangement;
				}
			}

			/// <summary>
			/// Reads one core header from the current reader position and throws
			/// IncorrectValueException on a sync mismatch. When FTYPE is 0, only the sync word and
			/// that bit are read, and FSIZE comes from DefaultSize. The reader is left inside the
			/// header; Load moves it by byte offset afterwards.
			/// </summary>
			public static DTSHeader GetDTSInfo(BitStreamReader BS, ushort DefaultSize)
			{
				DTSHeader header = new DTSHeader();
				header.SYNC = BS.GetBits(32);
				if (header.SYNC != 0x7FFE8001) //0x7ffe8001
					throw new IncorrectValueException("SYNC",
						"0x7ffe8001" + " (" +
						header.SYNC.ToString("X8"));
				header.FTYPE = (BS.GetBits(1) == 1);
				if (header.FTYPE)
				{
					header.SHORT = (byte)BS.GetBits(5);
					header.CPF = (BS.GetBits(1) == 1);
					header.NBLKS = (byte)BS.GetBits(7);
					header.FSIZE = (ushort)BS.GetBits(14);
					header.AMODE = (byte)BS.GetBits(6);
					header.SFREQ = (byte)BS.GetBits(4);
					header.RATE = (byte)BS.GetBits(5);
					header.MIX = (BS.GetBits(1) == 1);
					header.DYNF = (BS.GetBits(1) == 1);
					header.TIMEF = (BS.GetBits(1) == 1);
					header.AUXF = (BS.GetBits(1) == 1);
					header.HDCD = (BS.GetBits(1) == 1);
					header.EXT_AUDIO_ID = (byte)BS.GetBits(3);
					header.EXT_AUDIO = (BS.GetBits(1) == 1);
					header.ASPF = (BS.GetBits(1) == 1);
					header.LFF = (byte)BS.GetBits(2);
					header.HFLAG = (BS.GetBits(1) == 1);
					// HCRC is present only when CPF is set. Reading it in any other case would
					// shift every later field by 16 bits.
					if (header.CPF)
						header.HCRC = (ushort)BS.GetBits(16);
					header.FILTS = (BS.GetBits(1) == 1);
					header.VERNUM = (byte)BS.GetBits(4);
					header.CHIST = (byte)BS.GetBits(2);
					header.PCMR = (byte)BS.GetBits(3);
					header.SUMF = (BS.GetBits(1) == 1);
					header.SUMS = (BS.GetBits(1) == 1);
					header.DIALNORM = (byte)BS.GetBits(4);
				}
				else
					header.FSIZE = DefaultSize;

				return header;
			}


			public class DTSExtensionHeader
			{
				public int UserDefinedBits;
				public int nExtSSIndex;
				public byte bHeaderSizeType;
				public int nuBits4Header;
				public int nuBits4ExSSFsize;
				public int nuExtSSHeaderSize;
				public int nuExtSSFsize;
				public byte bStaticFieldsPresent;

				public int nuRefClockCode;
				public int nuExSSFrameDurationCode;
				public byte bTimeStampFlag;
				public Int64 nuTimeStamp;
				public int nLSB;
				public int nuNumAssets;
				public int nuNumAudioPresent;
				public int numberOfChannels;
				public int channelsMask;
				public int freqIndex;

				/// <summary>
				/// GetDTSExtensionHeader never sets SyncWord; Load fills it with the 32 bits found
				/// right after the header.
				/// </summary>
				public UInt32 SyncWord;

				public int nuCoreExtensionMask;

				public void Clone(DTSExtensionHeader value)
				{
					value.UserDefinedBits = UserDefinedBits;
					value.nExtSSIndex = nExtSSIndex;
					value.bHeaderSizeType = bHeaderSizeType;
					value.nuBits4Header = nuBits4Header;
					value.nuBits4ExSSFsize = nuBits4ExSSFsize;
					value.nuExtSSHeaderSize = nuExtSSHeaderSize;
					value.nuExtSSFsize = nuExtSSFsize;
					value.bStaticFieldsPresent = bStaticFieldsPresent;
					value.nuRefClockCode = nuRefClockCode;
					value.nuExSSFrameDurationCode = nuExSSFrameDurationCode;
					value.bTimeStampFlag = bTimeStampFlag;
					value.nuTimeStamp = nuTimeStamp;
					value.nLSB = nLSB;
					value.nuNumAssets = nuNumAssets;
					value.nuNumAudioPresent = nuNumAudioPresent;
					value.numberOfChannels = numberOfChannels;
					value.channelsMask = channelsMask;
					value.freqIndex = freqIndex;
					value.SyncWord = SyncWord;
					value.nuCoreExtensionMask = nuCoreExtensionMask;
				}
			}

			/// <summary>
			/// Parses an extension substream header, consuming its sync word without checking it.
			/// Only the sizes, the static fields and the channel data of the last asset are kept;
			/// the rest is read just to advance. Load uses nuExtSSHeaderSize to find the payload
			/// and nuExtSSFsize to step over the whole substream.
			/// </summary>
			public static DTSExtensionHeader GetDTSExtensionHeader(BitStreamReader BS)
			{
				DTSExtensionHeader header = new DTSExtensionHeader();
				BS.GetBits(32);

				header.UserDefinedBits = (int)BS.GetBits(8);
				header.nExtSSIndex = (int)BS.GetBits(2);
				header.bHeaderSizeType = (byte)BS.GetBits(1);

				header.nuBits4Header = 0;
				header.nuBits4ExSSFsize = 0;

				byte bMixMetadataEnbl = 0;
				int nuNumMixOutConfigs = 0;
				int[] nNumMixOutChBits = new int[0];
				int[] nNumMixOutCh = new int[0];

				// The size type sets the field widths: 0 gives an 8-bit header size and a 16-bit
				// frame size, 1 gives 12 and 20.
				if (header.bHeaderSizeType == 0)
				{
					header.nuBits4Header = 8;
					header.nuBits4ExSSFsize = 16;
				}
				else
				{
					header.nuBits4Header = 12;
					header.nuBits4ExSSFsize = 20;
				}

				header.nuExtSSHeaderSize = (int)BS.GetBits((byte)header.nuBits4Header);
				header.nuExtSSFsize = (int)BS.GetBits((byte)header.nuBits4ExSSFsize);

				header.bStaticFieldsPresent = (byte)BS.GetBits(1);

				header.nuNumAssets = 0;
				header.nuNumAudioPresent = 0;

				if (header.bStaticFieldsPresent != 0)
				{
					header.nuRefClockCode = (int)BS.GetBits(2);
					// A 3-bit code n means 512 * (n + 1) samples, so n = 3 gives 2048.
					header.nuExSSFrameDurationCode = (int)(512 * (BS.GetBits(3) + 1));

					header.bTimeStampFlag = (byte)BS.GetBits(1);
					if (header.bTimeStampFlag != 0)
					{
						header.nuTimeStamp = (Int64)BS.GetBits(32);
						header.nLSB = (int)BS.GetBits(4);

						// Joins the 32 high bits and the 4 low bits into a 36-bit value; for
						// example, 1 and nLSB 2 give 0x12.
						header.nuTimeStamp = (header.nuTimeStamp << 4) | (uint)header.nLSB;
					}

					// Both counts are stored minus one in 3 bits, so each ranges from 1 to 8.
					header.nuNumAudioPresent = (int)BS.GetBits(3) + 1;
					header.nuNumAssets = (int)BS.GetBits(3) + 1;

					int[] pActiveExSSMask = new int[header.nuNumAudioPresent];
					int[][] ActiveAssetMask = new int[header.nuNumAudioPresent][];
					// Each presentation has a mask of nExtSSIndex+1 bits, and each set bit is
					// followed by an 8-bit asset mask. These are read only to advance the reader.
					for (int ns = 0; ns < header.nuNumAudioPresent; ns++)
						pActiveExSSMask[ns] = (int)BS.GetBits((byte)(header.nExtSSIndex + 1));

					ActiveAssetMask = new int[header.nuNumAudioPresent][];
					for (int ns = 0; ns < header.nuNumAudioPresent; ns++)
					{
						ActiveAssetMask[ns] = new int[header.nExtSSIndex + 1];
						for (int na = 0; na < header.nExtSSIndex + 1; na++)
							if (((pActiveExSSMask[ns] >> na) & 1) == 1)
								ActiveAssetMask[ns][na] = (int)BS.GetBits(8);
							else
								ActiveAssetMask[ns][na] = 0;
					}

					bMixMetadataEnbl = (byte)BS.GetBits(1);
					if (bMixMetadataEnbl != 0)
					{
						BS.GetBits(2); // nuMixMetadataAdjLevel
						// The mask width is (n + 1) * 4, so 4, 8, 12 or 16 bits. The channel count
						// of each configuration later tells AssetDescriptor how many 6-bit fields
						// to skip.
						int nuBits4MixOutMask = (int)(BS.GetBits(2) + 1) << 2;
						nuNumMixOutConfigs = (int)BS.GetBits(2) + 1;

						nNumMixOutChBits = new int[nuNumMixOutConfigs];
						nNumMixOutCh = new int[nuNumMixOutConfigs];

						for (int ns = 0; ns < nuNumMixOutConfigs; ns++)
						{
							nNumMixOutChBits[ns] = (int)BS.GetBits((byte)nuBits4MixOutMask);
							nNumMixOutCh[ns] = CountMaskChannels(nNumMixOutChBits[ns]);
						}
					}
				}

				// Without static fields, nuNumAssets stays 0. Then no asset sizes or descriptors
				// are read, and the channel, mask, frequency and core extension values stay 0.
				int[] nuNumAssetsPerExSSInst = new int[header.nuNumAssets];

				for (int s = 0; s < header.nuNumAssets; s++)
					nuNumAssetsPerExSSInst[s] = (int)BS.GetBits((byte)(header.nuBits4ExSSFsize)) + 1;

				// Every descriptor writes the same out fields, so the last asset's values are the
				// ones kept.
				for (int s = 0; s < header.nuNumAssets; s++)
					AssetDescriptor(BS, header.bStaticFieldsPresent, bMixMetadataEnbl, nuNumMixOutConfigs, nNumMixOutCh,
						out header.numberOfChannels, out header.channelsMask, out header.freqIndex, out header.nuCoreExtensionMask);

				return header;
			}

			/// <summary>
			/// Reads one asset descriptor in bitstream order and returns its channel count, custom
			/// speaker mask, sample rate index and core extension mask. Every other field is read
			/// only to move past it, so dropping or reordering a read would misalign all later
			/// fields. Values that depend on absent static fields stay 0.
			/// </summary>
			private static void AssetDescriptor(BitStreamReader bitStream, byte bStaticFieldsPresent, byte bMixMetadataEnbl, int nuNumMixOutConfigs, int[] nNumMixOutCh,
										out int numberOfChannels, out int channelsMask, out int freqIndex, out int nuCoreExtensionMask)//LBR_EXSS.AssetDescriptor
			{
				nuCoreExtensionMask = 0;


				bitStream.GetBits(9);//nuAssetDescFsize
				bitStream.GetBits(3);//nuAssetIndex

				int numberOfChannels1 = 0;
				int channelsMask1 = 0;
				int freqIndex1 = 0;
				byte bSpkrRemapUsed = 0;

				if (bStaticFieldsPresent != 0)
				{

					if ((byte)bitStream.GetBits(1) != 0)//bAssetTypeDescrPresent
						bitStream.GetBits(4);//nuAssetType
					if ((byte)bitStream.GetBits(1) != 0)//bLanguageDescrPresent
						bitStream.GetBits(24);//LanguageDescriptor
					byte bInfoTextPresent = (byte)bitStream.GetBits(1);
					int nuInfoTextByteSize = 0;
					if (bInfoTextPresent != 0)
						nuInfoTextByteSize = (int)(bitStream.GetBits(10) + 1);
					if (bInfoTextPresent != 0)
						bitStream.GetBits((byte)(nuInfoTextByteSize * 8));//InfoText
					bitStream.GetBits(5);// nuBitResolution
					freqIndex1 = (int)bitStream.GetBits(4);
					// The channel count is stored minus one in 8 bits, so it ranges from 1 to 256.
					numberOfChannels1 = (int)bitStream.GetBits(8) + 1;
					if ((byte)bitStream.GetBits(1) != 0)//bSpkrActivityMaskPresent
					{
						bSpkrRemapUsed = 0;
						// The remap flag exists only with more than two channels, and the layout
						// bit only with more than six. bSpkrRemapUsed is kept because it decides
						// the 8-bit read further down.
						if (numberOfChannels1 > 2)
							bSpkrRemapUsed = (byte)bitStream.GetBits(1);
						if (numberOfChannels1 > 6)
							bitStream.GetBits(1);//StdSpkrLayoutMask
						byte bCustomLayoutMaskPresent = (byte)bitStream.GetBits(1);
						int nuCustomLayoutMaskBits = 0;
						if (bCustomLayoutMaskPresent != 0)
							nuCustomLayoutMaskBits = (int)(bitStream.GetBits(2) + 1) << 2;
						if (bCustomLayoutMaskPresent != 0)
							channelsMask1 = (int)bitStream.GetBits((byte)nuCustomLayoutMaskBits);
						bitStream.GetBits(3);// nuNumSpkrRemapSets
					}

				}

				numberOfChannels = numberOfChannels1;
				channelsMask = channelsMask1;
				freqIndex = freqIndex1;

				byte bReplacementSet = (byte)bitStream.GetBits(1);//ReplacementSetBit
				if (bReplacementSet != 0)
					bitStream.GetBits(8);//ReplacementSets


				if ((byte)bitStream.GetBits(1) != 0)//bDRCmetadataPresent
				{
					bitStream.GetBits(5);//NominalDialnormLevel
				}

				if (bReplacementSet != 0 && bSpkrRemapUsed != 0)
					bitStream.GetBits(8);

				byte bExtraDataPresent = 0;
				// Extra data can appear only when mix metadata is enabled. The per-channel loop
				// relies on nNumMixOutCh, which holds one entry per mix configuration.
				if (bMixMetadataEnbl != 0)
					bExtraDataPresent = (byte)bitStream.GetBits(1);
				if (bExtraDataPresent != 0)
				{
					bitStream.GetBits(1);//bMixMetadataPresent
					bitStream.GetBits(6);//nuMixMetadataAdjLevel
					byte nuMixOutChMask1 = (byte)bitStream.GetBits(2);
					if (nuMixOutChMask1 < 3)
						bitStream.GetBits(3);
					if ((int)nuMixOutChMask1 == 3)
						bitStream.GetBits(8);
					byte bMixOutMaskBitsPerChanPresent = (byte)bitStream.GetBits(1);
					for (int s1 = 0; s1 < nuNumMixOutConfigs; s1++)
						if (bMixOutMaskBitsPerChanPresent != 0)
						{
							for (int s2 = 0; s2 < nNumMixOutCh[s1]; s2++)
								bitStream.GetBits(6);
						}
						else
							bitStream.GetBits(6);
				}
				// Only coding mode 0 is followed by a 12-bit extension mask; any other mode leaves
				// nuCoreExtensionMask at 0.
				if ((byte)bitStream.GetBits(2) == 0)
				{
					nuCoreExtensionMask = (int)bitStream.GetBits(12); //ExtensionMask
				}

			}

			/// <summary>
			/// Walks the stream, writing one .mom record and one .momtxt line per core frame and
			/// per extension frame, then an End record. position holds the file offset of the
			/// current frame, and the reader is reset to it after each frame, so partial header
			/// reads never matter. An exception ends the walk, but the End record and duration are
			/// still written unless the callback aborts.
			/// </summary>
			public void Load(FileStream bsr, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName)
			{
				BitStreamReader buffer = new BitStreamReader(bsr);

				ulong PTS = 0;
				long position = 0;
				long autodetect = 0;
				long file_size = bsr.Length;

				// Looks up to 3000 bytes ahead for the STRMDATA tag, then skips the tag and the 8
				// bytes after it. Setting position to i + 16 matches the reader, because the
				// search skipped one byte per step.
				if (buffer.NextBits(40) == 0x4454534844) //DTSHD
				{
					int i;
					for (i = 0; (buffer.NextBits(64) != 0x5354524D44415441) && (i < 3000); i++) //STRMDATA
						buffer.SkipBytes(1);
					if (i == 3000)
						throw new Exception("Исходный файл не является потоком dts.");
					
					buffer.SkipBytes(16);
					position = i + 16;
				}

				try
				{
					if (!buffer.Eof)
						while (position + 1 < file_size)
						{
							// A 64-bit peek needs at least 8 remaining bytes.
							if (file_size - position >= 8)
								if (buffer.NextBits(64) == 0x4E4156492D54424C || buffer.NextBits(64) == 0x54494D45434F4445) //NAVI-TBL / TIMECODE
									break;

							DTSHeader dtsh = GetDTSInfo(buffer, FrameSize);
							// The first frame must have a full header, because it sets the size
							// step, the timing and the reference values for later checks. NBLKS
							// below 5 or an SFREQ outside the nine listed codes is fatal; other
							// unusual values only add warnings.
							if (!first_frame_data_set)
							{
								if (!dtsh.FTYPE)
									throw new Exception("Первый кадр потока dts - короткий.");
								dtsh.Clone(firstDTSHeader);
								FrameSize = firstDTSHeader.FSIZE;

								if (dtsh.NBLKS < 0x5)
									throw new IncorrectValueException("NBLKS", dtsh.NBLKS);
								if (dtsh.SFREQ != 0x1 && dtsh.SFREQ != 0x2 && dtsh.SFREQ != 0x3 && dtsh.SFREQ != 0x6 && dtsh.SFREQ != 0x7 && dtsh.SFREQ != 0x8 && dtsh.SFREQ != 0xB && dtsh.SFREQ != 0xC && dtsh.SFREQ != 0xD)
									throw new IncorrectValueException("SFREQ", dtsh.SFREQ);
								// The divisor is the sampling rate in Hz for the code. The
								// multiplier is samples per frame times 90000: NBLKS 15 means 16
								// blocks of 32 samples, or 512 samples.
								switch (firstDTSHeader.SFREQ)
								{
									case 0x1: FrameRateDivisor = 8000; break;
									case 0x2: FrameRateDivisor = 16000; break;
									case 0x3: FrameRateDivisor = 32000; break;
									case 0x6: FrameRateDivisor = 11025; break;
									case 0x7: FrameRateDivisor = 22050; break;
									case 0x8: FrameRateDivisor = 44100; break;
									case 0xB: FrameRateDivisor = 12000; break;
									case 0xC: FrameRateDivisor = 24000; break;
									case 0xD: FrameRateDivisor = 48000; break;
								}
								FrameRateMultiplier = 32 * (firstDTSHeader.NBLKS + 1) * 90000;


								if (firstDTSHeader.NBLKS != 15)
									ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.DTSOptions.FieldValueNotCoincideWithSpecification.duration_of_synchronized_frame, "NBLKS", firstDTSHeader.NBLKS));
								if (firstDTSHeader.SFREQ != 0xD)
									ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.DTSOptions.FieldValueNotCoincideWithSpecification.sampling_frequency, "SFREQ", firstDTSHeader.SFREQ));
								if (firstDTSHeader.RATE < 6 || firstDTSHeader.RATE > 24)
									ewl.Add(new FieldValueNotCoincideWithSpecificationRangeLogItem(options.DTSOptions.FieldValueNotCoincideWithSpecification.bitrate, "RATE", firstDTSHeader.RATE, 1, 6, 24));
								if (firstDTSHeader.AMODE != 0x0 && firstDTSHeader.AMODE != 0x2)
									if (firstDTSHeader.AMODE < 0x4 || firstDTSHeader.AMODE > 0x9)
										ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.DTSOptions.FieldValueNotCoincideWithSpecification.audio_channel_arrangement, "AMODE", firstDTSHeader.AMODE, 1, 0x0, 0x2, 0x4, 0x5, 0x6, 0x7, 0x8, 0x9));
								if (firstDTSHeader.LFF != 0x1 && firstDTSHeader.LFF != 0x2)
									ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.DTSOptions.FieldValueNotCoincideWithSpecification.low_frequency_effects_flag, "LFF", firstDTSHeader.LFF, 1, 0x1, 0x2));

								dtsh.Clone(prevDTSHeader);
							}
							else
							{
								if (dtsh.FTYPE)
								{
									// Only full headers are compared, each against the last full
									// header. The logged frame number is 1-based, so the third
									// frame reports 3.
									if (dtsh.NBLKS != prevDTSHeader.NBLKS)
										ewl.Add(new AudioHomogeneityErrorLogItem(options.DTSOptions.HomogeneityError.duration_of_synchronized_frame, "NBLKS", dtsh.NBLKS, (int)(autodetect + 1), prevDTSHeader.NBLKS));
									if (dtsh.SFREQ != prevDTSHeader.SFREQ)
										ewl.Add(new AudioHomogeneityErrorLogItem(options.DTSOptions.HomogeneityError.sampling_frequency, "SFREQ", dtsh.SFREQ, (int)(autodetect + 1), prevDTSHeader.SFREQ));
									if (dtsh.RATE != prevDTSHeader.RATE)
										ewl.Add(new AudioHomogeneityErrorLogItem(options.DTSOptions.HomogeneityError.bitrate, "RATE", dtsh.RATE, (int)(autodetect + 1), prevDTSHeader.RATE));
									if (dtsh.AMODE != prevDTSHeader.AMODE)
										ewl.Add(new AudioHomogeneityErrorLogItem(options.DTSOptions.HomogeneityError.audio_channel_arrangement, "AMODE", dtsh.AMODE, (int)(autodetect + 1), prevDTSHeader.AMODE));
									if (dtsh.LFF != prevDTSHeader.LFF)
										ewl.Add(new AudioHomogeneityErrorLogItem(options.DTSOptions.HomogeneityError.low_frequency_effects_flag, "LFF", dtsh.LFF, (int)(autodetect + 1), prevDTSHeader.LFF));
									if (dtsh.EXT_AUDIO != prevDTSHeader.EXT_AUDIO)
										ewl.Add(new AudioHomogeneityErrorLogItem(options.DTSOptions.HomogeneityError.extension_assignment, "EXT_AUDIO", dtsh.EXT_AUDIO, (int)(autodetect + 1), prevDTSHeader.EXT_AUDIO));

									dtsh.Clone(prevDTSHeader);
								}
							}

							// autodetect is the 0-based frame index, so the first frame gets PTS
							// 131070, and after the loop it equals the number of core frames.
							PTS = CalculateTS(autodetect++);

							if (dtsh.FTYPE)
								units_count++;
							parts_count++;

							if (mom != null)
							{
								// The 25-byte record holds a flag byte (0x10 for a full header, 0
								// for a short one), a zero byte, the size as a uint and the offset
								// as a long. Then come the PTS as a high byte plus its low 32
								// bits, the same value again as the DTS, and a zero byte.
								mom.Write((byte)(dtsh.FTYPE ? 0x10 : 0x00));
								mom.Write((byte)0x00);
								mom.Write(dtsh.FSIZE + 1u);
								mom.Write(position);
								mom.Write((byte)(PTS >> 32)); mom.Write((uint)PTS);
								mom.Write((byte)(PTS >> 32)); mom.Write((uint)PTS);
								mom.Write((byte)0x00);
							}

							if (momtxt != null)
							{
								momtxt.WriteLine((dtsh.FTYPE ? "Header   " : "Subheader") +
									(dtsh.FSIZE + 1).ToString().PadLeft(13) + " " +
									position.ToString().PadLeft(20) + " " +
									PTS.ToString().PadLeft(13) + " (" +
									PTS.ToString("0.00000") + ") " +
									PTS.ToString().PadLeft(13) + " (" +
									PTS.ToString("0.00000") + ")");
							}


							// Steps by FrameSize rather than this frame's FSIZE, so every core
							// frame is taken to be as long as the first, plus any padding absorbed
							// below.
							position = position + FrameSize + 1;

							// Only for the first frame, and only when it signals extension audio
							// with ID 0 or 3, the frame body is searched for the XCh channel
							// arrangement.
							if (!first_frame_data_set && firstDTSHeader.EXT_AUDIO)
							{
								if (firstDTSHeader.EXT_AUDIO_ID == 0 || firstDTSHeader.EXT_AUDIO_ID == 3)
								{
									buffer.SkipBytes(0);
									long buff = buffer.Position;

									// Walks byte by byte, with buff tracking the reader offset,
									// and stops 6 bytes before the frame end so the 46-bit peek
									// stays inside. At marker 0x5A5A5A5A, bits 32 to 41 plus one
									// must reach exactly from buff to the frame end. For example,
									// buff 900 with frame end 1006 needs the value 105. Bits 42 to
									// 45 then give the arrangement.
									while (buff < position - 6)
									{
										for (; (buff < position - 6) && (buffer.NextBits(32) != 0x5A5A5A5A); buff++)
											buffer.GetBits(8);

										if (buffer.NextBits(32) == 0x5A5A5A5A)
										{
											if (((long)((buffer.NextBits(42) & 0x3ff) + 1) + buff) == position)
											{
												firstDTSHeader.XChChannelArrangement = (byte)(buffer.NextBits(46) & 0xf);
												break;
											}
											buffer.GetBits(8);
											buff++;
										}
									}

								}
							}
							// Set only after the XCh search, because that search tests this flag
							// to run for the first frame alone.
							first_frame_data_set = true;

							buffer.Position = position;

							// Reports every 4096 frames and then replaces the list, so each
							// warning is delivered once. An abort here skips the End record and
							// leaves duration at zero.
							if (progress != null && (autodetect & 0xFFF) == 0)
							{
								bool abort;
								progress((int)(position >> 20), out abort, ewl);
								ewl = new ErrorWarningList();
								if (abort)
									return;
							}
							// Pumps the Windows Forms message loop, so a UI on the calling thread
							// stays responsive during a long scan.
							System.Windows.Forms.Application.DoEvents();

							if (buffer.Eof)
								break;
							// When neither sync word follows, the zero bytes are counted. If frame
							// plus zeros make a multiple of 1024 bytes, they are treated as
							// padding. For example, 1006 bytes plus 18 zeros make 1024, so
							// position skips the zeros and FrameSize becomes 1023 for later
							// frames.
							if (position + 4 < file_size && buffer.NextBits(32) != 0x7FFE8001 && buffer.NextBits(32) != 0x64582025)
							{
								int j = 0;
								for (; position + j + 1 < file_size && buffer.NextBits(8) == 0x00; j++)
									buffer.GetBits(8);
								if ((FrameSize + j + 1) % 1024 == 0)
								{
									position += j;
									FrameSize += (ushort)j;
								}
								buffer.Position = position;
							}

							// The extension record reuses the core frame's PTS and is flagged 0.
							if (buffer.NextBits(32) == 0x64582025)
							{
								DTSExtensionHeader ExtHeader = GetDTSExtensionHeader(buffer);
								buffer.Position = position + ExtHeader.nuExtSSHeaderSize + 1;
								ExtHeader.SyncWord = (uint)buffer.GetBits(32);

								if (!first_extension_data_set)
								{
									firstDTSExtensionHeader = new DTSExtensionHeader();
									ExtHeader.Clone(firstDTSExtensionHeader);
									first_extension_data_set = true;
								}

								parts_count++;

								if (mom != null)
								{
									mom.Write((byte)0x00);
									mom.Write((byte)0x00);
									mom.Write((uint)(ExtHeader.nuExtSSFsize + 1));
									mom.Write(position);
									mom.Write((byte)(PTS >> 32)); mom.Write((uint)PTS);
									mom.Write((byte)(PTS >> 32)); mom.Write((uint)PTS);
									mom.Write((byte)0x00);
								}


								if (momtxt != null)
								{
									momtxt.WriteLine("Subheader" +
										(ExtHeader.nuExtSSFsize + 1).ToString().PadLeft(13) + " " +
										position.ToString().PadLeft(20) + " " +
										PTS.ToString().PadLeft(13) + " (" +
										PTS.ToString("0.00000") + ") " +
										PTS.ToString().PadLeft(13) + " (" +
										PTS.ToString("0.00000") + ")");
								}

								position = position + ExtHeader.nuExtSSFsize + 1;
								buffer.Position = position;
							}
						}
				}
				catch (UeofException e)
				{
					ewl.Add(new ExceptionLogItem(false, e));
				}
				catch (Exception e)
				{
					ewl.Add(new ExceptionLogItem(true, e));
				}
				finally
				{
					bsr.Close();
				}

				// A final report with value 0 delivers the warnings gathered since the last
				// report.
				if (progress != null)
				{
					bool abort;
					progress(0, out abort, ewl);
					ewl = new ErrorWarningList();
					if (abort)
						return;
				}
				System.Windows.Forms.Application.DoEvents();


				PTS = CalculateTS(autodetect);

				// Removing the 131070 offset leaves 90 kHz ticks, and * 1000 / 9 turns them into
				// 100 ns TimeSpan ticks. For example, 960000 ticks become 106666666, about 10.67
				// s.
				duration = new TimeSpan((long)((PTS - 131070) * 1000) / 9);
				if (mom != null)
				{
					// Uses the same 25-byte layout: flag 0x20, a zero size, zero offset and zero
					// PTS, with the end time in the DTS slot.
					mom.Write((byte)0x20);
					mom.Write((byte)0x00);
					mom.Write(0u);
					mom.Write(0L);
					mom.Write((byte)0);
					mom.Write(0u);
					mom.Write((byte)(PTS >> 32)); mom.Write((uint)PTS);
					mom.Write((byte)0x00);
				}
				if (momtxt != null)
				{
					momtxt.WriteLine("End      " +
						0.ToString().PadLeft(13) + " " +
						0.ToString().PadLeft(20) + " " +
						0.ToString().PadLeft(13) + " (" +
						0.ToString("0.00000") + ") " +
						PTS.ToString().PadLeft(13) + " (" +
						PTS.ToString("0.00000") + ")");
				}
			}

		}
	}
}
