/*
 * Indexes an E-AC-3 elementary stream. Ec3.CreateMaps opens the output files, hands them to
 * audio_sequence.Load, then writes a .mes summary from the values Load left behind. Load walks the
 * input frame by frame and parses each frame's leading bytes with GetEC3Info. It checks the first
 * header against expected field values and each later header against the one before, and writes
 * one binary .mom record and one text line per frame. Timestamps come from the frame index on a 90
 * kHz clock, and a closing record carries the end time.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Muxer.Utils;

namespace Muxer.Mom
{
	/// <summary>
	/// Keeps the input open from construction until CreateMaps closes it, so an instance can map
	/// its file only once.
	/// </summary>
	public class Ec3 : MediaFile
	{
    	/// <summary>
    	/// Holds the state Load builds up: the first and previous headers, the timestamp divisor
    	/// chosen from the first frame, the unit count and the duration read back by CreateMaps.
    	/// </summary>
    	public class audio_sequence
    	{
    		/// <summary>
    		/// Raw header fields in bitstream order; FrameSize is the only derived value, the frame
    		/// length in bytes.
    		/// </summary>
    		public class EC3Header
    		{
    			public int syncword;
				public byte strmtyp;
				public byte substreamid;
				public int frmsiz;
				public int FrameSize;
				public byte fscod;
				/// <summary>
				/// Holds fscod2 when fscod is 3 and numblkscod otherwise; both share the same two
				/// bits.
				/// </summary>
				public byte fscod2_numblkscod;
				public byte acmod;
				public byte lfeon;
				public byte bsid;
				public byte dialnorm;
				public byte compre;

				/// <summary>
				/// Copies every field from this header into value instead of making a new object,
				/// so firstEC3Header and prevEC3Header are updated in place.
				/// </summary>
				public void Clone(EC3Header value)
				{
					value.syncword = syncword;
					value.strmtyp = strmtyp;
					value.substreamid = substreamid;
					value.frmsiz = frmsiz;
					value.FrameSize = FrameSize;
					value.fscod = fscod;
					value.fscod2_numblkscod = fscod2_numblkscod;
					value.acmod = acmod;
					value.lfeon = lfeon;
					value.bsid = bsid;
					value.dialnorm = dialnorm;
					value.compre = compre;
				}
    		}
    		/// <summary>
    		/// The callback gets progress in megabytes, must set abort, and takes the warnings
    		/// gathered since its last call.
    		/// </summary>
    		public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);

    		protected ErrorWarningList ewl;
    		public OnProgressDelegate progress;

			public TimeSpan duration;
			public long units_count;
			
			
			public EC3Header firstEC3Header;
			public EC3Header prevEC3Header;
			public bool first_frame_data_set;
			
			/// <summary>
			/// FrameRateMultiplier is 1536 samples times 90000 ticks per second; divided by the
			/// sample rate in FrameRateDivisor it gives one frame's length in 90 kHz ticks, e.g.
			/// 2880 at 48000. The divisor stays 1 until the first frame sets it.
			/// </summary>
			private long FrameRateMultiplier;
			private long FrameRateDivisor;private long first_frame_order_length;

			public audio_sequence()
			{
				ewl = new ErrorWarningList();
				firstEC3Header = new EC3Header();
				prevEC3Header = new EC3Header();
				FrameRateMultiplier = 138240000;
				FrameRateDivisor = 1;
			}

			/// <summary>
			/// Input length in whole megabytes, the same unit Load reports as offset &gt;&gt; 20.
			/// </summary>
			public static int MaxProgress(BitStreamReader bsr)
			{
				return (int)(bsr.Length >> 20);
			}
			
			/// <summary>
			/// Start time of a frame in 90 kHz ticks plus a fixed 131070 offset. At 48000 Hz frame
			/// 2 gives 2 * 138240000 / 48000 + 131070 = 136830. Multiplying before dividing means
			/// no rounding builds up across frames at 44100 Hz.
			/// </summary>
			private ulong CalculateTS(long frame_order)
			{
				return ((ulong)((frame_order - first_frame_order_length) * FrameRateMultiplier / (FrameRateDivisor) + 131070));
			}
			
			public static EC3Header GetEC3Info(byte[] Buffer)
			{
				EC3Header eH = new EC3Header();
				
    			BitArrayReader bar = new BitArrayReader(Buffer);
				
				// The 16-bit sync word must be 2935 (0x0B77); anything else throws, which Load's
				// catch logs and which ends the loop.
				eH.syncword = (int)bar.GetBits(16);
				if(eH.syncword != 2935)
				{
					throw new IncorrectValueException("Позиция 0-16", "Неверное значение " + eH.syncword.ToString("x"));
				}
				
				eH.strmtyp = (byte)bar.GetBits(2);
				eH.substreamid = (byte)bar.GetBits(3);
				eH.frmsiz = (int)bar.GetBits(11);
				// frmsiz counts 16-bit words minus one, so frmsiz 767 gives (767 + 1) * 2 = 1536
				// bytes.
				eH.FrameSize = (eH.frmsiz+1)*2;
				eH.fscod = (byte)bar.GetBits(2);
				eH.fscod2_numblkscod = (byte)bar.GetBits(2);
				
				// With fscod 3 the two bits are fscod2, and only values 0 to 2 map to a sample
				// rate in Load.
				if(eH.fscod == 3 && eH.fscod2_numblkscod > 2)
				{
					throw new IncorrectValueException("fscod2_numblkscod", (object)eH.fscod2_numblkscod);
				}
				
				// Together with the fields above these use 51 of the 80 bits in the buffer.
				eH.acmod = (byte)bar.GetBits(3);
				eH.lfeon = (byte)bar.GetBits(1);
				eH.bsid = (byte)bar.GetBits(5);
				eH.dialnorm = (byte)bar.GetBits(5);
				eH.compre = (byte)bar.GetBits(1);

				return eH;
			}

			
			public void Load(BufferedStream bsr, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName)
			{
				ulong TS = 0;
				long offset = 0;

				long frame_count = 0;
				long EOF_position = (long)bsr.Length;

				byte[] System_StreamID = new byte[10];
				byte[] buf = new byte[30000];

				try
				{
					// offset tracks the file position of the current frame by adding the bytes
					// each iteration consumes.
					while(offset+1 < EOF_position)
					{
						// Each frame starts with a 10-byte read that holds the header GetEC3Info
						// parses; a zero-byte read means end of input.
						if(bsr.Read(System_StreamID, 0, 10) == 0)
						{
							break;
						}
						
						// A block beginning 0x01 0x10 is skipped as 16 bytes, the 10 already read
						// plus 6 more, and the header is read again after it. At most one such
						// block is skipped per frame.
						if( System_StreamID[0] == 0x01 && System_StreamID[1] == 0x10)
						{
							offset += 16;
							bsr.Read(buf, 0, 6);
							bsr.Read(System_StreamID, 0, 10);							
						}

						EC3Header eH_new = GetEC3Info(System_StreamID);
						
						if(first_frame_data_set == false)
						{
							eH_new.Clone(firstEC3Header);
							// The first frame's sample rate fixes the timestamp step for the whole
							// stream; later rate changes are only reported.
							switch(firstEC3Header.fscod)
							{
								case(0):
									FrameRateDivisor = 48000;
									break;
								case(1):
									FrameRateDivisor = 44100;
									break;
								case(2):
									FrameRateDivisor = 32000;
									break;
								case(3):
									switch(firstEC3Header.fscod2_numblkscod)
									{
										case(0):
											FrameRateDivisor = 24000;
											break;
										case(1):
											FrameRateDivisor = 22050;
											break;
										case(2):
											FrameRateDivisor = 16000;
											break;
									}
									break;
							}
							
							// The first frame is checked against expected values; each mismatch is
							// logged with its setting from options and processing goes on.
							if(firstEC3Header.bsid != 16)
							{
								ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.EC3Options.FieldValueNotCoincideWithSpecification.bsid, "bsid", firstEC3Header.bsid));
							}
							
							if(firstEC3Header.fscod != 0)
							{
								ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.EC3Options.FieldValueNotCoincideWithSpecification.fscod, "fscod", firstEC3Header.fscod));
							}
							
							if(firstEC3Header.acmod == 0)
							{
								ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.EC3Options.FieldValueNotCoincideWithSpecification.acmod, "acmod", firstEC3Header.acmod));
							}

							// When fscod is not 3 the bits hold numblkscod, and any value but 3
							// (six blocks of 256 samples) is flagged; that is the block count the
							// 1536-sample step in FrameRateMultiplier matches.
							if(firstEC3Header.fscod != 3 && firstEC3Header.fscod2_numblkscod != 3)
							{
								ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.EC3Options.FieldValueNotCoincideWithSpecification.numblkscod, "numblkscod", firstEC3Header.fscod2_numblkscod));
							}

							if(firstEC3Header.strmtyp != 1)
							{
								ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.EC3Options.FieldValueNotCoincideWithSpecification.strmtyp, "strmtyp", firstEC3Header.strmtyp));
							}
							
							if(firstEC3Header.substreamid != 0)
							{
								ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.EC3Options.FieldValueNotCoincideWithSpecification.substreamid, "substreamid", firstEC3Header.substreamid));
							}
							
							eH_new.Clone(prevEC3Header);
							first_frame_data_set = true;
						}
						else
						{
							// frame_count + 1 is the 1-based number of the frame being checked,
							// since frame_count is incremented only after these checks.
							if(eH_new.bsid != prevEC3Header.bsid)
							{
								ewl.Add(new AudioHomogeneityErrorLogItem(options.EC3Options.HomogeneityError.bsid, "bsid", eH_new.bsid, (int)(frame_count+1), prevEC3Header.bsid));
							}
							
							if(eH_new.fscod != prevEC3Header.fscod)
							{
								ewl.Add(new AudioHomogeneityErrorLogItem(options.AC3Options.HomogeneityError.fscod, "fscod", eH_new.fscod, (int)(frame_count+1), prevEC3Header.fscod));
							}
							
							if(eH_new.acmod != prevEC3Header.acmod)
							{
								ewl.Add(new AudioHomogeneityErrorLogItem(options.EC3Options.HomogeneityError.acmod, "acmod", eH_new.acmod, (int)(frame_count+1), prevEC3Header.acmod));
							}

							// numblkscod is compared only when fscod is 3, where the bits carry
							// fscod2.
							if(eH_new.fscod == 3 && eH_new.fscod2_numblkscod != prevEC3Header.fscod2_numblkscod)
							{
								ewl.Add(new AudioHomogeneityErrorLogItem(options.EC3Options.HomogeneityError.numblkscod, "numblkscod", eH_new.fscod2_numblkscod, (int)(frame_count+1), prevEC3Header.fscod2_numblkscod));
							}
							
							if(eH_new.strmtyp != prevEC3Header.strmtyp)
							{
								ewl.Add(new AudioHomogeneityErrorLogItem(options.EC3Options.HomogeneityError.strmtyp, "strmtyp", eH_new.strmtyp, (int)(frame_count+1), prevEC3Header.strmtyp));
							}
							
							if(eH_new.substreamid != prevEC3Header.substreamid)
							{
								ewl.Add(new AudioHomogeneityErrorLogItem(options.EC3Options.HomogeneityError.substreamid, "substreamid", eH_new.substreamid, (int)(frame_count+1), prevEC3Header.substreamid));
							}
							
							// Comparing with the previous header rather than the first reports a
							// lasting change once, at the frame where it starts.
							eH_new.Clone(prevEC3Header);
						}
						
						// Post-increment: the timestamp is the current frame's, and frame_count
						// then counts frames done.
						TS = CalculateTS(frame_count++);

						units_count++;
						
						if(mom != null)
						{
							// Each record is 25 bytes: type, stream id, size, 8-byte offset, start
							// and end TS each as a high byte plus low 32 bits, and a zero byte.
							// Start and end TS are the same value here.
							mom.Write((byte)((0<<5)|(4<<2)|(0<<0))); //16, обычный ед.потока
							mom.Write((byte)0); //4-битный StreamID, всегда 0
							mom.Write((uint)eH_new.FrameSize);
							mom.Write(offset);
							mom.Write((byte)(TS>>32));
							mom.Write((uint)TS);
							mom.Write((byte)(TS>>32));
							mom.Write((uint)TS);
							mom.Write((byte)0);
						}
						
						if(momtxt != null)
						{							
							// The text line mirrors the binary record; TS * 1000 / 9 turns 90 kHz
							// ticks into 100-nanosecond TimeSpan ticks.
							momtxt.WriteLine("16," + eH_new.FrameSize.ToString().PadLeft(13) + "," + offset.ToString().PadLeft(20) + ","
							                + TS.ToString().PadLeft(13) + "," + new TimeSpan((long)TS*1000/9).ToString("hh\\:mm\\:ss\\.fff") + "," +
							                TS.ToString().PadLeft(13) + "," + new TimeSpan((long)TS*1000/9).ToString("hh\\:mm\\:ss\\.fff")
							                + ",0");
						}

						// Skips the rest of the frame so the next read lands on the next header;
						// buf holds 30000 bytes, above the 4096-byte largest frame an 11-bit
						// frmsiz allows.
						bsr.Read(buf, 0, eH_new.FrameSize - 10);

						offset += eH_new.FrameSize;
						
						// Reports every 4096 frames; the callback takes the current warning list
						// and a new one is started, so no warning is passed twice. Returning on
						// abort skips the closing record and leaves duration at zero.
						if(progress != null && (frame_count & 0xFFF) == 0)
						{
							bool abort;
							progress((int)(offset>>20), out abort, ewl);
							ewl = new ErrorWarningList();
							if(abort)
							{
								return;
							}
						}
						
						// Lets queued window messages run between frames.
						Application.DoEvents();
					}
				}
				catch(UeofException uex)
				{
					// UeofException is logged with false and any other exception with true;
					// records already written stay and the closing record below is still written.
					ewl.Add(new ExceptionLogItem(false, uex));
				}
				catch(Exception ex)
				{
					ewl.Add(new ExceptionLogItem(true, ex));
				}
				finally
				{
					// Closes the input on every exit path, abort included; CreateMaps closes it
					// again afterwards.
					bsr.Close();
				}

				// A final report with value 0 hands over the warnings gathered since the last
				// periodic call.
				if(progress != null)
				{
					bool abort;
					progress(0, out abort, ewl);
					ewl = new ErrorWarningList();
					if(abort)
					{
						return;
					}
				}
				Application.DoEvents();

				// frame_count now equals the number of frames, so this is the end time of the last
				// frame. Removing the offset gives the length, e.g. 1000 frames at 48000 Hz give
				// 2880000 ticks, 32 seconds.
				TS = CalculateTS(frame_count);
                duration = new TimeSpan((long)((TS-131070)*1000)/9);

				if(mom != null)
				{
					// Same 25-byte layout with zero size, offset and start, and the stream's end
					// time.
					mom.Write((byte)((1<<5)|(0<<2)|(0<<0))); //32, ед.потока конца потока
					mom.Write((byte)0); //4-битный StreamID, всегда 0
					mom.Write((uint)0); //FrameSize
					mom.Write((long)0); //Offset
					mom.Write((byte)0); //0..5-порядок ед.потока в сущности, 6..7-зарезервировано
					mom.Write((uint)0); //1..31-стартовый TS, 32 - зарезервировано
					mom.Write((byte)(TS>>32)); 
					mom.Write((uint)TS);
					mom.Write((byte)0);
				}
				
				if(momtxt != null)
				{
					momtxt.WriteLine("32," + (0).ToString().PadLeft(13) + "," + (0).ToString().PadLeft(20) + "," +
					                (0).ToString().PadLeft(13) + "," + TimeSpan.Zero.ToString("hh\\:mm\\:ss\\.fff") + "," +
					                TS.ToString().PadLeft(13) + "," + new TimeSpan((long)TS*1000/9).ToString("hh\\:mm\\:ss\\.fff")
					                + ",0");
				}
			}
    	}
    	
    	protected BufferedStream InFile;

		public Ec3(string FileName): base(FileName)
		{
  			// 64 KB buffer; FileShare.Read lets other readers open the file meanwhile.
  			InFile = new BufferedStream(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read), 65536);
		}
		
		public override int MaxProgress()
		{
			return (int)(InFile.Length >> 20);
		}
		
		/// <summary>
		/// Forwards Load's reports to the progress delegate this object holds, and reports no abort
		/// when none is set.
		/// </summary>
		private void OnProgress(int value, out bool abort, ErrorWarningList ewl)
		{
			abort = false;
			if(progress != null)
			{
				progress(value, out abort, ewl);
			}
		}
    	
    	public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
		{
    		string MesMom_FileName = FileName;

    		// With MESManager the outputs go under TempDir in a folder named after the first two
    		// characters of a hash of the input name, with the hash as base name; otherwise they
    		// sit next to the input.
    		if(UseMESManager)
			{
	    		if(MESManagerDir != null)
    			{
    				MESManager.MESManager.TempDir = MESManagerDir;
    			}
    		
	    		string hashstr = MESManager.MESManager.GetHashFileName(FileName);
    			string dirname = hashstr.Substring(0, 2);
	    		System.IO.Directory.CreateDirectory(MESManager.MESManager.TempDir + @"\" + dirname);
    			MesMom_FileName = MESManager.MESManager.TempDir + @"\" + dirname + @"\" + hashstr;
			}

 			audio_sequence aseq = new audio_sequence();
    		aseq.progress = OnProgress;
    		FileStream momfile = null;
    		BinaryWriter mom = null;
    		
    		FileStream mom_txt_file = null;
    		StreamWriter mom_txt = null;
			
			// The .mom file starts with a seven-character signature written as single chars,
			// before any record from Load.
			if(options.OutputFilesOptions.Mom)
			{
 				momfile = new FileStream(MesMom_FileName + ".mom", FileMode.Create, FileAccess.Write, FileShare.Read);
    			mom = new BinaryWriter(new BufferedStream(momfile, 65536));
    			mom.Write('m');
    			mom.Write('o');
    			mom.Write('m');
    			mom.Write('0');
    			mom.Write('2');
    			mom.Write('0');
    			mom.Write('0');
			}
			if(options.OutputFilesOptions.MomTxt)
			{
    			mom_txt_file = new FileStream(MesMom_FileName + ".txt", FileMode.Create, FileAccess.Write, FileShare.Read);
    			mom_txt = new StreamWriter(new BufferedStream(mom_txt_file, 65536)); 
    			mom_txt.WriteLine("SeqType" +"," + "FrameSize" + "," + "Offset".PadLeft(20) + "," + "StartTS" + "," + "StartTC" + "," + "EndTS".PadLeft(13) + "," + "EndTC".PadLeft(11) + "," + "CRC");
			}

			// Load closes InFile itself; the outputs are closed here only after Load returns,
			// aborted runs included.
			aseq.Load(InFile, mom, mom_txt, options, FileName);
    		InFile.Close();
    		
			if(options.OutputFilesOptions.Mom)
			{
    			mom.Close();
    			momfile.Close();
			}
			
			if(options.OutputFilesOptions.MomTxt)
			{
    			mom_txt.Close();
    			mom_txt_file.Close();
			}
			
			// Written from the fields Load left on aseq, so it reflects the first header and,
			// after an abort, the count so far with zero duration.
			if(options.OutputFilesOptions.Mes)
			{
	    		using (StreamWriter sw_mes = new System.IO.StreamWriter(MesMom_FileName + ".mes"))
    			{
    				sw_mes.WriteLine("Head");
    				sw_mes.WriteLine("\tVersion: 2");
    				sw_mes.WriteLine("\tType: AC3");
    				sw_mes.WriteLine("\tCodec: AC3");
    				sw_mes.WriteLine("\tMedia: Audio");
    				sw_mes.WriteLine("\tSeqCount: " + aseq.units_count.ToString());
    				sw_mes.WriteLine("\tInitialSeqCount: " + aseq.units_count.ToString());
    				sw_mes.WriteLine("\tCRCPresent: 0");
    				sw_mes.WriteLine("\tTCPresent: 0");
    				sw_mes.WriteLine("\tFS: " + aseq.firstEC3Header.fscod.ToString());
    				sw_mes.WriteLine("\tFrameSize: " + aseq.firstEC3Header.frmsiz.ToString());
    				sw_mes.WriteLine("\tFrameSizeMax: " + aseq.firstEC3Header.FrameSize.ToString());
    				sw_mes.WriteLine("\tbsid: " + aseq.firstEC3Header.bsid.ToString());
    				sw_mes.WriteLine("\tacmod: " + aseq.firstEC3Header.acmod.ToString());
    				sw_mes.WriteLine("\tLength: " + Muxer.Utils.TimeSpanConverter.ToString(aseq.duration));
    				sw_mes.WriteLine("\tEditUnitDataSetPresent: 0");
    				sw_mes.WriteLine("\tFS: " + aseq.firstEC3Header.fscod.ToString());

    				sw_mes.Close();
    			}
			}
		}
	}
}
