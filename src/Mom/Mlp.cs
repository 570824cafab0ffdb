/*
 * Builds timing maps for an MLP audio file that has a matching .ac3 file beside it, and merges
 * both into one map. CreateMaps maps the .ac3 file first through Ac3 with only the binary map
 * enabled. It then parses every MLP access unit with audio_sequence.Load into a temporary
 * ".mom.0200" map. CombineMlpAndAc3 merges the two maps by pts into the requested .mom and
 * .mom.txt outputs and deletes the temporary map. An optional .mes summary is written last.
 * Progress for all three phases goes through one callback on a scale of megabytes, so the phases
 * must run in this order for the reported values to keep rising.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using MESManager;
using Muxer;
using Muxer.Utils;
namespace Muxer.Mom
{
	/// <summary>
	/// Mlp takes a file name whose extension can be swapped for "ac3". Construction fails unless
	/// that companion file exists.
	/// </summary>
	public class Mlp : MediaFile
	{
		/// <summary>
		/// Stream opened read-only with shared read in the constructor. CreateMaps hands it to
		/// audio_sequence.Load, which closes it.
		/// </summary>
		protected FileStream InFile;
		/// <summary>
		/// Byte sizes of the two input files, recorded only to scale progress values: shifting
		/// right by 20 turns them into megabytes.
		/// </summary>
		protected long Ac3Length;
		protected long MlpLength;
		/// <summary>
		/// Set once the ac3 phase is done, so OnProgress stops treating its values as part of that
		/// phase and adds them after the ac3 size instead.
		/// </summary>
		private bool Ac3Finished;
		/// <summary>
		/// Each file is opened once just to read its length and is closed in a finally block. The
		/// MLP file is then reopened for the parse that follows.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Mlp(string FileName) : base(FileName)
		{
			// Both the constructor and CreateAc3Map need the companion file beside the MLP file,
			// with the same base name.
			string ac3FileName = Path.ChangeExtension(FileName, "ac3");
			if (File.Exists(ac3FileName))
			{
				FileStream fileStream = null;
				try
				{
					fileStream = new FileStream(FileName, FileMode.Open);
					this.MlpLength = fileStream.Length;
				}
				finally
				{
					fileStream.Close();
				}
				try
				{
					fileStream = new FileStream(ac3FileName, FileMode.Open);
					this.Ac3Length = fileStream.Length;
				}
				finally
				{
					fileStream.Close();
				}
			}
			else
			{
				throw new Exception(string.Format("Файл {0} не существует", ac3FileName));
			}
			// FileShare.Read lets the temporary-map writer and other readers open files alongside
			// this handle; this one stays open until the parse.
			this.InFile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
		}
		/// <summary>
		/// The scale is 1.8 times the combined input size in megabytes. For 100 MB of ac3 and 400
		/// MB of MLP that is 900 × 2^20 bytes shifted down, giving 900. Parsing covers the first
		/// 500, and the merge covers the remaining 400.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override int MaxProgress()
		{
			return (int)((this.Ac3Length + this.MlpLength) * 180L / 100L >> 20);
		}
		/// <summary>
		/// Turns phase-local progress into the shared scale. Before Ac3Finished is set, any value
		/// passes through unchanged, except that a value of 0 is reported as the full ac3 size.
		/// After it is set, the MLP parser's megabyte count is added to the ac3 size, so 30 MB into
		/// a 400 MB MLP file after 100 MB of ac3 reports 130.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnProgress(int value, out bool abort, ErrorWarningList ewl)
		{
			abort = false;
			if (this.progress != null)
			{
				this.progress((this.Ac3Finished ? (int)(this.Ac3Length >> 20) : 0) + ((!this.Ac3Finished && value == 0) ? (int)(this.Ac3Length >> 20) : value), out abort, ewl);
			}
		}
		/// <summary>
		/// Builds the ac3 map by running Ac3.CreateMaps with this object's OnProgress. The created
		/// Ac3 is handed back through the ref parameter so CreateMaps can later read its first
		/// header and duration for the .mes file.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CreateAc3Map(Options options, string mlp_file_name, ref Ac3 ac3, bool UseMESManager)
		{
			string ac3FileName = Path.ChangeExtension(mlp_file_name, "ac3");
			if (File.Exists(ac3FileName))
			{
				ac3 = new Ac3(ac3FileName);
				ac3.progress = new MediaFile.OnProgressDelegate(this.OnProgress);
				ac3.CreateMaps(options, UseMESManager, null);
				return;
			}
			throw new Exception(string.Format("Файл {0} не существует", ac3FileName));
		}
		/// <summary>
		/// Merges the ac3 map and the MLP temporary map (the file at Mom_) into one stream sorted
		/// by pts. Both inputs start with a 7-byte header followed by 25-byte records. Ac3 records
		/// are tagged with stream_id 1. units_count and blocks_count arrive holding the parser's
		/// totals and are overwritten (+=) while merging. The temporary MLP map is always deleted
		/// in the finally block, even on abort.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CombineMlpAndAc3(Options options, string MomFileNameBase, string Mom_, ref long units_count, ref long blocks_count, bool UseMESManager)
		{
			string baseName = this.FileName;
			if (UseMESManager)
			{
				string hashFileName = MESManager.MESManager.GetHashFileName(this.FileName);
				string hashDir = hashFileName.Substring(0, 2);
				Directory.CreateDirectory(MESManager.MESManager.TempDir + "\\" + hashDir);
				baseName = MESManager.MESManager.TempDir + "\\" + hashDir + "\\" + hashFileName;
			}
			// The merge covers the span between the parse-phase end (total megabytes) and
			// MaxProgress. With 500 MB of input, progressOffset is 500 and progressRange is 400.
			int progressRange = (int)(((this.Ac3Length + this.MlpLength) * 180L / 100L >> 20) - (this.Ac3Length + this.MlpLength >> 20));
			int progressOffset = (int)(this.Ac3Length + this.MlpLength >> 20);
			ErrorWarningList errorWarningList = new ErrorWarningList();
			// Path of the ac3 map. MomFileNameBase ends in a dot (Path.ChangeExtension with ""),
			// so this gives "name.mom0200"; with MESManager the path comes from GetMOMFileName for
			// "name.ac3".
			string ac3MomFileName = MomFileNameBase + "mom0200";
			if (UseMESManager)
			{
				ac3MomFileName = MESManager.MESManager.GetMOMFileName(MomFileNameBase + "ac3");
			}
			FileStream ac3MomStream = new FileStream(ac3MomFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			// Record count used only to scale merge progress: file length minus the 7-byte header,
			// divided by the 25-byte record size of MomItem.
			int ac3ItemCount = (int)(ac3MomStream.Length - 7L) / 25;
			int itemIndex = 0;
			// Both readers start past the 7-byte "mom0200" header. BinaryWriter.Write(char) with
			// its default UTF-8 encoding writes each of these ASCII letters as one byte.
			ac3MomStream.Seek(7L, SeekOrigin.Begin);
			BinaryReader ac3Reader = new BinaryReader(new BufferedStream(ac3MomStream, 65536));
			FileStream mlpMomStream = new FileStream(Mom_, FileMode.Open, FileAccess.Read, FileShare.Read);
			mlpMomStream.Seek(7L, SeekOrigin.Begin);
			BinaryReader mlpReader = new BinaryReader(new BufferedStream(mlpMomStream, 65536));
			FileStream momStream = null;
			BinaryWriter momWriter = null;
			FileStream momTxtStream = null;
			StreamWriter momTxtWriter = null;
			// Lets only one end-of-stream record through, so the merged map ends with a single
			// trailer.
			bool lastLineDropped = false;
			// Each output is created only when its option is on; the finally block closes the
			// writers under the same conditions.
			if (options.OutputFilesOptions.Mom)
			{
				momStream = new FileStream(baseName + ".mom", FileMode.Create, FileAccess.Write, FileShare.Read);
				momWriter = new BinaryWriter(new BufferedStream(momStream, 65536));
				momWriter.Write('m');
				momWriter.Write('o');
				momWriter.Write('m');
				momWriter.Write('0');
				momWriter.Write('2');
				momWriter.Write('0');
				momWriter.Write('0');
			}
			if (options.OutputFilesOptions.MomTxt)
			{
				momTxtStream = new FileStream(baseName + ".mom.txt", FileMode.Create, FileAccess.Write, FileShare.Read);
				momTxtWriter = new StreamWriter(new BufferedStream(momTxtStream, 65536));
				momTxtWriter.WriteLine("gop_start: 0 или 1 первого интервала потока; need_dts: содержится ли в потоке DTS; buffer_size: размер первого интервала потока; если буффер слишком мал, то в нём будет размер, считанный из заголовка потока; если буффер слишком велик, то в нём будет размер, заданный опцией buffer_size = <размер>; stream_order: порядковый номер потока (не входит в характеристики потока); offset: шлдвиг в байтах от начала файла, ts: значение PTS в мс; dts: значение DTS в мс");
			}
			try
			{
				// Stream ids are set on every ac3 record as it is read. MLP records keep the 0
				// that audio_sequence.Load wrote.
				Mlp.MomItem ac3Item = Mlp.MomItem.Read(ac3Reader);
				if (ac3Item != null)
				{
					ac3Item.stream_id = 1;
				}
				Mlp.MomItem mlpItem = Mlp.MomItem.Read(mlpReader);
				// Loop ends when MomItem.Read has returned null for both inputs.
				while (ac3Item != null || mlpItem != null)
				{
					// The first trailer seen at either head is discarded, which makes that stream
					// count as exhausted. The other stream's trailer is written later as the final
					// record.
					if (ac3Item != null && ac3Item.IsLastLine && !lastLineDropped)
					{
						ac3Item = null;
						lastLineDropped = true;
					}
					if (mlpItem != null && mlpItem.IsLastLine && !lastLineDropped)
					{
						mlpItem = null;
						lastLineDropped = true;
					}
					// Only MLP records are left, so they are copied as they are and keep their own
					// gop_start.
					if (ac3Item == null)
					{
						if (mlpItem.gop_start == 1)
						{
							blocks_count += 1L;
						}
						if (!mlpItem.IsLastLine)
						{
							units_count += 1L;
						}
						if (options.OutputFilesOptions.Mom)
						{
							mlpItem.Write(momWriter);
						}
						if (options.OutputFilesOptions.MomTxt)
						{
							mlpItem.WriteTxt(momTxtWriter);
						}
						mlpItem = Mlp.MomItem.Read(mlpReader);
					}
					else if (mlpItem == null)
					{
						if (ac3Item.gop_start == 1)
						{
							blocks_count += 1L;
						}
						if (!ac3Item.IsLastLine)
						{
							units_count += 1L;
						}
						if (options.OutputFilesOptions.Mom)
						{
							ac3Item.Write(momWriter);
						}
						if (options.OutputFilesOptions.MomTxt)
						{
							ac3Item.WriteTxt(momTxtWriter);
						}
						ac3Item = Mlp.MomItem.Read(ac3Reader);
						if (ac3Item != null)
						{
							ac3Item.stream_id = 1;
						}
						// Progress advances only with ac3 records, every 256th one. Example: with
						// 400 range, 500 offset, and record 1024 of 2048, it reports 700. The log
						// list is handed to the callback and replaced. Returning on abort still
						// runs the finally block.
						if (this.progress != null && (itemIndex & 255) == 0)
						{
							bool abort;
							this.progress(progressRange * itemIndex / ac3ItemCount + progressOffset, out abort, errorWarningList);
							errorWarningList = new ErrorWarningList();
							if (abort)
							{
								return;
							}
							Application.DoEvents();
						}
						itemIndex++;
					}
					else if (ac3Item.pts <= mlpItem.pts)
					{
						// While MLP records remain, an ac3 record keeps gop_start 1 only if the
						// pending MLP record starts a group as well. So blocks_count counts the
						// points where both streams start together.
						if (mlpItem.gop_start != 1)
						{
							ac3Item.gop_start = 0;
						}
						if (ac3Item.gop_start == 1)
						{
							blocks_count += 1L;
						}
						if (!ac3Item.IsLastLine)
						{
							units_count += 1L;
						}
						if (options.OutputFilesOptions.Mom)
						{
							ac3Item.Write(momWriter);
						}
						if (options.OutputFilesOptions.MomTxt)
						{
							ac3Item.WriteTxt(momTxtWriter);
						}
						ac3Item = Mlp.MomItem.Read(ac3Reader);
						if (ac3Item != null)
						{
							ac3Item.stream_id = 1;
						}
						if (this.progress != null && (itemIndex & 255) == 0)
						{
							bool abort;
							this.progress(progressRange * itemIndex / ac3ItemCount + progressOffset, out abort, errorWarningList);
							errorWarningList = new ErrorWarningList();
							if (abort)
							{
								return;
							}
							Application.DoEvents();
						}
						itemIndex++;
					}
					else
					{
						mlpItem.gop_start = 0;
						if (!mlpItem.IsLastLine)
						{
							units_count += 1L;
						}
						if (options.OutputFilesOptions.Mom)
						{
							mlpItem.Write(momWriter);
						}
						if (options.OutputFilesOptions.MomTxt)
						{
							mlpItem.WriteTxt(momTxtWriter);
						}
						mlpItem = Mlp.MomItem.Read(mlpReader);
					}
				}
			}
			finally
			{
				// Both inputs are closed before the temporary MLP map is deleted.
				ac3MomStream.Close();
				mlpMomStream.Close();
				File.Delete(Mom_);
				if (options.OutputFilesOptions.Mom)
				{
					momWriter.Close();
					momStream.Close();
				}
				if (options.OutputFilesOptions.MomTxt)
				{
					momTxtWriter.Close();
					momTxtStream.Close();
				}
			}
		}
		/// <summary>
		/// Runs the three phases in a fixed order: ac3 map, MLP parse into baseName + ".mom.0200",
		/// then merge, followed by the optional .mes file. With MESManager, outputs go under
		/// TempDir in a subfolder named after the first two characters of the hashed name, and
		/// MESManagerDir, when given, replaces TempDir first.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
		{
			string baseName = this.FileName;
			if (UseMESManager)
			{
				if (MESManagerDir != null)
				{
					MESManager.MESManager.TempDir = MESManagerDir;
				}
				string hashFileName = MESManager.MESManager.GetHashFileName(this.FileName);
				string hashDir = hashFileName.Substring(0, 2);
				Directory.CreateDirectory(MESManager.MESManager.TempDir + "\\" + hashDir);
				baseName = MESManager.MESManager.TempDir + "\\" + hashDir + "\\" + hashFileName;
			}
			Ac3 ac = null;
			bool mes = options.OutputFilesOptions.Mes;
			bool mom = options.OutputFilesOptions.Mom;
			bool momTxt = options.OutputFilesOptions.MomTxt;
			// The ac3 phase must produce only its binary map, because the merge reads it. The
			// caller's three output flags are saved here and restored right after.
			options.OutputFilesOptions.Mes = false;
			options.OutputFilesOptions.Mom = true;
			options.OutputFilesOptions.MomTxt = false;
			this.CreateAc3Map(options, this.FileName, ref ac, UseMESManager);
			// From here on OnProgress adds the ac3 size to every value.
			this.Ac3Finished = true;
			options.OutputFilesOptions.Mes = mes;
			options.OutputFilesOptions.Mom = mom;
			options.OutputFilesOptions.MomTxt = momTxt;
			Mlp.audio_sequence audio_sequence = new Mlp.audio_sequence();
			audio_sequence.progress = new Mlp.audio_sequence.OnProgressDelegate(this.OnProgress);
			audio_sequence.ac3 = ac;
			BinaryWriter momWriter = null;
			// The temporary map always gets the 7-byte header and records, whatever the output
			// options, since the merge needs it.
			FileStream fileStream = new FileStream(baseName + ".mom.0200", FileMode.Create, FileAccess.Write, FileShare.Read);
			momWriter = new BinaryWriter(new BufferedStream(fileStream, 65536));
			momWriter.Write('m');
			momWriter.Write('o');
			momWriter.Write('m');
			momWriter.Write('0');
			momWriter.Write('2');
			momWriter.Write('0');
			momWriter.Write('0');
			// Load closes InFile in its own finally block; the extra Close below is harmless on a
			// closed FileStream.
			audio_sequence.Load(this.InFile, momWriter, options, this.FileName);
			this.InFile.Close();
			momWriter.Close();
			fileStream.Close();
			// The counters are passed by ref so the merge can add the ac3 records to the totals
			// that the .mes file reports.
			this.CombineMlpAndAc3(options, Path.ChangeExtension(this.FileName, ""), baseName + ".mom.0200", ref audio_sequence.units_count, ref audio_sequence.blocks_count, UseMESManager);
			// The .mes file reads firstMLPHeader and the Ac3 object's first header, so it depends
			// on both earlier phases having parsed at least one header.
			if (options.OutputFilesOptions.Mes)
			{
				using (StreamWriter streamWriter = new StreamWriter(baseName + ".mom.0200.mes"))
				{
					streamWriter.WriteLine("[encode_info]");
					streamWriter.WriteLine("version=4.3");
					streamWriter.WriteLine("methane=Muxer version 1.1.0.0");
					streamWriter.WriteLine("format=mlp");
					streamWriter.WriteLine("masterAudio=yes");
					streamWriter.WriteLine("numberOfPackets=" + audio_sequence.blocks_count.ToString());
					streamWriter.WriteLine("numberOfUnits=" + audio_sequence.units_count.ToString());
					streamWriter.WriteLine("[header]");
					streamWriter.WriteLine("[primary audio header]");
					streamWriter.WriteLine("syncWord=" + ac.sequence.firstAC3Header.FsCode.ToString());
					streamWriter.WriteLine("crc2=" + ac.sequence.firstAC3Header.FrameSizeCode.ToString());
					streamWriter.WriteLine("frameSizeCode=" + (ac.sequence.firstAC3Header.FrameSizeCode >> 1).ToString());
					streamWriter.WriteLine("bsid=" + ac.sequence.firstAC3Header.BsId.ToString());
					streamWriter.WriteLine("bsmod=" + ac.sequence.firstAC3Header.BsMode.ToString());
					streamWriter.WriteLine("acmod=" + ac.sequence.firstAC3Header.AcMode.ToString());
					// The form chooses which format block is printed. Form A prints the
					// channel-type flags and decoder settings, form B the word lengths and second
					// sampling frequency.
					streamWriter.WriteLine("mlp_form=" + ((audio_sequence.firstMLPHeader.major_sync_info.mlp_form == Mlp.audio_sequence.MlpForm.FormA) ? "форма А" : "форма B"));
					if (audio_sequence.firstMLPHeader.major_sync_info.mlp_form == Mlp.audio_sequence.MlpForm.FormA)
					{
						streamWriter.WriteLine("audio_sampling_frequency=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency.ToString());
						streamWriter.WriteLine("_6ch_multi_channel_type=" + ((!audio_sequence.firstMLPHeader.major_sync_info.format_info_a._6ch_multi_channel_type) ? "Стандартный тип 5.1-канального звука" : "Альтернативный тип 5.1-канального звука"));
						streamWriter.WriteLine("_8ch_multi_channel_type=" + ((!audio_sequence.firstMLPHeader.major_sync_info.format_info_a._8ch_multi_channel_type) ? "Стандартный тип 7.1-канального звука" : "Альтернативный тип 7.1-канального звука"));
						streamWriter.WriteLine("_2ch_decoder_channel_modifier=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_a._2ch_decoder_channel_modifier.ToString());
						streamWriter.WriteLine("_6ch_decoder_channel_modifier=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_a._6ch_decoder_channel_modifier.ToString());
						streamWriter.WriteLine("_6ch_decoder_channel_assignment=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_a._6ch_decoder_channel_assignment.ToString());
						streamWriter.WriteLine("_8ch_decoder_channel_modifier=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_a._8ch_decoder_channel_modifier.ToString());
						streamWriter.WriteLine("_8ch_decoder_channel_assignment=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_a._8ch_decoder_channel_assignment.ToString());
					}
					else
					{
						streamWriter.WriteLine("quantization_word_length_1=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_b.quantization_word_length_1.ToString());
						streamWriter.WriteLine("quantization_word_length_2=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_b.quantization_word_length_2.ToString());
						streamWriter.WriteLine("audio_sampling_frequency_1=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1.ToString());
						streamWriter.WriteLine("audio_sampling_frequency_2=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_2.ToString());
						streamWriter.WriteLine("multi_channel_type=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_b.multi_channel_type.ToString());
						streamWriter.WriteLine("channel_assignment=" + audio_sequence.firstMLPHeader.major_sync_info.format_info_b.channel_assignment.ToString());
					}
					// Reports the longer of the two stream durations.
					streamWriter.WriteLine("maxRate=" + Muxer.Utils.TimeSpanConverter.ToString((audio_sequence.duration > ac.sequence.duration) ? audio_sequence.duration : ac.sequence.duration));
					streamWriter.WriteLine("loudness_correction_type=0");
					string fileName = Path.GetFileName(this.FileName);
					// Rebuilds the companion file name: ChangeExtension with "" leaves a trailing
					// dot, so "song.mlp" becomes "song.ac3".
					fileName = (Path.ChangeExtension(fileName, "") + "ac3");
					streamWriter.WriteLine("source_file=<none>" + fileName);
					streamWriter.Close();
				}
			}
		}
		/// <summary>
		/// Parses MLP access units and writes one map record per unit plus a trailer. It also holds
		/// the DTS state, the first and latest sync headers, and the unit and block counts read
		/// back by Mlp.
		/// </summary>
		private class audio_sequence
		{
			/// <summary>
			/// Messages gathered since the last progress report; the list is replaced after each
			/// callback.
			/// </summary>
			protected ErrorWarningList ewl;
			public Mlp.audio_sequence.OnProgressDelegate progress;
			public Ac3 ac3;
			public TimeSpan duration;
			public long units_count;
			public long blocks_count;
			/// <summary>
			/// Copy of the first unit's header; Load requires that unit to carry major_sync_info.
			/// </summary>
			public Mlp.audio_sequence.mlp_sync firstMLPHeader;
			/// <summary>
			/// Latest header that carried major_sync_info, which later sync units are compared
			/// against for consistency.
			/// </summary>
			public Mlp.audio_sequence.mlp_sync prevMLPHeader;
			public bool first_frame_data_set;
			private long FrameRateMultiplier;
			/// <summary>
			/// Sampling rate in Hz taken from the first sync header. It is 1 until then, and it is
			/// the divisor in every DTS step.
			/// </summary>
			private int FrameRateDivisor;
			private long first_frame_order_length;
			private bool firstAuMlp;
			/// <summary>
			/// Running DTS on the 90000-per-second scale that the 90000.0 factor gives. The
			/// companion field keeps the remainder numerator, so rounding error never builds up.
			/// </summary>
			private long curDtsMlp96kHz;
			private int curDtsMlp96kHzExt;
			/// <summary>
			/// 16-bit input_timing of the previous unit, used to compute the sample delta to the
			/// next one.
			/// </summary>
			private int PrevInputTiming;
			/// <summary>
			/// Pts rises 75 per access unit from a base of 131070; first_frame_order_length is 0
			/// unless assigned. Unit 2 gives 2 × 75 + 131070 = 131220.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private ulong CalculateTS(long frame_order)
			{
				return (ulong)((frame_order - this.first_frame_order_length) * 75L + 131070L);
			}
			/// <summary>
			/// The first unit sets DTS back from 131070 by its output-minus-input timing gap,
			/// converted to 90000-per-second units. Each later unit adds its input_timing delta
			/// converted the same way. Example: at 48000 Hz with a gap of 40, the first DTS is
			/// 131070 − 75 = 130995.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private ulong GetDtsMlp(Mlp.audio_sequence.mlp_sync au)
			{
				int inputTiming = au.input_timing;
				if (this.firstAuMlp)
				{
					// A gap of zero or less is replaced by an output_timing of 65536. This changes
					// the passed unit itself.
					if ((long)au.output_timing - inputTiming <= 0L)
					{
						au.output_timing = 65536u;
					}
					this.curDtsMlp96kHz = 131070L - (long)(90000.0 * ((long)au.output_timing - inputTiming) / this.FrameRateDivisor);
					this.curDtsMlp96kHzExt = 0;
					this.firstAuMlp = false;
				}
				else
				{
					int timing = inputTiming;
					// input_timing is a 16-bit counter, so a delta of zero or less is read as a
					// wrap. For example, 10 after 65530 becomes a delta of 16.
					if (timing - this.PrevInputTiming <= 0)
					{
						timing += 65536;
					}
					long increment = (long)(90000.0 * (timing - this.PrevInputTiming) / this.FrameRateDivisor);
					// The remainder is carried to the next unit. At 44100 Hz with a delta of 40,
					// 3600000 / 44100 gives 81 with a remainder of 27900. The next identical step
					// makes the remainder 55800, which reaches the divisor, so the step becomes 82
					// and 11700 stays in the remainder.
					this.curDtsMlp96kHzExt += (int)(90000.0 * (timing - this.PrevInputTiming) % this.FrameRateDivisor);
					if (this.curDtsMlp96kHzExt >= this.FrameRateDivisor)
					{
						increment += 1L;
						this.curDtsMlp96kHzExt -= this.FrameRateDivisor;
					}
					this.curDtsMlp96kHz += increment;
				}
				this.PrevInputTiming = inputTiming;
				return (ulong)this.curDtsMlp96kHz;
			}
			/// <summary>
			/// Walks the stream unit by unit. For each unit it parses the header, checks sync
			/// headers, computes pts and DTS, and writes one 25-byte record; a trailer record
			/// follows at the end. offset is the byte position in the file of the current unit, and
			/// the stream bsr is closed on every exit path.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Load(FileStream bsr, BinaryWriter mom, Options options, string FileName)
			{
				ulong dts = 0uL;
				ulong pts = 0uL;
				long offset = 0L;
				long frameIndex = 0L;
				long length = bsr.Length;
				try
				{
					BitStreamReader bitStreamReader = new BitStreamReader(bsr);
					long position = bitStreamReader.Position;
					// The loop stops when fewer than two bytes remain.
					while (offset + 1L < length)
					{
						Mlp.audio_sequence.mlp_sync mlp_sync = new Mlp.audio_sequence.mlp_sync(bitStreamReader);
						// A unit with a 16-byte prefix before its header is mapped from past that
						// prefix. Both offset here and position below move by 16.
						if (mlp_sync.timeStampPresent)
						{
							offset += 16L;
						}
						// The first unit decides the sampling rate behind DTS. If it has no major
						// sync, the throw below is caught, logged, and rethrown, because
						// firstMLPHeader is still null.
						if (!this.first_frame_data_set)
						{
							this.FrameRateMultiplier = 90000u * (mlp_sync.output_timing - mlp_sync.input_timing);
							if (mlp_sync.major_sync_info != null)
							{
								this.firstMLPHeader = mlp_sync.Clone();
								if (!this.firstMLPHeader.major_sync_info.variable_rate)
								{
									this.ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.bitrate_is_not_variable, "variable rate", 0, 1));
								}
								if (this.firstMLPHeader.major_sync_info.mlp_form == Mlp.audio_sequence.MlpForm.FormA)
								{
									// Codes 0, 1 and 2 are the only ones accepted silently. Codes
									// 8, 9 and 10 still map to a rate but log that only 0, 1 and 2
									// are expected, and any other code logs a fallback and uses
									// 48000.
									switch (this.firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency)
									{
									case 0:
										this.FrameRateDivisor = 48000;
										break;
									case 1:
										this.FrameRateDivisor = 96000;
										break;
									case 2:
										this.FrameRateDivisor = 192000;
										break;
									case 8:
										this.FrameRateDivisor = 44100;
										this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "audio_sampling_frequency", this.firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency, 1, new object[]
										{
											0,
											1,
											2
										}));
										break;
									case 9:
										this.FrameRateDivisor = 88200;
										this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "audio_sampling_frequency", this.firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency, 1, new object[]
										{
											0,
											1,
											2
										}));
										break;
									case 10:
										this.FrameRateDivisor = 176400;
										this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "audio_sampling_frequency", this.firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency, 1, new object[]
										{
											0,
											1,
											2
										}));
										break;
									default:
										this.FrameRateDivisor = 48000;
										this.ewl.Add(new IndefiniteValueForFieldLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "audio_sampling_frequency", 48000, 1, new NameValue[]
										{
											new NameValue("audio_sampling_frequency", this.firstMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency)
										}));
										break;
									}
								}
								else
								{
									switch (this.firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1)
									{
									case 0:
										this.FrameRateDivisor = 48000;
										break;
									case 1:
										this.FrameRateDivisor = 96000;
										break;
									case 2:
										this.FrameRateDivisor = 192000;
										break;
									case 8:
										this.FrameRateDivisor = 44100;
										this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "audio_sampling_frequency", this.firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1, 1, new object[]
										{
											0,
											1,
											2
										}));
										break;
									case 9:
										this.FrameRateDivisor = 88200;
										this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "audio_sampling_frequency", this.firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1, 1, new object[]
										{
											0,
											1,
											2
										}));
										break;
									case 10:
										this.FrameRateDivisor = 176400;
										this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "audio_sampling_frequency", this.firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1, 1, new object[]
										{
											0,
											1,
											2
										}));
										break;
									default:
										this.FrameRateDivisor = 48000;
										this.ewl.Add(new IndefiniteValueForFieldLogItem(options.MLPOptions.FieldValueNotCoincideWithSpecification.audio_sampling_frequency, "audio_sampling_frequency", 48000, 1, new NameValue[]
										{
											new NameValue("audio_sampling_frequency", this.firstMLPHeader.major_sync_info.format_info_b.audio_sampling_frequency_1)
										}));
										break;
									}
								}
								this.prevMLPHeader = mlp_sync.Clone();
								this.first_frame_data_set = true;
							}
							else
							{
								throw new NotExistValueException("только синхрокадры имеют major_sync_info");
							}
						}
						else if (mlp_sync.major_sync_info != null)
						{
							// Each later sync unit is compared with the previous sync unit, not
							// with the first. A change is reported once, at the unit number
							// (1-based) where it appears.
							if (mlp_sync.major_sync_info.mlp_form == Mlp.audio_sequence.MlpForm.FormA && mlp_sync.major_sync_info.format_info_a.audio_sampling_frequency != this.prevMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency)
							{
								this.ewl.Add(new AudioHomogeneityErrorLogItem(options.MLPOptions.HomogeneityError.audio_sampling_frequency, "audio_sampling_frequency", mlp_sync.major_sync_info.format_info_a.audio_sampling_frequency, (int)(frameIndex + 1L), this.prevMLPHeader.major_sync_info.format_info_a.audio_sampling_frequency));
							}
							if (mlp_sync.major_sync_info.variable_rate != this.prevMLPHeader.major_sync_info.variable_rate)
							{
								this.ewl.Add(new AudioHomogeneityErrorLogItem(options.MLPOptions.HomogeneityError.variable_rate, "variable rate", mlp_sync.major_sync_info.variable_rate, (int)(frameIndex + 1L), this.prevMLPHeader.major_sync_info.variable_rate));
							}
							if (mlp_sync.major_sync_info.substreams != this.prevMLPHeader.major_sync_info.substreams)
							{
								this.ewl.Add(new AudioHomogeneityErrorLogItem(options.MLPOptions.HomogeneityError.substreams, "substreams", mlp_sync.major_sync_info.substreams, (int)(frameIndex + 1L), this.prevMLPHeader.major_sync_info.substreams));
							}
							if (mlp_sync.major_sync_info.substream_info != this.prevMLPHeader.major_sync_info.substream_info)
							{
								this.ewl.Add(new AudioHomogeneityErrorLogItem(options.MLPOptions.HomogeneityError.substream_info, "substream_info", mlp_sync.major_sync_info.substream_info, (int)(frameIndex + 1L), this.prevMLPHeader.major_sync_info.substream_info));
							}
							this.prevMLPHeader = mlp_sync.Clone();
						}
						// frameIndex counts every unit, with or without a sync, and is incremented
						// here; the progress check below uses the new value.
						pts = this.CalculateTS(frameIndex++);
						dts = this.GetDtsMlp(mlp_sync);
						if (mom != null)
						{
							// Record layout, the same one MomItem.Read expects: flags with
							// gop_start in the high nibble (1 for a unit with a sync), then size
							// as 1+4 bytes, offset as 8, DTS as 1+4, pts as 1+4, and stream_id 0.
							// Size is access_unit_length × 2, since that length counts 16-bit
							// words.
							mom.Write((byte)(((mlp_sync.major_sync_info != null) ? 1 : 0) << 4));
							mom.Write((byte)0);
							mom.Write((uint)(mlp_sync.access_unit_length * 2));
							mom.Write(offset);
							mom.Write((byte)(dts >> 32));
							mom.Write((uint)dts);
							mom.Write((byte)(pts >> 32));
							mom.Write((uint)pts);
							mom.Write((byte)0);
						}
						if (mlp_sync.timeStampPresent)
						{
							position += 16L;
						}
						// Whatever the header parse consumed, these two skips together leave the
						// reader at position + access_unit_length × 2, the start of the next unit
						// or its prefix.
						bitStreamReader.SkipBytes(1L);
						bitStreamReader.SkipBytes(mlp_sync.access_unit_length * 2 - (bitStreamReader.Position - position));
						position = bitStreamReader.Position;
						offset += mlp_sync.access_unit_length * 2;
						// Reports every 4096 units, in megabytes of offset. Aborting returns
						// before the trailer is written.
						if (this.progress != null && (frameIndex & 4095L) == 0L)
						{
							bool abort;
							this.progress((int)(offset >> 20), out abort, this.ewl);
							this.ewl = new ErrorWarningList();
							if (abort)
							{
								return;
							}
							Application.DoEvents();
						}
					}
				}
				catch (UeofException ex)
				{
					// A UeofException is logged with false, and the trailer and duration are still
					// written for the units read so far.
					this.ewl.Add(new ExceptionLogItem(false, ex));
				}
				catch (Exception ex2)
				{
					this.ewl.Add(new ExceptionLogItem(true, ex2));
					// Without a first major sync there is nothing to describe, so the error ends
					// the analysis; the map writer is closed first.
					if (this.firstMLPHeader == null)
					{
						if (mom != null) mom.Close();
						throw;
					}
				}
				finally
				{
					// The caller's stream is closed here even when the exception is rethrown.
					bsr.Close();
				}
				if (this.progress != null)
				{
					bool abortAtEnd;
					this.progress((int)(offset >> 20), out abortAtEnd, this.ewl);
					this.ewl = new ErrorWarningList();
				}
				pts = this.CalculateTS(frameIndex);
				// (pts − 131070) × 1000 / 9 TimeSpan ticks equals the units divided by 90000
				// seconds. For example, 1200 units give 90000 and so one second.
				this.duration = new TimeSpan((long)((pts - 131070uL) * 1000uL) / 9L);
				if (mom != null)
				{
					// Trailer record: 32 puts gop_start 2 in the high nibble, which MomItem reads
					// as IsLastLine. Only the pts field is set, to the end time.
					mom.Write((byte)32);
					mom.Write((byte)0);
					mom.Write(0u);
					mom.Write(0L);
					mom.Write((byte)0);
					mom.Write(0u);
					mom.Write((byte)(pts >> 32));
					mom.Write((uint)pts);
					mom.Write((byte)0);
				}
			}
			/// <summary>
			/// DTS starts in first-unit mode, and the divisor stays 1 until the first sync header
			/// sets it.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public audio_sequence()
			{
				this.ewl = new ErrorWarningList();
				this.FrameRateMultiplier = 3600000L;
				this.FrameRateDivisor = 1;
				this.firstAuMlp = true;
			}
			/// <summary>
			/// Header of one access unit: a 4-bit check nibble, a 12-bit length in 16-bit words,
			/// and a 16-bit input timing. An optional major sync block and output timing follow.
			/// </summary>
			public class mlp_sync
			{
				public byte check_nibble;
				public short access_unit_length;
				public ushort input_timing;
				public Mlp.audio_sequence.major_sync_info major_sync_info;
				public uint output_timing;
				public bool timeStampPresent;
				[MethodImpl(MethodImplOptions.NoInlining)]
				public mlp_sync()
				{
					// 65536 means no output timing was read; 0 read from the stream is stored as
					// this too.
					this.output_timing = 65536u;
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public mlp_sync(BitStreamReader bar)
				{
					this.output_timing = 65536u;
					this.Load(bar);
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public void Load(BitStreamReader bar)
				{
					// Probes only when more than 24 bytes remain. A sync word 4 bytes in means the
					// header starts here; one 20 bytes in means a 16-byte prefix comes first and
					// is skipped. Otherwise the reader returns to its starting position.
					if (bar.Position + 16L + 8L < bar.Length)
					{
						bar.Position += 4L;
						if (bar.NextBits(32) == 4168249274u || bar.NextBits(32) == 4168249275u)
						{
							bar.Position -= 4L;
						}
						else
						{
							bar.Position += 16L;
							if (bar.NextBits(32) == 4168249274u || bar.NextBits(32) == 4168249275u)
							{
								this.timeStampPresent = true;
								bar.Position -= 4L;
							}
							else
							{
								bar.Position -= 20L;
							}
						}
					}
					this.check_nibble = (byte)bar.GetBits(4);
					this.access_unit_length = (short)bar.GetBits(12);
					this.input_timing = (ushort)bar.GetBits(16);
					// A major sync block is parsed only when one of the two format_sync values
					// follows the 4-byte header.
					if (bar.NextBits(32) == 4168249274u || bar.NextBits(32) == 4168249275u)
					{
						this.major_sync_info = new Mlp.audio_sequence.major_sync_info(bar);
					}
					if (this.major_sync_info == null)
					{
						return;
					}
					// A form B sync whose signature is not 46930 is not used. The reader moves
					// back 48 bytes, the three header fields are read again from there, and the
					// unit is treated as having no major sync or prefix.
					if (this.major_sync_info.format_info_b != null && this.major_sync_info.signature != 46930)
					{
						bar.Position -= 48L;
						this.timeStampPresent = false;
						this.check_nibble = (byte)bar.GetBits(4);
						this.access_unit_length = (short)bar.GetBits(12);
						this.input_timing = (ushort)bar.GetBits(16);
						this.major_sync_info = null;
						return;
					}
					// Each substream entry is 16 bits, with the top bit adding a further 16-bit
					// word, so 2 or 4 bytes per substream.
					for (int substream = 0; substream < this.major_sync_info.substreams; substream++)
					{
						bool extraWord = bar.GetBits(1) == 1u;
						bar.GetBits(15);
						if (extraWord)
						{
							bar.GetBits(16);
						}
					}
					// An output timing is read only when the next two bits are both set. The 16
					// bits after that hold it, and 0 becomes 65536.
					if (this.major_sync_info.substreams > 0 && bar.NextBits(2) == 3u)
					{
						bar.GetBits(2);
						bar.GetBits(14);
						this.output_timing = (ushort)bar.GetBits(16);
						if (this.output_timing == 0u)
						{
							this.output_timing = 65536u;
						}
					}
				}
				/// <summary>
				/// Deep copy, so stored headers do not share major_sync_info with units parsed
				/// later.
				/// </summary>
				[MethodImpl(MethodImplOptions.NoInlining)]
				public Mlp.audio_sequence.mlp_sync Clone()
				{
					Mlp.audio_sequence.mlp_sync result = new Mlp.audio_sequence.mlp_sync
					{
						check_nibble = this.check_nibble,
						access_unit_length = this.access_unit_length,
						input_timing = this.input_timing,
						output_timing = this.output_timing
					};
					if (this.major_sync_info != null)
					{
						result.major_sync_info = this.major_sync_info.Clone();
					}
					return result;
				}
			}
			/// <summary>
			/// Contents of a major sync block. Exactly one of format_info_a or format_info_b is
			/// set, matching mlp_form.
			/// </summary>
			public class major_sync_info
			{
				public uint format_sync;
				public Mlp.audio_sequence.MlpForm mlp_form;
				public Mlp.audio_sequence.form_a_format_info format_info_a;
				public Mlp.audio_sequence.form_b_format_info format_info_b;
				public ushort signature;
				public ushort flags;
				public bool variable_rate;
				public ushort peak_data_rate;
				public byte substreams;
				public byte substream_info;
				[MethodImpl(MethodImplOptions.NoInlining)]
				public major_sync_info()
				{
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public major_sync_info(BitStreamReader bar)
				{
					this.Load(bar);
				}
				/// <summary>
				/// The 32-bit format_sync selects form A or B; any other value throws
				/// IncorrectValueException. Fields common to both forms follow, then a
				/// form-specific stretch that is skipped, and a final 16 bits.
				/// </summary>
				[MethodImpl(MethodImplOptions.NoInlining)]
				public void Load(BitStreamReader bar)
				{
					this.format_sync = (uint)bar.GetBits(32);
					uint format_sync = this.format_sync;
					if (format_sync != 4168249274u)
					{
						if (format_sync != 4168249275u)
						{
							throw new IncorrectValueException("правильный format_sync - missing, либо MLP/TrueHD", "format_sync = 0x" + this.format_sync.ToString("X6"));
						}
						this.format_info_b = new Mlp.audio_sequence.form_b_format_info(bar);
						this.mlp_form = Mlp.audio_sequence.MlpForm.FormB;
					}
					else
					{
						this.format_info_a = new Mlp.audio_sequence.form_a_format_info(bar);
						this.mlp_form = Mlp.audio_sequence.MlpForm.FormA;
					}
					this.signature = (ushort)bar.GetBits(16);
					this.flags = (ushort)bar.GetBits(16);
					bar.GetBits(16);
					this.variable_rate = (bar.GetBits(1) == 1u);
					this.peak_data_rate = (ushort)bar.GetBits(15);
					this.substreams = (byte)bar.GetBits(4);
					bar.GetBits(4);
					this.substream_info = (byte)bar.GetBits(8);
					Mlp.audio_sequence.MlpForm mlp_form = this.mlp_form;
					if (mlp_form != Mlp.audio_sequence.MlpForm.FormA)
					{
						if (mlp_form == Mlp.audio_sequence.MlpForm.FormB)
						{
							bar.SkipBytes(8L);
						}
					}
					else
					{
						// Form A skips 7 bytes and 7 bits. If the next bit is set, a 4-bit count
						// follows and that many 16-bit words are skipped.
						bar.SkipBytes(7L);
						bar.GetBits(7);
						if (bar.GetBits(1) == 1u)
						{
							byte extraWords = (byte)bar.GetBits(4);
							for (int word = 0; word < extraWords; word++)
							{
								bar.GetBits(16);
							}
						}
					}
					bar.GetBits(16);
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public Mlp.audio_sequence.major_sync_info Clone()
				{
					Mlp.audio_sequence.major_sync_info result = new Mlp.audio_sequence.major_sync_info
					{
						format_sync = this.format_sync,
						mlp_form = this.mlp_form
					};
					if (this.format_info_a != null)
					{
						result.format_info_a = this.format_info_a.Clone();
					}
					if (this.format_info_b != null)
					{
						result.format_info_b = this.format_info_b.Clone();
					}
					result.signature = this.signature;
					result.flags = this.flags;
					result.variable_rate = this.variable_rate;
					result.peak_data_rate = this.peak_data_rate;
					result.substreams = this.substreams;
					result.substream_info = this.substream_info;
					return result;
				}
			}
			/// <summary>
			/// Form A format info: exactly 32 bits (4+1+1+2+2+2+5+2+13), with two reserved bits
			/// after the channel-type flags.
			/// </summary>
			public class form_a_format_info
			{
				public byte audio_sampling_frequency;
				public bool _6ch_multi_channel_type;
				public bool _8ch_multi_channel_type;
				public byte _2ch_decoder_channel_modifier;
				public byte _6ch_decoder_channel_modifier;
				public byte _6ch_decoder_channel_assignment;
				public byte _8ch_decoder_channel_modifier;
				public ushort _8ch_decoder_channel_assignment;
				[MethodImpl(MethodImplOptions.NoInlining)]
				public form_a_format_info()
				{
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public form_a_format_info(BitStreamReader bar)
				{
					this.Load(bar);
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public void Load(BitStreamReader bar)
				{
					this.audio_sampling_frequency = (byte)bar.GetBits(4);
					this._6ch_multi_channel_type = (bar.GetBits(1) == 1u);
					this._8ch_multi_channel_type = (bar.GetBits(1) == 1u);
					bar.GetBits(2);
					this._2ch_decoder_channel_modifier = (byte)bar.GetBits(2);
					this._6ch_decoder_channel_modifier = (byte)bar.GetBits(2);
					this._6ch_decoder_channel_assignment = (byte)bar.GetBits(5);
					this._8ch_decoder_channel_modifier = (byte)bar.GetBits(2);
					this._8ch_decoder_channel_assignment = (ushort)bar.GetBits(13);
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public Mlp.audio_sequence.form_a_format_info Clone()
				{
					Mlp.audio_sequence.form_a_format_info form_a_format_info = new Mlp.audio_sequence.form_a_format_info();
					form_a_format_info.audio_sampling_frequency = this.audio_sampling_frequency;
					form_a_format_info._6ch_multi_channel_type = this._6ch_multi_channel_type;
					form_a_format_info._8ch_multi_channel_type = this._8ch_multi_channel_type;
					form_a_format_info._2ch_decoder_channel_modifier = this._2ch_decoder_channel_modifier;
					form_a_format_info._6ch_decoder_channel_modifier = this._6ch_decoder_channel_modifier;
					form_a_format_info._6ch_decoder_channel_assignment = this._6ch_decoder_channel_assignment;
					form_a_format_info._8ch_decoder_channel_modifier = this._8ch_decoder_channel_modifier;
					form_a_format_info._8ch_decoder_channel_assignment = this._8ch_decoder_channel_assignment;
					return form_a_format_info;
				}
			}
			/// <summary>
			/// Form B format info: also exactly 32 bits, with 4 and 5 reserved bits in between.
			/// </summary>
			public class form_b_format_info
			{
				public byte quantization_word_length_1;
				public byte quantization_word_length_2;
				public byte audio_sampling_frequency_1;
				public byte audio_sampling_frequency_2;
				public byte multi_channel_type;
				public byte channel_assignment;
				[MethodImpl(MethodImplOptions.NoInlining)]
				public form_b_format_info()
				{
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public form_b_format_info(BitStreamReader bar)
				{
					this.Load(bar);
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public void Load(BitStreamReader bar)
				{
					this.quantization_word_length_1 = (byte)bar.GetBits(4);
					this.quantization_word_length_2 = (byte)bar.GetBits(4);
					this.audio_sampling_frequency_1 = (byte)bar.GetBits(4);
					this.audio_sampling_frequency_2 = (byte)bar.GetBits(4);
					bar.GetBits(4);
					this.multi_channel_type = (byte)bar.GetBits(4);
					bar.GetBits(5);
					this.channel_assignment = (byte)bar.GetBits(3);
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				public Mlp.audio_sequence.form_b_format_info Clone()
				{
					Mlp.audio_sequence.form_b_format_info form_b_format_info = new Mlp.audio_sequence.form_b_format_info();
					form_b_format_info.quantization_word_length_1 = this.quantization_word_length_1;
					form_b_format_info.quantization_word_length_2 = this.quantization_word_length_2;
					form_b_format_info.audio_sampling_frequency_1 = this.audio_sampling_frequency_1;
					form_b_format_info.audio_sampling_frequency_2 = this.audio_sampling_frequency_2;
					form_b_format_info.multi_channel_type = this.multi_channel_type;
					form_b_format_info.channel_assignment = this.channel_assignment;
					return form_b_format_info;
				}
			}
			public enum MlpForm
			{
				FormA,
				FormB
			}
			public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);
		}
		/// <summary>
		/// One 25-byte map record, used both to read the two input maps and to write the merged
		/// map.
		/// </summary>
		private class MomItem
		{
			public byte gop_start;
			public byte need_dts;
			public long size;
			public long offset;
			public long dts;
			public long pts;
			public byte stream_id;
			/// <summary>
			/// gop_start 2 marks the trailer that ends a map.
			/// </summary>
			public bool IsLastLine
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return this.gop_start == 2;
				}
			}
			/// <summary>
			/// Reads 40-bit size, DTS and pts as a high byte followed by a low 32-bit word. Any
			/// read failure, including end of stream, returns null, which the merge treats as that
			/// input being exhausted.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public static Mlp.MomItem Read(BinaryReader Reader)
			{
				try
				{
					Mlp.MomItem momItem = new Mlp.MomItem();
					byte flags = Reader.ReadByte();
					momItem.gop_start = (byte)(flags >> 4);
					momItem.need_dts = (byte)(flags & 15);
					momItem.size = (long)Reader.ReadByte() << 32 | Reader.ReadUInt32();
					momItem.offset = Reader.ReadInt64();
					momItem.dts = (long)Reader.ReadByte() << 32 | Reader.ReadUInt32();
					momItem.pts = (long)Reader.ReadByte() << 32 | Reader.ReadUInt32();
					momItem.stream_id = Reader.ReadByte();
					return momItem;
				}
				catch
				{
					return null;
				}
			}
			/// <summary>
			/// Writes the same 25-byte layout that Read parses; a null writer writes nothing.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Write(BinaryWriter writer)
			{
				if (writer != null)
				{
					writer.Write((byte)(this.gop_start << 4 | this.need_dts));
					writer.Write((byte)(this.size >> 32));
					writer.Write((uint)this.size);
					writer.Write(this.offset);
					writer.Write((byte)(this.dts >> 32));
					writer.Write((uint)this.dts);
					writer.Write((byte)(this.pts >> 32));
					writer.Write((uint)this.pts);
					writer.Write(this.stream_id);
				}
			}
			/// <summary>
			/// One tab-separated text line per record. DTS and pts appear twice each, padded
			/// decimal and then hex.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void WriteTxt(StreamWriter writer)
			{
				if (writer != null)
				{
					writer.WriteLine(string.Concat(new string[]
					{
						this.gop_start.ToString(),
						"\t",
						this.need_dts.ToString(),
						"\t",
						this.size.ToString().PadLeft(13),
						"\t",
						this.offset.ToString().PadLeft(20),
						"\t",
						this.dts.ToString().PadLeft(13),
						"\t",
						this.dts.ToString("X8"),
						"\t",
						this.pts.ToString().PadLeft(13),
						"\t",
						this.pts.ToString("X8"),
						"\t",
						this.stream_id.ToString()
					}));
				}
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			public MomItem()
			{
			}
		}
	}
}
