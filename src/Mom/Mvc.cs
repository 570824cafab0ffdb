/*
 * Scans an H.264 MVC elementary stream and writes index and description files for it.
 * Mvc.CreateMaps opens the requested outputs and hands them to video_sequence.Load. Load pulls one
 * GOP at a time from GOPsMaker, which splits the input into frames at a fixed five-byte marker,
 * cuts each frame into nal_unit objects and parses parameter sets, slice headers and SEI into
 * frame_info records. Load checks the first GOP's sequence parameters, compares each later GOP
 * with the one before it, and writes a 25-byte .raw.mom record, a .mom.txt line and a log line per
 * frame, with decode and presentation times counted in field steps. After Load returns, CreateMaps
 * writes the .mes summary from the fields Load filled in, and deletes every output if the progress
 * callback asked to abort.
 */
namespace Muxer.Mom
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Runtime.CompilerServices;
  using System.Windows.Forms;

  /// <summary>
  /// Handles one input file. The constructor opens InFile, MaxProgress sizes the progress range
  /// from it, and CreateMaps consumes and closes it, so an instance serves one CreateMaps call.
  /// </summary>
  public class Mvc : MediaFile
  {
    /// <summary>
    /// Set from the callback's abort answer in OnProgress. CreateMaps checks it after writing, to
    /// delete every output it may have created.
    /// </summary>
    public bool WasAbort;
    /// <summary>
    /// Read in order by GOPsMaker. Its Position in MiB is what progress reports, and its Length in
    /// MiB is what MaxProgress returns.
    /// </summary>
    protected BufferedStream InFile;

    /// <summary>
    /// Builds the output base name, opens the requested writers, runs the parse, closes the
    /// writers, then writes .mes. A writer whose option is off is passed to Load as null, and Load
    /// checks for null before each write.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
    {
      // Output base name: the input path itself, unless MESManager relocates it below.
      string fileName = FileName;
      video_sequence video_sequence = new video_sequence();
      // Progress from the parser goes through OnProgress, so the abort answer is kept in WasAbort.
      video_sequence.progress = new video_sequence.OnProgressDelegate(this.OnProgress);
      FileStream output = null;
      BinaryWriter mom = null;
      FileStream file = null;
      StreamWriter streamWriter = null;
      SpiReader spi = null;
      if (UseMESManager)
      {
        // A null MESManagerDir keeps whatever TempDir was already set.
        if (MESManagerDir != null)
          MESManager.MESManager.TempDir = MESManagerDir;
        string hashFileName = MESManager.MESManager.GetHashFileName(this.FileName);
        // The first two characters of the name from GetHashFileName pick a subdirectory, and the
        // outputs take the full name there. For example, a name beginning "ab" lands in
        // TempDir\ab\.
        string str = hashFileName.Substring(0, 2);
        Directory.CreateDirectory(MESManager.MESManager.TempDir + "\\" + str);
        fileName = MESManager.MESManager.TempDir + "\\" + str + "\\" + hashFileName;
      }
      if (options.OutputFilesOptions.Mom)
      {
        // FileMode.Create truncates an existing file. FileShare.Read lets others read the file
        // while it is written.
        output = new FileStream(fileName + ".raw.mom", FileMode.Create, FileAccess.Write, FileShare.Read);
        mom = new BinaryWriter((Stream) new BufferedStream((Stream) output, 65536));
        // BinaryWriter writes each ASCII char as one byte, so the header is the seven bytes m o m
        // 0 2 0 0. Load appends 25-byte frame records and a closing end record after it.
        mom.Write('m');
        mom.Write('o');
        mom.Write('m');
        mom.Write('0');
        mom.Write('2');
        mom.Write('0');
        mom.Write('0');
      }
      if (options.OutputFilesOptions.MomTxt)
      {
        file = new FileStream(fileName + ".mom.txt", FileMode.Create, FileAccess.Write, FileShare.Read);
        streamWriter = new StreamWriter((Stream) new BufferedStream((Stream) file, 65536));
        // Column header for the per-frame lines Load writes.
        streamWriter.WriteLine("   NAL   NAL.T    NALSize         NALOffset  PTSms   PTS       DTSms   DTS       RAP");
      }
      // When spi is null, Load skips the index jumps at stream boundaries and the final count
      // check.
      spi = SpiReader.TestSpiExistAndLoadIfIs(this.FileName);
      // Load gets the original FileName, not the relocated one. Its .Mvc.log therefore lands next
      // to the input, while the other outputs follow fileName. Load also closes InFile in its
      // finally block.
      video_sequence.Load(this.InFile, mom, streamWriter, options, this.FileName, spi);
      // Already closed by Load; closing a disposed stream again does nothing.
      this.InFile.Close();
      if (options.OutputFilesOptions.Mom)
      {
        // Closing mom flushes the buffered records and closes the chain down to output.
        mom.Close();
        output.Close();
      }
      if (options.OutputFilesOptions.MomTxt)
      {
        streamWriter.Close();
        file.Close();
      }
      // The .mes file is written even after an abort; the WasAbort block below then deletes it.
      if (options.OutputFilesOptions.Mes)
      {
        using (StreamWriter mesWriter = new StreamWriter(fileName + ".mes"))
        {
          mesWriter.WriteLine("H.264 MVC");
          mesWriter.WriteLine("[Muxer.mvc]");
          // WriteLine of a null string writes an empty line.
          mesWriter.WriteLine((string) null);
          // 0 when there is no spi, otherwise the numeric value of spi.Type.
          mesWriter.WriteLine("spiType=" + (spi == null ? "0" : ((int) spi.Type).ToString()));
          mesWriter.WriteLine("canBePrimary=" + (video_sequence.can_be_primary ? "1" : "0"));
          mesWriter.WriteLine("canBeSecondary=" + (video_sequence.can_be_secondary ? "1" : "0"));
          mesWriter.WriteLine("GOP=" + video_sequence.GOP_count.ToString());
          mesWriter.WriteLine("units=" + video_sequence.units_count.ToString());
          mesWriter.WriteLine("videoFormat=" + video_sequence.video_format.ToString());
          mesWriter.WriteLine("frameRate=" + video_sequence.frame_rate.ToString());
          mesWriter.WriteLine("aspectRatio=" + video_sequence.aspect_ration.ToString());
          mesWriter.WriteLine("videoFormatCorrect=" + (video_sequence.video_format_correct ? "1" : "0"));
          mesWriter.WriteLine("frameRateCorrect=" + (video_sequence.frame_rate_correct ? "1" : "0"));
          mesWriter.WriteLine("aspectRatioCorrect=" + (video_sequence.aspect_ration_correct ? "1" : "0"));
          mesWriter.WriteLine("width=" + video_sequence.width.ToString());
          mesWriter.WriteLine("height=" + video_sequence.height.ToString());
          mesWriter.WriteLine("progressive=" + (video_sequence.progressive ? "1" : "0"));
          // A duration over 19 hours, or of a day or more, is replaced by an estimate from
          // units_count and the nominal rate for frame_rate. For example, 172800 units at
          // frame_rate 3 gives 172800 / 25.0 = 6912 s. Times 90000 this is 622080000, and
          // (622080000 - 131070) * 1000 / 9 = 69105436666 ticks, about 1 h 55 min.
          if (video_sequence.duration.Hours > 19 || video_sequence.duration.Days > 0)
          {
            // Any exception, such as a frame_rate outside the table, keeps the duration Load
            // computed.
            try
            {
              // Indexed by the frame_rate code, 0 to 8.
              double[] frameRates = new double[9]
              {
                23.0,
                23.976,
                24.0,
                25.0,
                29.97,
                30.0,
                50.0,
                59.94,
                60.0
              };
              // Only the division is cast to long, so fractional seconds are dropped before the
              // multiplication by 90000.
              long ticks = (long) ((double) video_sequence.units_count / frameRates[video_sequence.frame_rate]) * 90000L;
              // The 131070 subtraction and the 1000 / 9 scale repeat the duration formula at the
              // end of Load. Together they turn 1/90000 s units into 100 ns TimeSpan ticks.
              video_sequence.duration = new TimeSpan((ticks - 131070L) * 1000L / 9L);
            }
            catch
            {
            }
          }
          mesWriter.WriteLine("duration=" + Utils.TimeSpanConverter.ToString(video_sequence.duration));
          mesWriter.WriteLine("startTime=" + video_sequence.start_time.ToString());
          mesWriter.WriteLine("profile=" + video_sequence.Profile.ToString("D"));
          mesWriter.WriteLine("level=" + video_sequence.Level.ToString("D"));
          mesWriter.WriteLine("sequenceEnd=" + (video_sequence.sequence_end ? "1" : "0"));
          mesWriter.WriteLine("bitRate=" + video_sequence.bit_rate.ToString());
          mesWriter.WriteLine("bitRateCorrect=" + (video_sequence.bit_rate_is_correct ? "1" : "0"));
          mesWriter.WriteLine("cpbSize=" + video_sequence.cpb_size.ToString());
          mesWriter.WriteLine("cpbSizeCorrect=" + (video_sequence.cpb_size_is_correct ? "1" : "0"));
          mesWriter.WriteLine("maxFieldsInGOP=" + video_sequence.max_numbers_of_fields_in_GOP.ToString());
          mesWriter.WriteLine("maxFieldsInGOPCorrect=" + (video_sequence.max_numbers_of_fields_in_GOP_correct ? "1" : "0"));
          mesWriter.WriteLine("maxBFrames=" + video_sequence.max_numbers_of_B_frames_between_I_and_P.ToString());
          mesWriter.WriteLine("maxBFramesCorrect=" + (video_sequence.max_numbers_of_B_frames_between_I_and_P_is_correct ? "1" : "0"));
          mesWriter.WriteLine("[seq_parameter_set]");
          mesWriter.WriteLine("chromaFormatIdc=" + video_sequence.chroma_format_idc.ToString());
          mesWriter.WriteLine("picWidthInMbsMinus1=" + video_sequence.pic_width_in_mbs_minus1.ToString());
          mesWriter.WriteLine("picHeightInMapUnitsMinus1=" + video_sequence.pic_height_in_map_units_minus1.ToString());
          mesWriter.WriteLine("frameCroppingFlag=" + (video_sequence.frame_cropping_flag ? "1" : "0"));
          mesWriter.WriteLine("frameCropLeftOffset=" + video_sequence.frame_crop_left_offset.ToString());
          mesWriter.WriteLine("frameCropRightOffset=" + video_sequence.frame_crop_right_offset.ToString());
          mesWriter.WriteLine("frameCropTopOffset=" + video_sequence.frame_crop_top_offset.ToString());
          mesWriter.WriteLine("frameCropBottomOffset=" + video_sequence.frame_crop_bottom_offset.ToString());
          mesWriter.WriteLine("");
          mesWriter.WriteLine("frameMbsOnlyFlag=" + (video_sequence.frame_mbs_only_flag ? "1" : "0"));
          mesWriter.WriteLine("mbAdaptiveFrameFieldFlag=" + (video_sequence.mb_adaptive_frame_field_flag ? "1" : "0"));
          mesWriter.WriteLine("picStruct=" + video_sequence.pic_struct.ToString());
          mesWriter.WriteLine("numberOfOffsetSequences=" + video_sequence.number_of_offset_sequences.ToString());
          mesWriter.Close();
        }
      }
      // Deletion is best effort: only existing files are touched, and any failure is swallowed.
      // Load stops at the first progress call that returns abort, so these files end at that
      // point.
      if (this.WasAbort)
      {
        try
        {
          if (File.Exists(fileName + ".mom.txt"))
            File.Delete(fileName + ".mom.txt");
          if (File.Exists(fileName + ".raw.mom"))
            File.Delete(fileName + ".raw.mom");
          if (File.Exists(fileName + ".mes"))
            File.Delete(fileName + ".mes");
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Bridges video_sequence's callback to the progress callback inherited from MediaFile. With no
    /// callback set it reports no abort. Otherwise it passes value and ewl through and stores the
    /// answer in WasAbort, which later triggers the cleanup in CreateMaps.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnProgress(int value, out bool abort, ErrorWarningList ewl)
    {
      abort = false;
      if (this.progress == null)
        return;
      this.progress(value, out abort, ewl);
      this.WasAbort = abort;
    }

    /// <summary>
    /// Opens the input for shared reading behind a 64 KiB buffer. A missing or locked file throws
    /// here, before CreateMaps runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Mvc(string FileName)
      : base(FileName)
    {
      this.InFile = new BufferedStream((Stream) new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read), 65536);
    }

    /// <summary>
    /// File length in whole MiB, for example 2560 for a 2.5 GiB file; a file under 1 MiB gives 0.
    /// Load reports bsr.Position shifted by the same 20 bits, so its values run from 0 up to this
    /// number.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int MaxProgress()
    {
      return (int) (this.InFile.Length >> 20);
    }

    /// <summary>
    /// Holds the results of one parse. Load fills the public fields. Fields ending in _correct
    /// start true and are cleared when a check fails, and the .mes writer in CreateMaps reads them
    /// all after Load returns. ewl collects log items; it is handed off and replaced at each
    /// progress report.
    /// </summary>
    private class video_sequence
    {
      protected ErrorWarningList ewl = new ErrorWarningList();
      public bool can_be_primary = true;
      public bool can_be_secondary = true;
      public bool video_format_correct = true;
      public bool frame_rate_correct = true;
      public bool aspect_ration_correct = true;
      public bool max_numbers_of_fields_in_GOP_correct = true;
      public bool max_numbers_of_B_frames_between_I_and_P_is_correct = true;
      public bool bit_rate_is_correct = true;
      public bool cpb_size_is_correct = true;
      /// <summary>
      /// When null, Load never reports progress and can't be aborted.
      /// </summary>
      public Mvc.video_sequence.OnProgressDelegate progress;
      /// <summary>
      /// Sum of frame_info counts over all GOPs; a single-field picture counts as one unit, like a
      /// full frame.
      /// </summary>
      public long units_count;
      public long GOP_count;
      public int video_format;
      public int frame_rate;
      public int aspect_ration;
      public int width;
      public int height;
      public bool progressive;
      /// <summary>
      /// Largest GOP length seen, counted in frame_info entries.
      /// </summary>
      public int max_numbers_of_fields_in_GOP;
      /// <summary>
      /// Largest b_after_count seen, counted in frames, where a lone field counts 0.5.
      /// </summary>
      public double max_numbers_of_B_frames_between_I_and_P;
      public bool sequence_end;
      public TimeSpan duration;
      public ulong bit_rate;
      public ulong cpb_size;
      public ulong chroma_format_idc;
      public ulong pic_width_in_mbs_minus1;
      public ulong pic_height_in_map_units_minus1;
      public bool frame_mbs_only_flag;
      public bool mb_adaptive_frame_field_flag;
      public byte pic_struct;
      public bool frame_cropping_flag;
      public ulong frame_crop_left_offset;
      public ulong frame_crop_right_offset;
      public ulong frame_crop_top_offset;
      public ulong frame_crop_bottom_offset;
      public int number_of_offset_sequences;
      /// <summary>
      /// Set from the first GOP's VUI. The multiplier is num_units_in_tick times 90000 and the
      /// divisor is time_scale, so their ratio is the length of one index step in 1/90000 s units.
      /// </summary>
      private long FrameRateMultiplier;
      private long FrameRateDivisor;
      public byte Profile;
      public byte Level;
      public Mvc.video_sequence.TimeWithFrames start_time;
      /// <summary>
      /// p_index of the first GOP's first frame. CalculateTS subtracts it, so timestamps start at
      /// the fixed offset.
      /// </summary>
      private long first_frame_order_length;
      /// <summary>
      /// False until the first GOP's SPS has been copied into the public fields. After that, each
      /// GOP is only compared with the one before it.
      /// </summary>
      private bool firstTimeParametersSet;

      /// <summary>
      /// Converts an index in field steps to 1/90000 s units, plus a fixed 131070. For example,
      /// time_scale 48000 and num_units_in_tick 1001 give 1001 * 90000 / 48000 = 1876.875 per step.
      /// A frame_order 2 past the start then yields 3753.75 + 131070, truncated to 134823.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private ulong CalculateTS(long frame_order)
      {
        return (ulong) ((double) (frame_order - this.first_frame_order_length) * ((double) this.FrameRateMultiplier / (double) this.FrameRateDivisor) + 131070.0);
      }

      /// <summary>
      /// Recursive Euclid's algorithm. GetGcd(120000, 2002) steps through (2002, 1882), (1882,
      /// 120), (120, 82) and further down to 2. Load uses it to reduce rates such as 120000/2002 to
      /// 60000/1001 before comparing them.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private int GetGcd(int a, int b)
      {
        if (b == 0)
          return a;
        return this.GetGcd(b, a % b);
      }

      /// <summary>
      /// Total byte size of a GOP's frames; a null or empty GOP gives 0.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private long GopSize(Mvc.video_sequence.frame_info[] GOP)
      {
        long size = 0;
        if (GOP == null)
          return size;
        foreach (Mvc.video_sequence.frame_info frameInfo in GOP)
          size += frameInfo.size;
        return size;
      }

      /// <summary>
      /// Parses the whole stream GOP by GOP and writes the per-frame records. The loop runs until
      /// GetNextGOP reports no more data or returns null. The first GOP's SPS fills the public
      /// fields and runs the specification checks; each later GOP is checked against values saved
      /// at the end of the previous iteration. After the loop, the last GOP gives the end timestamp
      /// and duration. Any exception ends parsing and is logged. The finally closes bsr and the
      /// log, and a last progress call with value 0 delivers the remaining log items.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public void Load(BufferedStream bsr, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName, SpiReader spi)
      {
        // The log is always written, whatever the output options, as FileName plus .Mvc.log.
        StreamWriter logWriter = new StreamWriter((Stream) new BufferedStream((Stream) new FileStream(FileName + ".Mvc.log", FileMode.Create, FileAccess.Write, FileShare.Read), 65536));
        logWriter.WriteLine("Start parse");
        long gopIndex = 0;
        // GOPsMaker keeps state across calls: the frame that opened the next GOP and the running
        // index offsets. One instance must therefore serve the whole stream in order.
        Mvc.video_sequence.GOPsMaker gopsMaker = new Mvc.video_sequence.GOPsMaker(bsr);
        try
        {
          // The prev* values hold the previous GOP's values for the homogeneity checks. They are
          // read only from the second GOP on, after the block at the end of the loop has set them.
          byte prevProfile = 0;
          byte prevLevel = 0;
          ulong prevWidth = 0;
          ulong prevHeight = 0;
          byte prevAspectRatioIdc = 0;
          int prevTimeScale = 0;
          int prevUnitsInTick = 0;
          ulong prevBitRate = 0;
          ulong prevCpbSize = 0;
          bool prevFrameMbsOnly = false;
          bool prevEntropyCodingMode = false;
          // jumpSpi is set when the previous GOP ended with an end-of-stream NAL and spi exists.
          // indexOffset adds up the adjustments made at such boundaries. lastDIndex is the raw
          // d_index of the last frame written. streamCount counts GOPs that close a stream.
          bool jumpSpi = false;
          long lastDIndex = 0;
          long indexOffset = 0;
          int streamCount = 0;
          bool not_finish;
          Mvc.video_sequence.frame_info[] gop = null;
          do
          {
            Mvc.video_sequence.frame_info[] nextGop = gopsMaker.GetNextGOP(out not_finish);
            // null means GetNextGOP caught LastGOPDefective or UeofException. The loop stops, and
            // the previous GOP stays in gop.
            if (nextGop == null)
              break;
            gop = nextGop;
            ++this.GOP_count;
            if (gop[gop.Length - 1].end_of_stream)
              ++streamCount;
            // Adds one per frame_info entry; fields are not paired.
            this.units_count += (long) gop.Length;
            if (gop.Length > this.max_numbers_of_fields_in_GOP)
              this.max_numbers_of_fields_in_GOP = gop.Length;
            Mvc.video_sequence.seq_parameter_set_rbsp sps = gop[0].seq_parameter_set;
            // Only the first GOP sets the public description fields and runs the one-off checks.
            if (!this.firstTimeParametersSet)
            {
              this.chroma_format_idc = sps.chroma_format_idc;
              this.pic_width_in_mbs_minus1 = sps.pic_width_in_mbs_minus1;
              this.pic_height_in_map_units_minus1 = sps.pic_height_in_map_units_minus1;
              this.frame_mbs_only_flag = sps.frame_mbs_only_flag;
              this.mb_adaptive_frame_field_flag = sps.mb_adaptive_frame_field_flag;
              this.pic_struct = gop[0].pic_struct;
              this.frame_cropping_flag = sps.frame_cropping_flag;
              this.frame_crop_left_offset = sps.frame_crop_left_offset;
              this.frame_crop_right_offset = sps.frame_crop_right_offset;
              this.frame_crop_top_offset = sps.frame_crop_top_offset;
              this.frame_crop_bottom_offset = sps.frame_crop_bottom_offset;
              this.number_of_offset_sequences = (int) gop[0].number_of_offset_sequences;
              // A missing VUI or missing timing info throws. The throw leaves the GOP loop and is
              // logged by the catch below, and no timestamps or end record are written.
              if (!sps.vui_parameters_present_flag)
              {
                this.ewl.Add(new FieldNotPresentButNeedForCalculateLogItem("vui_parameters_present_flag"));
                throw new NotExistValueException("vui_parameters_present_flag is not exist.");
              }
              Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui = sps.vui_parameter;
              if (!vui.timing_info_present_flag)
              {
                this.ewl.Add(new FieldNotPresentButNeedForCalculateLogItem("vui.timing_info_present_flag"));
                throw new NotExistValueException("vui.timing_info_present_flag is not exist.");
              }
              // Each item passes the value found, then the value expected: here 0 is found where 1
              // is wanted.
              if (!vui.fixed_frame_rate_flag)
                this.ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.fixed_frame_rate_flag, "vui.fixed_frame_rate_flag", (object) 0, (object) 1));
              if (sps.gaps_in_frame_num_value_allowed_flag)
                this.ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.gaps_in_frame_num_value_allowed_flag, "gaps_in_frame_num_value_allowed_flag", (object) 1, (object) 0));
              if (vui.nal_hrd_parameters_present_flag && !vui.fixed_frame_rate_flag)
                this.ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.low_delay_hrd_flag, "vui.low_delay_hrd_flag", (object) 0, (object) 1));
              // Both values come from this first SPS only. Later GOPs with a different rate are
              // logged, but they are still timed with these values.
              this.FrameRateMultiplier = (long) vui.num_units_in_tick * 90000L;
              this.FrameRateDivisor = (long) vui.time_scale;
              // Indexing starts from the first frame's presentation index, so that frame's
              // presentation time is exactly the offset in CalculateTS.
              this.first_frame_order_length = gop[0].p_index;
              this.start_time = gop[0].time;
              this.progressive = sps.frame_mbs_only_flag;
              // Classifies the picture size. Width in macroblocks plus one, times 16, gives 720
              // for 44, 1280 for 79, 1440 for 89 and 1920 for 119. Height in map units times 16 is
              // doubled for interlaced streams, so 14, 17, 29, 35, 33 and 67 cover 480, 576, 480,
              // 576, 1088 and 1088 lines before cropping. A size that disagrees with the scan type
              // clears video_format_correct. Two progressive 720-wide sizes clear can_be_primary
              // instead.
              switch (sps.pic_width_in_mbs_minus1)
              {
                case 44:
                  switch (sps.pic_height_in_map_units_minus1)
                  {
                    case 14:
                      this.video_format = 1;
                      this.video_format_correct = !this.progressive;
                      break;
                    case 17:
                      this.video_format = 2;
                      this.video_format_correct = !this.progressive;
                      break;
                    case 29:
                      this.video_format = 3;
                      if (this.progressive)
                        this.can_be_primary = false;
                      else
                        this.video_format_correct = false;
                      break;
                    case 35:
                      this.video_format = 7;
                      if (this.progressive)
                        this.can_be_primary = false;
                      else
                        this.video_format_correct = false;
                      break;
                    default:
                      // An unknown height falls back to a format code chosen by scan type and is
                      // marked incorrect.
                      this.video_format = this.progressive ? 3 : 1;
                      this.video_format_correct = false;
                      break;
                  }
                  break;
                case 79:
                  this.video_format = 5;
                  // For 1280 wide, only height code 44 (720 lines) with progressive scan counts as
                  // correct.
                  this.video_format_correct = sps.pic_height_in_map_units_minus1 == 44UL && this.progressive;
                  break;
                case 89:
                // The 1440 and 1920 widths share the same height rules.
                case 119:
                  switch (sps.pic_height_in_map_units_minus1)
                  {
                    case 33:
                      this.video_format = 4;
                      this.video_format_correct = !this.progressive;
                      break;
                    case 67:
                      this.video_format = 6;
                      this.video_format_correct = this.progressive;
                      break;
                    default:
                      this.video_format = this.progressive ? 6 : 4;
                      this.video_format_correct = false;
                      break;
                  }
                  break;
                default:
                  this.video_format = sps.frame_mbs_only_flag ? 3 : 1;
                  this.video_format_correct = false;
                  break;
              }
              if (!this.video_format_correct)
                this.ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.video_format, "video_format", MediaFile.VideoFormatText(this.video_format), 1, new NameValue("pic_width_in_mbs_minus1", (object) sps.pic_width_in_mbs_minus1), new NameValue("pic_height_in_map_units_minus1", (object) sps.pic_height_in_map_units_minus1), new NameValue("progressive", (object) this.progressive)));
              // Cropping offsets count in chroma samples. chroma_format_idc 1 (4:2:0) steps 2 in
              // both directions, 2 (4:2:2) steps 2 horizontally only, and other values step 1.
              ulong cropUnitX = 1;
              ulong cropUnitY = 1;
              switch (this.chroma_format_idc)
              {
                case 1:
                  cropUnitX = cropUnitY = 2UL;
                  break;
                case 2:
                  cropUnitX = 2UL;
                  break;
              }
              // For example, 119 with no crop gives 1920. Height 67 with bottom crop 4 gives 1088
              // - 2 * 4 = 1080. Interlaced height 33 with bottom crop 2 gives (544 - 4) * 2 =
              // 1080, because the crop is applied before the doubling.
              this.width = (int) ((this.pic_width_in_mbs_minus1 + 1UL) * 16UL - cropUnitX * (this.frame_crop_left_offset + this.frame_crop_right_offset));
              this.height = (int) ((long) ((this.pic_height_in_map_units_minus1 + 1UL) * 16UL - cropUnitY * (this.frame_crop_top_offset + this.frame_crop_bottom_offset)) * (this.frame_mbs_only_flag ? 1L : 2L));
              uint timeScale = vui.time_scale;
              int unitsInTick = (int) vui.num_units_in_tick;
              // Frames per second is time_scale over twice num_units_in_tick. For example, 48000 /
              // (1001 * 2) is about 23.976 and maps to code 1, and 50 / (1 * 2) = 25 maps to code
              // 3.
              float fps = (float) (int) timeScale / (float) (unitsInTick * 2);
              // Each code accepts a narrow window around one nominal rate. Anything else,
              // including 30 and 60, falls to code 1 and clears frame_rate_correct.
              if ((double) fps > 23.9750246276855 && (double) fps < 23.9770246276855)
                this.frame_rate = 1;
              else if ((double) fps > 23.999 && (double) fps < 24.001)
                this.frame_rate = 2;
              else if ((double) fps > 24.999 && (double) fps < 25.001)
                this.frame_rate = 3;
              else if ((double) fps > 29.9690298309326 && (double) fps < 29.9710298309326)
                this.frame_rate = 4;
              else if ((double) fps > 49.999 && (double) fps < 50.001)
                this.frame_rate = 6;
              else if ((double) fps > 59.9390596618652 && (double) fps < 59.9410596618652)
              {
                this.frame_rate = 7;
              }
              else
              {
                this.frame_rate = 1;
                this.frame_rate_correct = false;
                this.ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.frame_rate, "frame_rate", MediaFile.FrameRateText(this.frame_rate), 1, new NameValue("time_scale", (object) vui.time_scale), new NameValue("num_units_in_tick", (object) vui.num_units_in_tick)));
              }
              // Without aspect ratio info the code is 3 and is marked incorrect. With it, the
              // per-format switch below sets the final code from aspect_ratio_idc.
              if (vui.aspect_ratio_info_present_flag)
                this.aspect_ration = vui.aspect_ratio_idc == 2 || vui.aspect_ratio_idc == 3 ? 2 : 3;
              else
                this.aspect_ration = 3;
              if (vui.aspect_ratio_info_present_flag)
              {
                // Each format accepts only specific aspect_ratio_idc values; any other value keeps
                // a default code and clears aspect_ration_correct. For format codes 4 and 6, a
                // width of 1920 must use idc 1 (square samples), while other widths must use 14 or
                // 255 (explicit SAR).
                switch (this.video_format)
                {
                  case 1:
                  case 3:
                    switch (vui.aspect_ratio_idc)
                    {
                      case 3:
                        this.aspect_ration = 2;
                        break;
                      case 5:
                        this.aspect_ration = 3;
                        break;
                      default:
                        this.aspect_ration = 2;
                        this.aspect_ration_correct = false;
                        break;
                    }
                    break;
                  case 2:
                  case 7:
                    switch (vui.aspect_ratio_idc)
                    {
                      case 2:
                        this.aspect_ration = 2;
                        break;
                      case 4:
                        this.aspect_ration = 3;
                        break;
                      default:
                        this.aspect_ration = 2;
                        this.aspect_ration_correct = false;
                        break;
                    }
                    break;
                  case 5:
                    this.aspect_ration = 3;
                    if (vui.aspect_ratio_idc != 1)
                      this.aspect_ration_correct = false;
                    break;
                  case 4:
                  case 6:
                    this.aspect_ration = 3;
                    if (this.width == 1920)
                    {
                      if (vui.aspect_ratio_idc != 1)
                        this.aspect_ration_correct = false;
                    }
                    else if (vui.aspect_ratio_idc != 14 && vui.aspect_ratio_idc != 255)
                      this.aspect_ration_correct = false;
                    break;
                }
                if (!this.aspect_ration_correct)
                  this.ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.aspect_ration, "aspect_ration", MediaFile.AspectRatioText(this.aspect_ration), 1, new NameValue("video_format", (object) MediaFile.VideoFormatText(this.video_format)), new NameValue("aspect_ratio_idc", (object) vui.aspect_ratio_idc)));
              }
              else
              {
                this.aspect_ration_correct = false;
                this.ewl.Add(new IndefiniteValueForFieldLogItem(options.AVCOptions.IndefiniteValueForField.aspect_ration, "aspect_ration", MediaFile.AspectRatioText(this.aspect_ration), 1, new NameValue("video_format", (object) MediaFile.VideoFormatText(this.video_format)), new NameValue("aspect_ratio_info_present_flag", (object) vui.aspect_ratio_info_present_flag)));
              }
              // profile_idc 128 is the only profile accepted without a log item. Levels pass only
              // with level_idc 30, 31, 32, 40 or 41.
              this.Profile = sps.profile_idc;
              this.Level = sps.level_idc;
              if (sps.profile_idc != 128)
                this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.Profile, "profile", (object) sps.profile_idc, 1, (object) 128));
              if (sps.level_idc != 41 && sps.level_idc != 40 && sps.level_idc != 32 && sps.level_idc != 31 && sps.level_idc != 30)
                this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.AVCOptions.FieldValueNotCoincideWithSpecification.Level, "level", (object) sps.level_idc, 1, 41, 40, 32, 31, 30));
              // Format codes 4, 5 and 6 additionally need level 40 or 41.
              if ((this.video_format == 4 || this.video_format == 5 || this.video_format == 6) && this.Level != 41 && this.Level != 40)
                this.ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.profile_level_video_format, new NameValue("profile", (object) this.Profile), new NameValue("level", (object) this.Level), new NameValue("video_format", (object) MediaFile.VideoFormatText(this.video_format))));
              // bit_rate and cpb_size come from the NAL HRD parameters when present, otherwise
              // from the level limits; see GetBitRateAndCpbSize.
              sps.GetBitRateAndCpbSize(out this.bit_rate, out this.cpb_size);
              if (this.bit_rate > 40000000UL)
              {
                this.bit_rate_is_correct = false;
                this.ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.bit_rate, "bit_rate", (object) this.bit_rate, 1, (object) 40000000));
              }
              if (this.cpb_size > 30000000UL)
              {
                this.cpb_size_is_correct = false;
                this.ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.cpb_size, "cpb_size", (object) this.cpb_size, 1, (object) 30000000));
              }
              this.firstTimeParametersSet = true;
            }
            else
            {
              // Later GOPs: each value that differs from the previous GOP's adds a log item tagged
              // with the 1-based GOP index.
              if (prevProfile != sps.profile_idc)
                this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.profile_idc, "profile_idc", (object) sps.profile_idc, (int) gopIndex + 1, (object) prevProfile));
              if (prevLevel != sps.level_idc)
                this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.level_idc, "level_idc", (object) sps.level_idc, (int) gopIndex + 1, (object) prevLevel));
              if (prevWidth != sps.pic_width_in_mbs_minus1)
                this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.pic_width_in_mbs_minus1, "pic_width_in_mbs_minus1", (object) sps.pic_width_in_mbs_minus1, (int) gopIndex + 1, (object) prevWidth));
              if (prevHeight != sps.pic_height_in_map_units_minus1)
                this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.pic_height_in_map_units_minus1, "pic_height_in_map_units_minus1", (object) sps.pic_height_in_map_units_minus1, (int) gopIndex + 1, (object) prevHeight));
              // When this SPS has no VUI, the aspect and rate comparisons are skipped, and the
              // prev values keep the last VUI seen.
              if (sps.vui_parameter != null)
              {
                if (prevAspectRatioIdc != sps.vui_parameter.aspect_ratio_idc)
                  this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.aspect_ratio_idc, "aspect_ratio_idc", (object) sps.vui_parameter.aspect_ratio_idc, (int) gopIndex + 1, (object) prevAspectRatioIdc));
                int timeScale = (int) sps.vui_parameter.time_scale;
                int unitsInTick = (int) sps.vui_parameter.num_units_in_tick;
                // Reducing both sides by their gcd makes 120000/2002 and 60000/1001 compare equal.
                int gcd = this.GetGcd(timeScale, unitsInTick);
                timeScale /= gcd;
                unitsInTick /= gcd;
                if (prevTimeScale != timeScale || prevUnitsInTick != unitsInTick)
                  this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.frame_rate, "frame_rate", timeScale.ToString() + "/" + unitsInTick.ToString(), (int) gopIndex + 1, prevTimeScale.ToString() + "/" + prevUnitsInTick.ToString()));
              }
              ulong bitRate;
              ulong cpbSize;
              sps.GetBitRateAndCpbSize(out bitRate, out cpbSize);
              if (bitRate != prevBitRate)
                this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.bit_rate, "bit_rate", (object) bitRate, (int) gopIndex + 1, (object) prevBitRate));
              if (cpbSize != prevCpbSize)
                this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.cpb_size, "cpb_size", (object) cpbSize, (int) gopIndex + 1, (object) prevCpbSize));
              if (prevFrameMbsOnly != sps.frame_mbs_only_flag)
                this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.frame_mbs_only_flag, "frame_mbs_only_flag", (object) sps.frame_mbs_only_flag, (int) gopIndex + 1, (object) prevFrameMbsOnly));
              if (gop[0].pic_parameter_set != null && prevEntropyCodingMode != gop[0].pic_parameter_set.entropy_coding_mode_flag)
                this.ewl.Add(new HomogeneityErrorLogItem(options.AVCOptions.HomogeneityError.entropy_coding_mode_flag, "entropy_coding_mode_flag", (object) gop[0].pic_parameter_set.entropy_coding_mode_flag, (int) gopIndex + 1, (object) prevEntropyCodingMode));
            }
            // Uses the first GOP's bit_rate. Above 15 Mbit/s the allowed GOP length halves, for
            // example from 120 to 60 for format code 1 at frame rate code 4.
            bool highBitRate = this.bit_rate > 15000000UL;
            int maxFields = 0;
            bool combinationCorrect = true;
            bool combinationLimitsGOP = true;
            // Checks the format and frame-rate pairing and finds the longest allowed GOP, in
            // entries. Formats 3 and 7 have no length limit, so an invalid rate there is logged
            // without clearing max_numbers_of_fields_in_GOP_correct.
            switch (this.video_format)
            {
              case 1:
                if (this.frame_rate == 4)
                  maxFields = highBitRate ? 60 : 120;
                else
                  combinationCorrect = false;
                break;
              case 2:
                if (this.frame_rate == 3)
                  maxFields = highBitRate ? 50 : 100;
                else
                  combinationCorrect = false;
                break;
              case 3:
                combinationCorrect = this.frame_rate == 1 || this.frame_rate == 2 || this.frame_rate == 4;
                combinationLimitsGOP = false;
                break;
              case 7:
                combinationCorrect = this.frame_rate == 3;
                combinationLimitsGOP = false;
                break;
              case 4:
                switch (this.frame_rate)
                {
                  case 3:
                    maxFields = highBitRate ? 50 : 100;
                    break;
                  case 4:
                    maxFields = highBitRate ? 60 : 120;
                    break;
                  default:
                    combinationCorrect = false;
                    break;
                }
                break;
              case 6:
                switch (this.frame_rate)
                {
                  case 1:
                  case 2:
                    maxFields = highBitRate ? 24 : 48;
                    break;
                  default:
                    combinationCorrect = false;
                    break;
                }
                break;
              case 5:
                switch (this.frame_rate)
                {
                  case 7:
                    maxFields = highBitRate ? 60 : 120;
                    break;
                  case 6:
                    maxFields = highBitRate ? 50 : 100;
                    break;
                  case 1:
                  case 2:
                    maxFields = highBitRate ? 24 : 48;
                    break;
                  default:
                    combinationCorrect = false;
                    break;
                }
                break;
            }
            // Only a valid pairing that has a limit checks gop.Length. For example, a 130-entry
            // GOP against a limit of 120 adds a log item and clears the flag.
            if (!combinationCorrect)
            {
              this.ewl.Add(new CombinationIncorrectLogItem(options.AVCOptions.CombinationIncorrect.video_format_frame_rate, new NameValue("video_format", (object) MediaFile.VideoFormatText(this.video_format)), new NameValue("frame_rate", (object) MediaFile.FrameRateText(this.frame_rate))));
              if (combinationLimitsGOP)
                this.max_numbers_of_fields_in_GOP_correct = false;
            }
            else if (maxFields > 0 && gop.Length > maxFields)
            {
              this.ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_field_in_GOP, "number_of_field_in_GOP", (object) gop.Length, (int) gopIndex + 1, (object) maxFields, new NameValue("video_format", (object) MediaFile.VideoFormatText(this.video_format)), new NameValue("frame_rate", (object) MediaFile.FrameRateText(this.frame_rate)), new NameValue("bit_rate", (object) this.bit_rate)));
              this.max_numbers_of_fields_in_GOP_correct = false;
            }
            // At a stream boundary, the d_index gap between the last frame written and this GOP's
            // first frame is replaced by twice the current spi value, and GetCurrentAndJumpToNext
            // moves spi on. For example, a spi value of 100 and a gap of 6 add 194, so this GOP
            // continues 200 steps after the last frame. A spi that has already finished here
            // throws.
            if (jumpSpi)
            {
              if (spi.Finish)
                throw new Exception(string.Format("Frame count in Spi but not match count of frames in Mvc stream: {0}/?", (object) spi.Count));
              indexOffset += 2L * spi.GetCurrentAndJumpToNext() - (gop[0].d_index - lastDIndex);
            }
            // Writes one record per frame, in file order.
            foreach (Mvc.video_sequence.frame_info frameInfo in gop)
            {
              // The running maximum is updated before the check, so the log item reports the
              // largest count so far, which may not be this frame's.
              if (frameInfo.b_after_count > this.max_numbers_of_B_frames_between_I_and_P)
                this.max_numbers_of_B_frames_between_I_and_P = frameInfo.b_after_count;
              if (frameInfo.b_after_count > 3.0)
              {
                this.ewl.Add(new BigValueLogItem(options.AVCOptions.BigValue.number_of_B_frames, "number_of_B_frames_between_I_and_P", (object) this.max_numbers_of_B_frames_between_I_and_P, (int) gopIndex + 1, (object) 3));
                this.max_numbers_of_B_frames_between_I_and_P_is_correct = false;
              }
              // ts1 comes from the decode index and ts2 from the presentation index; both include
              // the spi offset. lastDIndex keeps the raw d_index for the next boundary.
              ulong ts1 = this.CalculateTS(frameInfo.d_index + indexOffset);
              lastDIndex = frameInfo.d_index;
              ulong ts2 = this.CalculateTS(frameInfo.p_index + indexOffset);
              // A primary_pic_type of 0 or 1 marks the frame as random access.
              bool randomAccess = frameInfo.access_unit_delimiter.primary_pic_type == 0 || frameInfo.access_unit_delimiter.primary_pic_type == 1;
              if (mom != null)
              {
                // Record layout, 25 bytes: a flags byte (bit 4 set when the frame carries an SPS,
                // bit 0 for random access), the size as a high byte then the low 32 bits, the
                // 8-byte offset, ts1 and ts2 each as a high byte then the low 32 bits, and a zero
                // byte. BinaryWriter writes the multi-byte parts little-endian.
                mom.Write((byte) ((frameInfo.seq_parameter_set != null ? 1 : 0) << 4 | (randomAccess ? 1 : 0)));
                mom.Write((byte) (frameInfo.size >> 32));
                mom.Write((uint) frameInfo.size);
                mom.Write(frameInfo.offset);
                mom.Write((byte) (ts1 >> 32));
                mom.Write((uint) ts1);
                mom.Write((byte) (ts2 >> 32));
                mom.Write((uint) ts2);
                mom.Write((byte) 0);
              }
              if (momtxt != null)
                momtxt.WriteLine((frameInfo.seq_parameter_set == null ? "  " : "RA") + (randomAccess ? "RA" : "  ") + frameInfo.size.ToString().PadLeft(13) + "   " + frameInfo.offset.ToString().PadLeft(20) + "   " + ts1.ToString().PadLeft(13) + "  " + ts1.ToString("000000000000") + "ms " + ts2.ToString().PadLeft(13) + "  " + ts2.ToString("000000000000") + "ms " + (frameInfo.end_of_stream ? "1" : "0"));
              logWriter.WriteLine(frameInfo.MuiPicType.ToString().PadLeft(4) + "   " + frameInfo.size.ToString().PadLeft(8) + "   " + ts1.ToString().PadLeft(10) + "ms   " + ts1.ToString("000000000000") + "ms   " + ts2.ToString().PadLeft(10) + "ms   " + ts2.ToString("000000000000") + "ms");
            }
            // Evaluated after the frames are written, so the jump applies to the next GOP.
            jumpSpi = spi != null && gop[gop.Length - 1].end_of_stream;
            // Saves this GOP's values for comparison with the next one.
            prevProfile = sps.profile_idc;
            prevLevel = sps.level_idc;
            prevWidth = sps.pic_width_in_mbs_minus1;
            prevHeight = sps.pic_height_in_map_units_minus1;
            if (sps.vui_parameter != null)
            {
              prevAspectRatioIdc = sps.vui_parameter.aspect_ratio_idc;
              prevTimeScale = (int) sps.vui_parameter.time_scale;
              prevUnitsInTick = (int) sps.vui_parameter.num_units_in_tick;
              int gcd = this.GetGcd(prevTimeScale, prevUnitsInTick);
              prevTimeScale /= gcd;
              prevUnitsInTick /= gcd;
            }
            sps.GetBitRateAndCpbSize(out prevBitRate, out prevCpbSize);
            prevFrameMbsOnly = sps.frame_mbs_only_flag;
            if (gop[0].pic_parameter_set != null)
              prevEntropyCodingMode = gop[0].pic_parameter_set.entropy_coding_mode_flag;
            if (this.progress != null)
            {
              bool abort;
              // Position is given in MiB to match MaxProgress. ewl is replaced after each call, so
              // each report carries only the items added since the previous one.
              this.progress((int) (bsr.Position >> 20), out abort, this.ewl);
              this.ewl = new ErrorWarningList();
              // Returning here skips the end record and the duration. The finally still closes bsr
              // and the log, and WasAbort later makes CreateMaps delete the outputs.
              if (abort)
                return;
            }
            // Processes pending window messages between GOPs.
            Application.DoEvents();
            ++gopIndex;
          }
          while (not_finish);
          // Finds the frame in the last GOP with the largest p_index, that is, the last one
          // presented; gop[0] is the starting candidate.
          int lastIndex = 0;
          long maxPIndex = gop[0].p_index;
          for (int index = 0; index < gop.Length; ++index)
          {
            if (gop[index].p_index > maxPIndex)
            {
              lastIndex = index;
              maxPIndex = gop[index].p_index;
            }
          }
          // A stream without a closing end-of-stream NAL still counts once here.
          if (!gop[gop.Length - 1].end_of_stream)
            ++streamCount;
          ulong endTs;
          // With spi, all of its entries must have been used up by the end.
          if (spi != null)
          {
            if (!spi.Finish)
              throw new Exception(string.Format("Frame count in Spi but not match count of frames in Mvc stream: {0}/{1}", (object) spi.Count, (object) streamCount));
            // The end time is one picture past the last presented frame: its p_index plus its own
            // field count. For example, p_index 998 past the start with DeltaTfiDivisor 2 gives
            // CalculateTS(1000).
            endTs = this.CalculateTS(gop[lastIndex].p_index + (long) gop[lastIndex].DeltaTfiDivisor + indexOffset);
          }
          else
            endTs = this.CalculateTS(gop[lastIndex].p_index + (long) gop[lastIndex].DeltaTfiDivisor);
          // Removes the offset and converts 1/90000 s units to 100 ns ticks. For example, endTs =
          // 131070 + 90000 gives 90000 * 1000 / 9 = 10000000 ticks, one second.
          this.duration = new TimeSpan((long) ((endTs - 131070UL) * 1000UL) / 9L);
          this.sequence_end = gop[gop.Length - 1].end_of_stream;
          // End record in the same 25-byte layout: flags 32, zero size, zero offset, zero decode
          // time, and endTs as the presentation time.
          if (mom != null)
          {
            mom.Write((byte) 32);
            mom.Write((byte) 0);
            mom.Write(0U);
            mom.Write(0L);
            mom.Write((byte) 0);
            mom.Write(0U);
            mom.Write((byte) (endTs >> 32));
            mom.Write((uint) endTs);
            mom.Write((byte) 0);
          }
          if (momtxt != null)
            momtxt.WriteLine("    E" + 0.ToString().PadLeft(13) + "   " + 0.ToString().PadLeft(20) + "   " + 0.ToString().PadLeft(13) + "  " + 0.ToString("000000000000") + "ms " + endTs.ToString().PadLeft(13) + "  " + endTs.ToString("000000000000") + "ms 0");
          logWriter.WriteLine(255.ToString().PadLeft(4) + "   " + 0.ToString().PadLeft(8) + "   " + 0.ToString().PadLeft(10) + "ms   " + 0.ToString("000000000000") + "ms   " + endTs.ToString().PadLeft(10) + "ms   " + endTs.ToString("000000000000") + "ms");
        }
        catch (UeofException ex)
        {
          // Running out of input is logged with false and any other failure with true. Either way,
          // the records written so far stay in the outputs.
          this.ewl.Add(new ExceptionLogItem(false, ex));
        }
        catch (Exception ex)
        {
          this.ewl.Add(new ExceptionLogItem(true, ex));
        }
        finally
        {
          bsr.Close();
          logWriter.Close();
        }
        // The final report, with value 0, hands over items not yet delivered, including any
        // exception logged above.
        if (this.progress != null)
        {
          bool abort;
          this.progress(0, out abort, this.ewl);
          this.ewl = new ErrorWarningList();
          if (abort)
            return;
        }
        Application.DoEvents();
        logWriter.Close();
      }

      /// <summary>
      /// Keeps start_time non-null before the first GOP sets it.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public video_sequence()
      {
        this.start_time = new Mvc.video_sequence.TimeWithFrames();
      }

      /// <summary>
      /// value is the progress in MiB, abort is set by the callee to stop, and ewl carries the new
      /// log items.
      /// </summary>
      public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);

      /// <summary>
      /// Timecode of hours, minutes, seconds and frames. ToString gives hh:mm:ss:ff, for example
      /// 01:02:03:04 for 1, 2, 3, 4.
      /// </summary>
      public class TimeWithFrames
      {
        private byte _hours;
        private byte _minutes;
        private byte _seconds;
        private byte _frames;

        public byte hours
        {
          [MethodImpl(MethodImplOptions.NoInlining)]
          get
          {
            return this._hours;
          }
          [MethodImpl(MethodImplOptions.NoInlining)]
          set
          {
            this._hours = value;
          }
        }

        public byte minutes
        {
          [MethodImpl(MethodImplOptions.NoInlining)]
          get
          {
            return this._minutes;
          }
          [MethodImpl(MethodImplOptions.NoInlining)]
          set
          {
            this._minutes = value;
          }
        }

        public byte seconds
        {
          [MethodImpl(MethodImplOptions.NoInlining)]
          get
          {
            return this._seconds;
          }
          [MethodImpl(MethodImplOptions.NoInlining)]
          set
          {
            this._seconds = value;
          }
        }

        public byte frames
        {
          [MethodImpl(MethodImplOptions.NoInlining)]
          get
          {
            return this._frames;
          }
          [MethodImpl(MethodImplOptions.NoInlining)]
          set
          {
            this._frames = value;
          }
        }

        /// <summary>
        /// All parts default to 0, giving 00:00:00:00.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TimeWithFrames()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TimeWithFrames(byte hours, byte minutes, byte seconds, byte frames)
        {
          this.hours = hours;
          this.minutes = minutes;
          this.seconds = seconds;
          this.frames = frames;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
          return this.hours.ToString("00") + ":" + this.minutes.ToString("00") + ":" + this.seconds.ToString("00") + ":" + this.frames.ToString("00");
        }
      }

      /// <summary>
      /// Base for structures parsed directly from a nal_unit. The constructor that takes a unit
      /// calls the derived Load at once, so a derived object is fully parsed when constructed, and
      /// derived constructor bodies run only after Load.
      /// </summary>
      private abstract class rbsp
      {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public rbsp()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public rbsp(Mvc.video_sequence.nal_unit unit)
        {
          this.Load(unit);
        }

        public abstract void Load(Mvc.video_sequence.nal_unit unit);
      }

      /// <summary>
      /// Built either from an AUD NAL or from a slice type. When read from a NAL, primary_pic_type
      /// is the first 3 payload bits.
      /// </summary>
      private class access_unit_delimiter_rbsp : Mvc.video_sequence.rbsp
      {
        public byte primary_pic_type;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public access_unit_delimiter_rbsp(Mvc.video_sequence.nal_unit unit)
          : base(unit)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public access_unit_delimiter_rbsp(byte primary_pic_type)
        {
          this.primary_pic_type = primary_pic_type;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Load(Mvc.video_sequence.nal_unit unit)
        {
          this.primary_pic_type = (byte) unit.bitReader.GetBits((byte) 3);
        }
      }

      /// <summary>
      /// Reads only the leading slice header fields this code needs.
      /// </summary>
      private class slice_header
      {
        public Mvc.video_sequence.seq_parameter_set_rbsp seq_parameter_set;
        public ulong first_mb_in_slice;
        public ulong slice_type;
        public ulong pic_parameter_set_id;
        public byte colour_plane_id;
        public ulong frame_num;
        public bool field_pic_flag;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public slice_header(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp seq_parameter_set)
        {
          this.Load(unit, seq_parameter_set);
        }

        /// <summary>
        /// The first three fields are Exp-Golomb codes. Without an SPS, parsing stops after
        /// pic_parameter_set_id, so field_pic_flag stays false. With one, frame_num takes
        /// log2_max_frame_num_minus4 + 4 bits (4 gives 8 bits), and field_pic_flag is read only
        /// when the SPS allows field coding.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp seq_parameter_set)
        {
          this.seq_parameter_set = seq_parameter_set;
          this.first_mb_in_slice = unit.bitReader.GetUe();
          this.slice_type = unit.bitReader.GetUe();
          this.pic_parameter_set_id = unit.bitReader.GetUe();
          if (seq_parameter_set == null)
            return;
          if (seq_parameter_set.residual_colour_transform_flag)
            this.colour_plane_id = (byte) unit.bitReader.GetBits((byte) 2);
          this.frame_num = unit.bitReader.GetBits((byte) (seq_parameter_set.log2_max_frame_num_minus4 + 4UL));
          if (seq_parameter_set.frame_mbs_only_flag)
            return;
          this.field_pic_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Mvc.video_sequence.access_unit_delimiter_rbsp ToAccessUnitDelimiterRbsp()
        {
          byte primaryPicType = 0;
          switch (this.slice_type)
          {
            case 0:
            case 3:
            case 5:
            case 8:
              primaryPicType = (byte) 1;
              break;
            case 1:
            case 6:
              primaryPicType = (byte) 2;
              break;
            case 2:
            case 4:
            case 7:
            case 9:
              primaryPicType = (byte) 0;
              break;
          }
          return new Mvc.video_sequence.access_unit_delimiter_rbsp(primaryPicType);
        }
      }

      /// <summary>
      /// Parses a picture parameter set up to redundant_pic_cnt_present_flag. Load reads only
      /// entropy_coding_mode_flag from it, for the homogeneity check.
      /// </summary>
      private class pic_parameter_set_rbsp : Mvc.video_sequence.rbsp
      {
        public ulong pic_parameter_set_id;
        public ulong seq_parameter_set_id;
        public bool entropy_coding_mode_flag;
        public bool pic_order_present_flag;
        public ulong num_slice_groups_minus1;
        public ulong slice_group_map_type;
        public ulong[] run_length_minus1;
        public ulong[] top_left;
        public ulong[] bottom_right;
        public bool slice_group_change_direction_flag;
        public ulong slice_group_change_rate_minus1;
        public ulong pic_size_in_map_units_minus1;
        public ulong[] slice_group_id;
        public ulong num_ref_idx_l0_active_minus1;
        public ulong num_ref_idx_l1_active_minus1;
        public bool weighted_pred_flag;
        public byte weighted_bipred_idc;
        public long pic_init_qp_minus26;
        public long pic_init_qs_minus26;
        public long chroma_qp_index_offset;
        public bool deblocking_filter_control_present_flag;
        public bool constrained_intra_pred_flag;
        public bool redundant_pic_cnt_present_flag;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public pic_parameter_set_rbsp(Mvc.video_sequence.nal_unit unit)
          : base(unit)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Load(Mvc.video_sequence.nal_unit unit)
        {
          this.pic_parameter_set_id = unit.bitReader.GetUe();
          this.seq_parameter_set_id = unit.bitReader.GetUe();
          this.entropy_coding_mode_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.pic_order_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.num_slice_groups_minus1 = unit.bitReader.GetUe();
          // More than 8 slice groups is rejected before any array is sized from the count.
          if (this.num_slice_groups_minus1 > 7UL)
            throw new InvalidDataException("num_slice_groups_minus1 is out of range: " + this.num_slice_groups_minus1.ToString());
          if (this.num_slice_groups_minus1 > 0UL)
          {
            this.slice_group_map_type = unit.bitReader.GetUe();
            switch (this.slice_group_map_type)
            {
              case 0:
                this.run_length_minus1 = new ulong[this.num_slice_groups_minus1 + 1UL];
                for (ulong index = 0; index <= this.num_slice_groups_minus1; ++index)
                  this.run_length_minus1[index] = unit.bitReader.GetUe();
                break;
              case 2:
                this.top_left = new ulong[this.num_slice_groups_minus1 + 1UL];
                this.bottom_right = new ulong[this.num_slice_groups_minus1 + 1UL];
                // For map type 2 the loop stops one short of the array length, so the last entries
                // stay 0.
                for (ulong index = 0; index < this.num_slice_groups_minus1; ++index)
                {
                  this.top_left[index] = unit.bitReader.GetUe();
                  this.bottom_right[index] = unit.bitReader.GetUe();
                }
                break;
              case 3:
              case 4:
              case 5:
                this.slice_group_change_direction_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
                this.slice_group_change_rate_minus1 = unit.bitReader.GetUe();
                break;
              case 6:
                this.pic_size_in_map_units_minus1 = unit.bitReader.GetUe();
                // Each slice_group_id takes ceil(log2(num_slice_groups_minus1 + 1)) bits; for
                // example, 3 groups need 2 bits. The CanRead check keeps a corrupt
                // pic_size_in_map_units_minus1 from looping past the data.
                byte bits = (byte) global::System.Math.Ceiling(global::System.Math.Log((double) (this.num_slice_groups_minus1 + 1UL), 2.0));
                List<ulong> sliceGroupIds = new List<ulong>();
                for (ulong index = 0; index <= this.pic_size_in_map_units_minus1; ++index)
                {
                  if (!unit.bitReader.CanRead(bits))
                    throw new InvalidDataException("pic_size_in_map_units_minus1 exceeds the available data: " + this.pic_size_in_map_units_minus1.ToString());
                  sliceGroupIds.Add(unit.bitReader.GetBits(bits));
                }
                this.slice_group_id = sliceGroupIds.ToArray();
                break;
            }
          }
          this.num_ref_idx_l0_active_minus1 = unit.bitReader.GetUe();
          this.num_ref_idx_l1_active_minus1 = unit.bitReader.GetUe();
          this.weighted_pred_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.weighted_bipred_idc = (byte) unit.bitReader.GetBits((byte) 2);
          this.pic_init_qp_minus26 = unit.bitReader.GetSe();
          this.pic_init_qs_minus26 = unit.bitReader.GetSe();
          this.chroma_qp_index_offset = unit.bitReader.GetSe();
          this.deblocking_filter_control_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.constrained_intra_pred_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.redundant_pic_cnt_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
        }
      }

      /// <summary>
      /// Parsed SPS, also used for subset SPS NALs. Besides Load, it derives bit rate and CPB size
      /// from level and profile limits when the stream carries no HRD values.
      /// </summary>
      private class seq_parameter_set_rbsp : Mvc.video_sequence.rbsp
      {
        public byte profile_idc;
        public bool constraint_set0_flag;
        public bool constraint_set1_flag;
        public bool constraint_set2_flag;
        public bool constraint_set3_flag;
        public byte level_idc;
        public ulong seq_parameter_set_id;
        public ulong chroma_format_idc;
        public bool residual_colour_transform_flag;
        public ulong bit_depth_luma_minus8;
        public ulong bit_depth_chroma_minus8;
        public bool qpprime_y_zero_transform_bypass_flag;
        public bool seq_scaling_matrix_present_flag;
        public ulong log2_max_frame_num_minus4;
        public ulong pic_order_cnt_type;
        public ulong log2_max_pic_order_cnt_lsb_minus4;
        public bool delta_pic_order_always_zero_flag;
        public long offset_for_non_ref_pic;
        public long offset_for_top_to_bottom_field;
        public ulong num_ref_frames_in_pic_order_cnt_cycle;
        public ulong num_ref_frames;
        public bool gaps_in_frame_num_value_allowed_flag;
        public ulong pic_width_in_mbs_minus1;
        public ulong pic_height_in_map_units_minus1;
        public bool frame_mbs_only_flag;
        public bool mb_adaptive_frame_field_flag;
        public bool direct_8x8_inference_flag;
        public bool frame_cropping_flag;
        public ulong frame_crop_left_offset;
        public ulong frame_crop_right_offset;
        public ulong frame_crop_top_offset;
        public ulong frame_crop_bottom_offset;
        public bool vui_parameters_present_flag;
        public Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameter;

        /// <summary>
        /// Maximum bit rate for level_idc, in units that cpbBrNalFactor turns into bits per second.
        /// Level 11 with constraint_set3_flag takes the lower level 1b value, and unlisted levels
        /// get the largest value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ulong MaxBR()
        {
          switch (this.level_idc)
          {
            case 10:
              return 64;
            case 11:
              return this.constraint_set3_flag ? 128UL : 192UL;
            case 12:
              return 384;
            case 13:
              return 768;
            case 20:
              return 2000;
            case 21:
              return 4000;
            case 22:
              return 4000;
            case 30:
              return 10000;
            case 31:
              return 14000;
            case 32:
              return 20000;
            case 40:
              return 20000;
            case 41:
              return 50000;
            case 42:
              return 50000;
            case 50:
              return 135000;
          }
          return 240000;
        }

        /// <summary>
        /// Maximum CPB size per level, using the same scheme as MaxBR.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ulong MaxCPB()
        {
          switch (this.level_idc)
          {
            case 10:
              return 175;
            case 11:
              return this.constraint_set3_flag ? 350UL : 500UL;
            case 12:
              return 1000;
            case 13:
              return 2000;
            case 20:
              return 2000;
            case 21:
              return 4000;
            case 22:
              return 4000;
            case 30:
              return 10000;
            case 31:
              return 14000;
            case 32:
              return 20000;
            case 40:
              return 25000;
            case 41:
              return 62500;
            case 42:
              return 62500;
            case 50:
              return 135000;
          }
          return 240000;
        }

        /// <summary>
        /// Multiplier per profile_idc; profiles not listed, 128 included, use 1200.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ulong cpbBrNalFactor()
        {
          switch (this.profile_idc)
          {
            case 100:
              return 1500;
            case 110:
              return 3600;
            case 122:
              return 4800;
            case 144:
              return 4800;
            default:
              return 1200;
          }
        }

        /// <summary>
        /// Builds HRD values as if the stream signalled the level maximum. Rate and size are capped
        /// at 40000000 and 30000000, shifted right by 6 and 4, and their trailing zero bits are
        /// moved into the scale. For profile 128 at level 41: 1200 * 50000 is capped to 40000000,
        /// and &gt;&gt; 6 gives 625000 = 78125 * 2^3, so scale 3 and value 78124. For the CPB, 1200
        /// * 62500 is capped to 30000000, and &gt;&gt; 4 gives 1875000, so scale 3 and value
        /// 234374.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetHRDParameters(out byte bit_rate_scale, out byte cpb_size_scale, out ulong bit_rate_value_minus1, out ulong cpb_size_value_minus1, out ulong initial_cpb_removal_delay)
        {
          bit_rate_value_minus1 = this.cpbBrNalFactor() * this.MaxBR();
          if (bit_rate_value_minus1 > 40000000UL)
            bit_rate_value_minus1 = 40000000UL;
          bit_rate_value_minus1 >>= 6;
          cpb_size_value_minus1 = this.cpbBrNalFactor() * this.MaxCPB();
          if (cpb_size_value_minus1 > 30000000UL)
            cpb_size_value_minus1 = 30000000UL;
          cpb_size_value_minus1 >>= 4;
          // Computed before the scales are split off. In the example above this is 90000 *
          // 30000000 / 40000000 = 67500.
          initial_cpb_removal_delay = 90000UL * (cpb_size_value_minus1 << 4) / (bit_rate_value_minus1 << 6);
          bit_rate_scale = (byte) 0;
          while (bit_rate_value_minus1 % 2UL == 0UL)
          {
            ++bit_rate_scale;
            bit_rate_value_minus1 >>= 1;
          }
          bit_rate_value_minus1 = bit_rate_value_minus1 - 1UL;
          cpb_size_scale = (byte) 0;
          while (cpb_size_value_minus1 % 2UL == 0UL)
          {
            ++cpb_size_scale;
            cpb_size_value_minus1 >>= 1;
          }
          cpb_size_value_minus1 = cpb_size_value_minus1 - 1UL;
        }

        /// <summary>
        /// Rebuilds bits per second as (value + 1) &lt;&lt; (6 + scale) and CPB bits as (value + 1)
        /// &lt;&lt; (4 + scale); + binds tighter than &lt;&lt;. It uses the first NAL HRD entry
        /// when present, otherwise the level limits. With the example in GetHRDParameters it
        /// returns 78125 &lt;&lt; 9 = 40000000 and 234375 &lt;&lt; 7 = 30000000.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetBitRateAndCpbSize(out ulong bit_rate, out ulong cpb_size)
        {
          byte bitRateScale;
          byte cpbSizeScale;
          ulong bit_rate_value_minus1;
          ulong cpb_size_value_minus1;
          if (this.vui_parameter != null && this.vui_parameter.nal_hrd_parameters != null)
          {
            bitRateScale = this.vui_parameter.nal_hrd_parameters.bit_rate_scale;
            bit_rate_value_minus1 = this.vui_parameter.nal_hrd_parameters.bit_rate_value_minus1[0];
            cpbSizeScale = this.vui_parameter.nal_hrd_parameters.cpb_size_scale;
            cpb_size_value_minus1 = this.vui_parameter.nal_hrd_parameters.cpb_size_value_minus1[0];
          }
          else
          {
            ulong initial_cpb_removal_delay;
            this.GetHRDParameters(out bitRateScale, out cpbSizeScale, out bit_rate_value_minus1, out cpb_size_value_minus1, out initial_cpb_removal_delay);
          }
          bit_rate = bit_rate_value_minus1 + 1UL << 6 + bitRateScale;
          cpb_size = cpb_size_value_minus1 + 1UL << 4 + cpbSizeScale;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public seq_parameter_set_rbsp(Mvc.video_sequence.nal_unit unit)
          : base(unit)
        {
        }

        /// <summary>
        /// Reads and discards a scaling list only to move the reader past it. Each delta is added
        /// modulo 256, and once nextScale is 0 no more deltas are read for the list. For example,
        /// deltas 2 then -10 starting from 8 give 10 then 0, which ends the reads.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void scaling_list(BitArrayReader bitReader, byte sizeOfScalingList)
        {
          byte lastScale = (byte) 8;
          byte nextScale = (byte) 8;
          for (byte index = 0; index < sizeOfScalingList; ++index)
          {
            if (nextScale != 0)
            {
              long deltaScale = bitReader.GetSe();
              nextScale = (byte) (((long) lastScale + deltaScale + 256L) % 256L);
            }
            lastScale = nextScale != 0 ? nextScale : lastScale;
          }
        }

        /// <summary>
        /// Reads the SPS fields in bitstream order; each conditional read must follow the flags
        /// before it, or every later field shifts. The chroma and scaling fields exist only for the
        /// listed profile_idc values; for other profiles chroma_format_idc stays 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Load(Mvc.video_sequence.nal_unit unit)
        {
          this.profile_idc = (byte) unit.bitReader.GetBits((byte) 8);
          this.constraint_set0_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.constraint_set1_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.constraint_set2_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.constraint_set3_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          // The next four bits are skipped.
          unit.bitReader.GetBits((byte) 4);
          this.level_idc = (byte) unit.bitReader.GetBits((byte) 8);
          this.seq_parameter_set_id = unit.bitReader.GetUe();
          if (this.profile_idc == 100 || this.profile_idc == 110 || this.profile_idc == 122 || this.profile_idc == 244 || this.profile_idc == 44 || this.profile_idc == 83 || this.profile_idc == 86 || this.profile_idc == 118 || this.profile_idc == 128)
          {
            this.chroma_format_idc = unit.bitReader.GetUe();
            if (this.chroma_format_idc == 3UL)
              this.residual_colour_transform_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            this.bit_depth_luma_minus8 = unit.bitReader.GetUe();
            this.bit_depth_chroma_minus8 = unit.bitReader.GetUe();
            this.qpprime_y_zero_transform_bypass_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            this.seq_scaling_matrix_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            if (this.seq_scaling_matrix_present_flag)
            {
              // Eight list flags: the first six lists have 16 entries and the last two have 64.
              for (int index = 0; index < 8; ++index)
              {
                if (unit.bitReader.GetBits((byte) 1) == 1UL)
                {
                  if (index < 6)
                    this.scaling_list(unit.bitReader, (byte) 16);
                  else
                    this.scaling_list(unit.bitReader, (byte) 64);
                }
              }
            }
          }
          this.log2_max_frame_num_minus4 = unit.bitReader.GetUe();
          this.pic_order_cnt_type = unit.bitReader.GetUe();
          if (this.pic_order_cnt_type == 0UL)
          {
            this.log2_max_pic_order_cnt_lsb_minus4 = unit.bitReader.GetUe();
          }
          else if (this.pic_order_cnt_type == 1UL)
          {
            this.delta_pic_order_always_zero_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            this.offset_for_non_ref_pic = unit.bitReader.GetSe();
            this.offset_for_top_to_bottom_field = unit.bitReader.GetSe();
            this.num_ref_frames_in_pic_order_cnt_cycle = unit.bitReader.GetUe();
            // The per-cycle offsets are read only to move past them.
            for (ulong index = 0; index < this.num_ref_frames_in_pic_order_cnt_cycle; ++index)
              unit.bitReader.GetSe();
          }
          this.num_ref_frames = unit.bitReader.GetUe();
          this.gaps_in_frame_num_value_allowed_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.pic_width_in_mbs_minus1 = unit.bitReader.GetUe();
          this.pic_height_in_map_units_minus1 = unit.bitReader.GetUe();
          this.frame_mbs_only_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          if (!this.frame_mbs_only_flag)
            this.mb_adaptive_frame_field_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.direct_8x8_inference_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          this.frame_cropping_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          if (this.frame_cropping_flag)
          {
            this.frame_crop_left_offset = unit.bitReader.GetUe();
            this.frame_crop_right_offset = unit.bitReader.GetUe();
            this.frame_crop_top_offset = unit.bitReader.GetUe();
            this.frame_crop_bottom_offset = unit.bitReader.GetUe();
          }
          this.vui_parameters_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
          if (this.vui_parameters_present_flag)
            this.vui_parameter = new Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters(unit);
        }

        /// <summary>
        /// HRD parameters with one array entry per CPB, cpb_cnt_minus1 + 1 in all. Values above 31
        /// are rejected before the arrays are allocated.
        /// </summary>
        public class hrd_parameters : Mvc.video_sequence.rbsp
        {
          public ulong cpb_cnt_minus1;
          public byte bit_rate_scale;
          public byte cpb_size_scale;
          public ulong[] bit_rate_value_minus1;
          public ulong[] cpb_size_value_minus1;
          public bool[] cbr_flag;
          public byte initial_cpb_removal_delay_length_minus1;
          public byte cpb_removal_delay_length_minus1;
          public byte dpb_output_delay_length_minus1;
          public byte time_offset_length;

          [MethodImpl(MethodImplOptions.NoInlining)]
          public hrd_parameters(Mvc.video_sequence.nal_unit unit)
            : base(unit)
          {
          }

          [MethodImpl(MethodImplOptions.NoInlining)]
          public override void Load(Mvc.video_sequence.nal_unit unit)
          {
            this.cpb_cnt_minus1 = unit.bitReader.GetUe();
            if (this.cpb_cnt_minus1 > 31UL)
              throw new InvalidDataException("cpb_cnt_minus1 is out of range: " + this.cpb_cnt_minus1.ToString());
            this.bit_rate_scale = (byte) unit.bitReader.GetBits((byte) 4);
            this.cpb_size_scale = (byte) unit.bitReader.GetBits((byte) 4);
            this.bit_rate_value_minus1 = new ulong[this.cpb_cnt_minus1 + 1UL];
            this.cpb_size_value_minus1 = new ulong[this.cpb_cnt_minus1 + 1UL];
            this.cbr_flag = new bool[this.cpb_cnt_minus1 + 1UL];
            for (ulong index = 0; index <= this.cpb_cnt_minus1; ++index)
            {
              this.bit_rate_value_minus1[index] = unit.bitReader.GetUe();
              this.cpb_size_value_minus1[index] = unit.bitReader.GetUe();
              this.cbr_flag[index] = unit.bitReader.GetBits((byte) 1) == 1UL;
            }
            this.initial_cpb_removal_delay_length_minus1 = (byte) unit.bitReader.GetBits((byte) 5);
            this.cpb_removal_delay_length_minus1 = (byte) unit.bitReader.GetBits((byte) 5);
            this.dpb_output_delay_length_minus1 = (byte) unit.bitReader.GetBits((byte) 5);
            this.time_offset_length = (byte) unit.bitReader.GetBits((byte) 5);
          }
        }

        /// <summary>
        /// VUI fields in bitstream order. An extended SAR (idc 255) adds two 16-bit fields,
        /// low_delay_hrd_flag exists only when either HRD set is present, and the fields after
        /// bitstream_restriction_flag are read only when it is set.
        /// </summary>
        public class vui_parameters : Mvc.video_sequence.rbsp
        {
          public bool aspect_ratio_info_present_flag;
          public byte aspect_ratio_idc;
          public ushort sar_width;
          public ushort sar_height;
          public bool overscan_info_present_flag;
          public bool overscan_appropriate_flag;
          public bool video_signal_type_present_flag;
          public byte video_format;
          public bool video_full_range_flag;
          public bool colour_description_present_flag;
          public byte colour_primaries;
          public byte transfer_characteristics;
          public byte matrix_coefficients;
          public bool chroma_loc_info_present_flag;
          public long chroma_sample_loc_type_top_field;
          public long chroma_sample_loc_type_bottom_field;
          public bool timing_info_present_flag;
          public uint num_units_in_tick;
          public uint time_scale;
          public bool fixed_frame_rate_flag;
          public bool nal_hrd_parameters_present_flag;
          public Mvc.video_sequence.seq_parameter_set_rbsp.hrd_parameters nal_hrd_parameters;
          public bool vcl_hrd_parameters_present_flag;
          public Mvc.video_sequence.seq_parameter_set_rbsp.hrd_parameters vcl_hrd_parameters;
          public bool low_delay_hrd_flag;
          public bool pic_struct_present_flag;
          public bool bitstream_restriction_flag;
          public bool motion_vectors_over_pic_boundaries_flag;
          public ulong max_bytes_per_pic_denom;
          public ulong max_bits_per_mb_denom;
          public ulong log2_max_mv_length_horizontal;
          public ulong log2_max_mv_length_vertical;
          public ulong num_reorder_frames;
          public ulong max_dec_frame_buffering;

          [MethodImpl(MethodImplOptions.NoInlining)]
          public vui_parameters(Mvc.video_sequence.nal_unit unit)
            : base(unit)
          {
          }

          [MethodImpl(MethodImplOptions.NoInlining)]
          public override void Load(Mvc.video_sequence.nal_unit unit)
          {
            this.aspect_ratio_info_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            if (this.aspect_ratio_info_present_flag)
            {
              this.aspect_ratio_idc = (byte) unit.bitReader.GetBits((byte) 8);
              if (this.aspect_ratio_idc == 255)
              {
                this.sar_width = (ushort) unit.bitReader.GetBits((byte) 16);
                this.sar_height = (ushort) unit.bitReader.GetBits((byte) 16);
              }
            }
            this.overscan_info_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            if (this.overscan_info_present_flag)
              this.overscan_appropriate_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            this.video_signal_type_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            if (this.video_signal_type_present_flag)
            {
              this.video_format = (byte) unit.bitReader.GetBits((byte) 3);
              this.video_full_range_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
              this.colour_description_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
              if (this.colour_description_present_flag)
              {
                this.colour_primaries = (byte) unit.bitReader.GetBits((byte) 8);
                this.transfer_characteristics = (byte) unit.bitReader.GetBits((byte) 8);
                this.matrix_coefficients = (byte) unit.bitReader.GetBits((byte) 8);
              }
            }
            this.chroma_loc_info_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            if (this.chroma_loc_info_present_flag)
            {
              this.chroma_sample_loc_type_top_field = (long) unit.bitReader.GetUe();
              this.chroma_sample_loc_type_bottom_field = (long) unit.bitReader.GetUe();
            }
            this.timing_info_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            if (this.timing_info_present_flag)
            {
              this.num_units_in_tick = (uint) unit.bitReader.GetBits((byte) 32);
              this.time_scale = (uint) unit.bitReader.GetBits((byte) 32);
              this.fixed_frame_rate_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            }
            this.nal_hrd_parameters_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            if (this.nal_hrd_parameters_present_flag)
              this.nal_hrd_parameters = new Mvc.video_sequence.seq_parameter_set_rbsp.hrd_parameters(unit);
            this.vcl_hrd_parameters_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            if (this.vcl_hrd_parameters_present_flag)
              this.vcl_hrd_parameters = new Mvc.video_sequence.seq_parameter_set_rbsp.hrd_parameters(unit);
            if (this.nal_hrd_parameters_present_flag || this.vcl_hrd_parameters_present_flag)
              this.low_delay_hrd_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            this.pic_struct_present_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            this.bitstream_restriction_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            if (!this.bitstream_restriction_flag)
              return;
            this.motion_vectors_over_pic_boundaries_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
            this.max_bytes_per_pic_denom = unit.bitReader.GetUe();
            this.max_bits_per_mb_denom = unit.bitReader.GetUe();
            this.log2_max_mv_length_horizontal = unit.bitReader.GetUe();
            this.log2_max_mv_length_vertical = unit.bitReader.GetUe();
            this.num_reorder_frames = unit.bitReader.GetUe();
            this.max_dec_frame_buffering = unit.bitReader.GetUe();
          }
        }
      }

      /// <summary>
      /// Base for the SEI structures, whose parsing depends on VUI and HRD field lengths.
      /// vui_parameters is stored before Load runs, because Load reads it.
      /// number_of_offset_sequences starts at 32, the value this code treats as not yet found.
      /// </summary>
      private abstract class rbsp_with_vui
      {
        protected Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters;
        public byte number_of_offset_sequences;
        public byte number_of_displayed_frames_in_GOP;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public rbsp_with_vui(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters)
        {
          this.number_of_offset_sequences = (byte) 32;
          this.vui_parameters = vui_parameters;
          this.Load(unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public rbsp_with_vui(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters, byte number_of_offset_sequences)
        {
          // The second constructor sets 32, then overwrites it with the caller's count before Load
          // runs.
          this.number_of_offset_sequences = (byte) 32;
          this.vui_parameters = vui_parameters;
          this.number_of_offset_sequences = number_of_offset_sequences;
          this.Load(unit);
        }

        public abstract void Load(Mvc.video_sequence.nal_unit unit);
      }

      /// <summary>
      /// One SEI NAL. It parses successive sei_message entries and copies the timing fields from
      /// the first one that has pic_timing.
      /// </summary>
      private class sei_rbsp : Mvc.video_sequence.rbsp_with_vui
      {
        public bool time_set;
        public bool delays_set;
        public ulong cpb_removal_delay;
        public ulong dpb_output_delay;
        public byte pic_struct;
        public int num_clock_TS;
        public List<Mvc.video_sequence.sei_rbsp.sei_message> sei_message_list;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public sei_rbsp(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters, byte number_of_offset_sequences)
          : base(unit, vui_parameters, number_of_offset_sequences)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Load(Mvc.video_sequence.nal_unit unit)
        {
          // An empty payload leaves sei_message_list null; frame_info.time skips it, and
          // ParseRbspes catches the error.
          if (!unit.bitReader.CanRead())
            return;
          this.sei_message_list = new List<Mvc.video_sequence.sei_rbsp.sei_message>();
          bool first = true;
          // Running out of data partway through a message keeps the messages already added.
          try
          {
            do
            {
              Mvc.video_sequence.sei_rbsp.sei_message value = new Mvc.video_sequence.sei_rbsp.sei_message(unit, this.vui_parameters, this.number_of_offset_sequences);
              if (first && value.pic_timing_value != null)
              {
                this.time_set = true;
                this.cpb_removal_delay = value.pic_timing_value.cpb_removal_delay;
                this.dpb_output_delay = value.pic_timing_value.dpb_output_delay;
                this.delays_set = value.pic_timing_value.delays_set;
                this.pic_struct = value.pic_timing_value.pic_struct;
                this.num_clock_TS = value.pic_timing_value.NumClockTS;
                first = false;
              }
              this.sei_message_list.Add(value);
              // Stops when less than a byte remains, or when MoreRbspData says only trailing bits
              // are left.
              if (!unit.bitReader.CanRead((byte) 8))
                break;
            }
            while (unit.bitReader.MoreRbspData);
          }
          catch (UeofException)
          {
          }
        }

        /// <summary>
        /// One SEI message. payloadType and payloadSize are each a sum of bytes in which 255 means
        /// another byte follows; for example, bytes 255 and 10 give 265.
        /// </summary>
        public class sei_message : Mvc.video_sequence.rbsp_with_vui
        {
          public Mvc.video_sequence.sei_rbsp.sei_message.buffering_period buffering_period_value;
          public Mvc.video_sequence.sei_rbsp.sei_message.pic_timing pic_timing_value;

          [MethodImpl(MethodImplOptions.NoInlining)]
          public sei_message(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters)
            : base(unit, vui_parameters)
          {
          }

          [MethodImpl(MethodImplOptions.NoInlining)]
          public sei_message(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters, byte number_of_offset_sequences)
            : base(unit, vui_parameters, number_of_offset_sequences)
          {
          }

          [MethodImpl(MethodImplOptions.NoInlining)]
          public override void Load(Mvc.video_sequence.nal_unit unit)
          {
            int payloadType = 0;
            byte value;
            do
            {
              // Too little data ends parsing quietly, leaving both payload fields null.
              if (!unit.bitReader.CanRead((byte) 8))
                return;
              value = (byte) unit.bitReader.GetBits((byte) 8);
              payloadType += (int) value;
            }
            while (value == 255);
            int payloadSize = 0;
            do
            {
              if (!unit.bitReader.CanRead((byte) 8))
                return;
              value = (byte) unit.bitReader.GetBits((byte) 8);
              payloadSize += (int) value;
            }
            while (value == 255);
            switch (payloadType)
            {
              case 0:
                this.buffering_period_value = new Mvc.video_sequence.sei_rbsp.sei_message.buffering_period(unit, this.vui_parameters);
                break;
              case 1:
                this.pic_timing_value = new Mvc.video_sequence.sei_rbsp.sei_message.pic_timing(unit, this.vui_parameters);
                break;
              default:
                // An unrecognized payload of 33 to 400 bytes, while the offset count is still
                // unknown, is searched for a fixed byte signature. After a match the code reads
                // number_of_offset_sequences and number_of_displayed_frames_in_GOP and skips the
                // per-frame entries. The reader is then rewound to the payload start and the whole
                // payload is skipped, so the search never changes where the next message begins.
                if (payloadSize >= 33 && payloadSize <= 400 && this.number_of_offset_sequences == 32)
                {
                  int bufferPos = unit.bitReader.GetBufferPos();
                  byte bufferPosAdditional = unit.bitReader.GetBufferPosAdditional();
                  while (unit.bitReader.CanRead() && unit.bitReader.MoreRbspData)
                  {
                    if (unit.bitReader.GetBits((byte) 8) == 23UL && unit.bitReader.GetBits((byte) 8) == 238UL && unit.bitReader.GetBits((byte) 8) == 140UL && unit.bitReader.GetBits((byte) 8) == 96UL && unit.bitReader.GetBits((byte) 8) == 248UL && unit.bitReader.GetBits((byte) 8) == 77UL && unit.bitReader.GetBits((byte) 8) == 17UL && unit.bitReader.GetBits((byte) 8) == 217UL && unit.bitReader.GetBits((byte) 8) == 140UL && unit.bitReader.GetBits((byte) 8) == 214UL && unit.bitReader.GetBits((byte) 8) == 8UL && unit.bitReader.GetBits((byte) 8) == 0UL && unit.bitReader.GetBits((byte) 8) == 32UL && unit.bitReader.GetBits((byte) 8) == 12UL && unit.bitReader.GetBits((byte) 8) == 154UL && unit.bitReader.GetBits((byte) 8) == 102UL && unit.bitReader.GetBits((byte) 32) == 1330007364UL)
                    {
                      unit.bitReader.SkipBits(50);
                      this.number_of_offset_sequences = (byte) unit.bitReader.GetBits((byte) 6);
                      this.number_of_displayed_frames_in_GOP = (byte) unit.bitReader.GetBits((byte) 8);
                      unit.bitReader.GetBits((byte) 16);
                      for (int sequence = 0; sequence < (int) this.number_of_offset_sequences; ++sequence)
                      {
                        for (int frame = 0; frame < (int) this.number_of_displayed_frames_in_GOP; ++frame)
                        {
                          unit.bitReader.GetBits((byte) 1);
                          unit.bitReader.GetBits((byte) 7);
                        }
                      }
                      break;
                    }
                  }
                  unit.bitReader.SetPos(bufferPos, bufferPosAdditional);
                }
                unit.bitReader.SkipBits(payloadSize * 8);
                break;
            }
          }

          /// <summary>
          /// Reads initial CPB removal delays and offsets, sized by the HRD delay-length fields.
          /// NAL entries come first in the arrays, followed by VCL entries when both sets exist.
          /// vui_parameters must not be null here.
          /// </summary>
          public class buffering_period : Mvc.video_sequence.rbsp_with_vui
          {
            public ulong seq_parameter_set_id;
            public long[] initial_cpb_removal_delay;
            public long[] initial_cpb_removal_delay_offset;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public buffering_period(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters)
              : base(unit, vui_parameters)
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void Load(Mvc.video_sequence.nal_unit unit)
            {
              List<long> delays = null;
              List<long> delayOffsets = null;
              this.seq_parameter_set_id = unit.bitReader.GetUe();
              if (this.vui_parameters.nal_hrd_parameters_present_flag)
              {
                if (delays == null)
                  delays = new List<long>();
                if (delayOffsets == null)
                  delayOffsets = new List<long>();
                // For example, initial_cpb_removal_delay_length_minus1 23 gives 24-bit fields.
                byte numbits = (byte) (this.vui_parameters.nal_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                for (ulong index = 0; index <= this.vui_parameters.nal_hrd_parameters.cpb_cnt_minus1; ++index)
                {
                  delays.Add((long) unit.bitReader.GetBits(numbits));
                  delayOffsets.Add((long) unit.bitReader.GetBits(numbits));
                }
              }
              if (this.vui_parameters.vcl_hrd_parameters_present_flag)
              {
                if (delays == null)
                  delays = new List<long>();
                if (delayOffsets == null)
                  delayOffsets = new List<long>();
                byte numbits = (byte) (this.vui_parameters.vcl_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                for (ulong index = 0; index <= this.vui_parameters.vcl_hrd_parameters.cpb_cnt_minus1; ++index)
                {
                  delays.Add((long) unit.bitReader.GetBits(numbits));
                  delayOffsets.Add((long) unit.bitReader.GetBits(numbits));
                }
              }
              if (delays != null)
                this.initial_cpb_removal_delay = delays.ToArray();
              if (delayOffsets == null)
                return;
              this.initial_cpb_removal_delay_offset = delayOffsets.ToArray();
            }
          }

          /// <summary>
          /// Reads a nesting header. Each 10-bit view id is read and dropped, leaving only the
          /// flags, the counts and sei_op_temporal_id.
          /// </summary>
          public class mvc_scalable_nesting : Mvc.video_sequence.rbsp
          {
            public byte operation_point_flag;
            public byte all_view_components_in_au_flag;
            public long num_view_components_minus1;
            public long num_view_components_op_minus1;
            public byte sei_op_temporal_id;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public mvc_scalable_nesting(Mvc.video_sequence.nal_unit unit)
              : base(unit)
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void Load(Mvc.video_sequence.nal_unit unit)
            {
              this.operation_point_flag = (byte) unit.bitReader.GetBits((byte) 1);
              if (this.operation_point_flag != 0)
              {
                this.all_view_components_in_au_flag = (byte) unit.bitReader.GetBits((byte) 1);
                if (this.all_view_components_in_au_flag == 0)
                  return;
                this.num_view_components_minus1 = (long) unit.bitReader.GetUe();
                for (int index = 0; (long) index <= this.num_view_components_minus1; ++index)
                  unit.bitReader.GetBits((byte) 10);
              }
              else
              {
                this.num_view_components_op_minus1 = (long) unit.bitReader.GetUe();
                for (int index = 0; (long) index <= this.num_view_components_op_minus1; ++index)
                  unit.bitReader.GetBits((byte) 10);
                this.sei_op_temporal_id = (byte) unit.bitReader.GetBits((byte) 3);
              }
            }
          }

          /// <summary>
          /// Reads the CPB and DPB delays when an HRD set is present. If pic_struct_present_flag is
          /// set, it then reads pic_struct followed by one clock timestamp loop per NumClockTS.
          /// </summary>
          public class pic_timing : Mvc.video_sequence.rbsp_with_vui
          {
            public ulong cpb_removal_delay;
            public ulong dpb_output_delay;
            public bool delays_set;
            public byte pic_struct;
            public int NumClockTS;
            public Mvc.video_sequence.sei_rbsp.sei_message.pic_timing.pic_timing_loop[] pic_timings;

            /// <summary>
            /// Timecode from the first clock timestamp. It is null when none were read, and
            /// frame_info.time then moves on to later messages.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Mvc.video_sequence.TimeWithFrames GetTime()
            {
              if (this.pic_timings == null || this.pic_timings.Length == 0)
                return null;
              byte hoursValue = this.pic_timings[0].hours_value;
              byte minutesValue = this.pic_timings[0].minutes_value;
              byte secondsValue = this.pic_timings[0].seconds_value;
              byte nFrames = this.pic_timings[0].n_frames;
              return new Mvc.video_sequence.TimeWithFrames(hoursValue, minutesValue, secondsValue, nFrames);
            }

            /// <summary>
            /// Clock timestamps per pic_struct: one for a frame or single field, two for a field
            /// pair or doubled frame, three for three fields or a tripled frame. Values above 8
            /// give 0, so no loops are read.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private int GetNumClockTS(byte pic_struct)
            {
              switch (pic_struct)
              {
                case 0:
                case 1:
                case 2:
                  return 1;
                case 3:
                case 4:
                case 7:
                  return 2;
                case 5:
                case 6:
                case 8:
                  return 3;
                default:
                  return 0;
              }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public pic_timing(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters)
              : base(unit, vui_parameters)
            {
              this.vui_parameters = vui_parameters;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void Load(Mvc.video_sequence.nal_unit unit)
            {
              if (this.vui_parameters.nal_hrd_parameters_present_flag || this.vui_parameters.vcl_hrd_parameters_present_flag)
              {
                // Bit lengths come from the NAL HRD set when present, else from the VCL set; for
                // example, cpb_removal_delay_length_minus1 23 reads 24 bits.
                byte numbits = (byte) (this.vui_parameters.nal_hrd_parameters_present_flag ? this.vui_parameters.nal_hrd_parameters.cpb_removal_delay_length_minus1 + 1 : (this.vui_parameters.vcl_hrd_parameters_present_flag ? this.vui_parameters.vcl_hrd_parameters.cpb_removal_delay_length_minus1 + 1 : 24));
                byte numbits2 = (byte) (this.vui_parameters.nal_hrd_parameters_present_flag ? this.vui_parameters.nal_hrd_parameters.dpb_output_delay_length_minus1 + 1 : (this.vui_parameters.vcl_hrd_parameters_present_flag ? this.vui_parameters.vcl_hrd_parameters.dpb_output_delay_length_minus1 + 1 : 24));
                this.cpb_removal_delay = unit.bitReader.GetBits(numbits);
                this.dpb_output_delay = unit.bitReader.GetBits(numbits2);
                this.delays_set = true;
              }
              if (!this.vui_parameters.pic_struct_present_flag)
                return;
              this.pic_struct = (byte) unit.bitReader.GetBits((byte) 4);
              this.NumClockTS = this.GetNumClockTS(this.pic_struct);
              this.pic_timings = new Mvc.video_sequence.sei_rbsp.sei_message.pic_timing.pic_timing_loop[this.NumClockTS];
              for (int index = 0; index < this.NumClockTS; ++index)
                this.pic_timings[index] = new Mvc.video_sequence.sei_rbsp.sei_message.pic_timing.pic_timing_loop(unit, this.vui_parameters);
            }

            /// <summary>
            /// One clock timestamp. Fields not signalled stay 0, so a timestamp carrying only
            /// seconds has 0 minutes and 0 hours.
            /// </summary>
            public class pic_timing_loop : Mvc.video_sequence.rbsp_with_vui
            {
              private bool clock_timestamp_flag;
              private byte ct_type;
              private bool nuit_field_based_flag;
              private byte counting_type;
              private bool full_timestamp_flag;
              private bool discontinuity_flag;
              private bool cnt_dropped_flag;
              public byte n_frames;
              public byte seconds_value;
              public byte minutes_value;
              public byte hours_value;
              private bool seconds_flag;
              private bool minutes_flag;
              private bool hours_flag;
              private byte time_offset_length;
              private long time_offset;

              [MethodImpl(MethodImplOptions.NoInlining)]
              public pic_timing_loop(Mvc.video_sequence.nal_unit unit, Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters)
                : base(unit, vui_parameters)
              {
                this.vui_parameters = vui_parameters;
              }

              [MethodImpl(MethodImplOptions.NoInlining)]
              public override void Load(Mvc.video_sequence.nal_unit unit)
              {
                this.clock_timestamp_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
                if (!this.clock_timestamp_flag)
                  return;
                this.ct_type = (byte) unit.bitReader.GetBits((byte) 2);
                this.nuit_field_based_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
                this.counting_type = (byte) unit.bitReader.GetBits((byte) 5);
                this.full_timestamp_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
                this.discontinuity_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
                this.cnt_dropped_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
                this.n_frames = (byte) unit.bitReader.GetBits((byte) 8);
                // With full_timestamp_flag, seconds, minutes and hours are all present. Otherwise
                // each is present only when its own flag is set and the one before it was present.
                if (this.full_timestamp_flag)
                {
                  this.seconds_value = (byte) unit.bitReader.GetBits((byte) 6);
                  this.minutes_value = (byte) unit.bitReader.GetBits((byte) 6);
                  this.hours_value = (byte) unit.bitReader.GetBits((byte) 5);
                }
                else
                {
                  this.seconds_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
                  if (this.seconds_flag)
                  {
                    this.seconds_value = (byte) unit.bitReader.GetBits((byte) 6);
                    this.minutes_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
                    if (this.minutes_flag)
                    {
                      this.minutes_value = (byte) unit.bitReader.GetBits((byte) 6);
                      this.hours_flag = unit.bitReader.GetBits((byte) 1) == 1UL;
                      if (this.hours_flag)
                        this.hours_value = (byte) unit.bitReader.GetBits((byte) 5);
                    }
                  }
                }
                // The time_offset length comes from whichever HRD set exists, NAL first; a length
                // of 0 means there is no time_offset.
                this.time_offset_length = this.vui_parameters.nal_hrd_parameters_present_flag ? this.vui_parameters.nal_hrd_parameters.time_offset_length : (this.vui_parameters.vcl_hrd_parameters_present_flag ? this.vui_parameters.vcl_hrd_parameters.time_offset_length : (byte) 25);
                if (this.time_offset_length <= (byte) 0)
                  return;
                this.time_offset = (long) unit.bitReader.GetBits(this.time_offset_length);
                // Sign-extends a time_offset_length-bit value. For example, length 5 and raw 30
                // (binary 11110) has bit 4 set; ~30 & 31 is 1, plus 1 is 2, giving -2.
                if ((this.time_offset & (long) (1 << (int) this.time_offset_length - 1)) == 0L)
                  return;
                this.time_offset = -((~this.time_offset & (long) ((1 << (int) this.time_offset_length) - 1)) + 1L);
              }
            }
          }
        }
      }

      /// <summary>
      /// One NAL unit cut from a frame's buffer, with its start code still in front.
      /// </summary>
      private class nal_unit
      {
        public byte nal_ref_idc;
        public byte nal_unit_type;
        public byte before0count;
        public BitArrayReader bitReader;

        /// <summary>
        /// Removes emulation prevention bytes: a 3 preceded by two zeros in the input is dropped,
        /// so 00 00 03 01 becomes 00 00 01. The test looks at the input array, not the result.
        /// startIndex must be at least 2 for the look-back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] Clear003(byte[] inArray, int startIndex)
        {
          byte[] result = new byte[inArray.Length];
          int length = 0;
          for (int index = startIndex; index < inArray.Length; ++index)
          {
            if (inArray[index] != 3 || inArray[index - 1] != 0 || inArray[index - 2] != 0)
            {
              result[length] = inArray[index];
              ++length;
            }
          }
          Array.Resize<byte>(ref result, length);
          return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public nal_unit(byte[] inArray)
        {
          // A 00 00 01 start code puts the NAL header at index 3; otherwise a 00 00 00 01 code is
          // assumed, with the header at index 4. before0count is then 2 or 3.
          int headerIndex = inArray[2] == 1 ? 3 : 4;
          this.before0count = (byte) (headerIndex - 1);
          // nal_ref_idc is bits 5-6 of the header byte and nal_unit_type is the low 5 bits; for
          // example, 0x65 gives 3 and 5.
          this.nal_ref_idc = (byte) (inArray[headerIndex] >> 5 & 3);
          this.nal_unit_type = (byte) (inArray[headerIndex] & 31);
          // Types 16 and 20 carry three more header bytes, which are skipped so the reader starts
          // at the payload.
          if (this.nal_unit_type == 16 || this.nal_unit_type == 20)
            headerIndex += 3;
          this.bitReader = new BitArrayReader(this.Clear003(inArray, headerIndex + 1));
        }
      }

      /// <summary>
      /// Everything kept for one frame: the NALs parsed by ParseRbspes, the stream offset and size
      /// from FillBuffer, and the index and B-count values GetNextGOP computes.
      /// </summary>
      private class frame_info
      {
        public Mvc.video_sequence.access_unit_delimiter_rbsp access_unit_delimiter;
        public Mvc.video_sequence.seq_parameter_set_rbsp seq_parameter_set;
        public Mvc.video_sequence.pic_parameter_set_rbsp pic_parameter_set;
        public Mvc.video_sequence.slice_header sliceheader;
        public List<Mvc.video_sequence.sei_rbsp> sei;
        public long size;
        public long offset;
        /// <summary>
        /// Decode and presentation positions, counted in the field steps of DeltaTfiDivisor;
        /// CalculateTS turns them into timestamps.
        /// </summary>
        public long d_index;
        public long p_index;
        /// <summary>
        /// b_after_count is set on reference frames to the B field-equivalents before the next
        /// reference, and to -1 on B frames. BAfterCount is the same count in whole frames,
        /// adjusted for field pairs.
        /// </summary>
        public double b_after_count;
        public int BAfterCount;
        public bool end_of_stream;
        public byte number_of_offset_sequences;

        /// <summary>
        /// The first SEI with timing wins. Without one, a field slice gives 1 and a frame slice
        /// gives 0; with no slice header at all, the result is 255.
        /// </summary>
        public byte pic_struct
        {
          [MethodImpl(MethodImplOptions.NoInlining)]
          get
          {
            if (this.sei != null)
            {
              foreach (Mvc.video_sequence.sei_rbsp seiRbsp in this.sei)
              {
                if (seiRbsp.time_set)
                  return seiRbsp.pic_struct;
              }
            }
            if (this.sliceheader != null)
              return this.sliceheader.field_pic_flag ? (byte) 1 : (byte) 0;
            return byte.MaxValue;
          }
        }

        /// <summary>
        /// How many field steps this picture occupies: 2 for a frame, 1 for a single field, 3 for
        /// three fields, 4 for a doubled frame and 6 for a tripled one. 255 and any other value
        /// count as 2.
        /// </summary>
        public byte DeltaTfiDivisor
        {
          [MethodImpl(MethodImplOptions.NoInlining)]
          get
          {
            switch (this.pic_struct)
            {
              case 0:
              case 3:
              case 4:
                return 2;
              case 1:
              case 2:
                return 1;
              case 5:
              case 6:
                return 3;
              case 7:
                return 4;
              case 8:
                return 6;
              default:
                return 2;
            }
          }
        }

        /// <summary>
        /// A single field maps to primary_pic_type * 2 + pic_struct + 3; for example, type 2 with
        /// pic_struct 2 gives 9. Anything else gives primary_pic_type + 1. access_unit_delimiter
        /// must be set.
        /// </summary>
        public byte MuiPicType
        {
          [MethodImpl(MethodImplOptions.NoInlining)]
          get
          {
            if (this.pic_struct == 1 || this.pic_struct == 2)
              return (byte) (this.access_unit_delimiter.primary_pic_type * 2 + this.pic_struct + 3);
            return (byte) (this.access_unit_delimiter.primary_pic_type + 1);
          }
        }

        /// <summary>
        /// The first non-null timecode across all SEI messages, otherwise a zero timecode.
        /// </summary>
        public Mvc.video_sequence.TimeWithFrames time
        {
          [MethodImpl(MethodImplOptions.NoInlining)]
          get
          {
            if (this.sei != null)
            {
              foreach (Mvc.video_sequence.sei_rbsp seiRbsp in this.sei)
              {
                if (seiRbsp.sei_message_list != null)
                {
                  foreach (Mvc.video_sequence.sei_rbsp.sei_message seiMessage in seiRbsp.sei_message_list)
                  {
                    if (seiMessage.pic_timing_value != null)
                    {
                      Mvc.video_sequence.TimeWithFrames time = seiMessage.pic_timing_value.GetTime();
                      if (time != null)
                        return time;
                    }
                  }
                }
              }
            }
            return new Mvc.video_sequence.TimeWithFrames();
          }
        }

        /// <summary>
        /// 32 marks the offset-sequence count as unknown until an SEI supplies one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public frame_info()
        {
          this.number_of_offset_sequences = (byte) 32;
        }
      }

      /// <summary>
      /// Splits the input into frames and groups them into GOPs. buffer gathers bytes up to the
      /// next frame marker, and buffered_frame_nals holds the frame that opened the next GOP.
      /// start_gop and dts_offset carry the decode index across calls. vui_parameters is the VUI
      /// taken from a GOP's first frame and reused for SEI parsing in frames without an SPS.
      /// </summary>
      private class GOPsMaker
      {
        private int bufferCurrentLength;
        private byte[] buffer;
        private int bufferPosition;
        private long start_gop;
        private int dts_offset;
        private BufferedStream bsr;
        private Mvc.video_sequence.GOPsMaker.FrameNals buffered_frame_nals;
        private List<Mvc.video_sequence.GOPsMaker.FrameNals> GOPFrames;
        private Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters;

        /// <summary>
        /// Reads byte by byte into buffer until three zero bytes, a 1 and a 24 have just been
        /// stored, or the stream ends, growing the buffer by 102400 bytes whenever it is full. On a
        /// marker, size excludes the five marker bytes and the method returns true. At end of
        /// stream it returns false, with size covering everything from offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool FillBuffer(BufferedStream bsr, out long offset, out long size)
        {
          long position = bsr.Position;
          long length = bsr.Length;
          // After a marker, bufferPosition is 5, so offset lands where that marker started in the
          // stream.
          offset = position - (long) this.bufferPosition;
          while (position < length)
          {
            if (this.bufferPosition == this.bufferCurrentLength)
            {
              this.bufferCurrentLength += 102400;
              Array.Resize<byte>(ref this.buffer, this.bufferCurrentLength);
            }
            this.buffer[this.bufferPosition] = (byte) bsr.ReadByte();
            ++position;
            // bufferPosition > 4 keeps the look-back inside the buffer.
            if (this.bufferPosition > 4 && this.buffer[this.bufferPosition - 4] == 0 && this.buffer[this.bufferPosition - 3] == 0 && this.buffer[this.bufferPosition - 2] == 0 && this.buffer[this.bufferPosition - 1] == 1 && this.buffer[this.bufferPosition] == 24)
            {
              ++this.bufferPosition;
              size = bsr.Position - offset - 5L;
              return true;
            }
            ++this.bufferPosition;
          }
          size = bsr.Position - offset;
          return false;
        }

        /// <summary>
        /// Fills the buffer with one frame and cuts it at every 00 00 01 start code found from
        /// index 5 on. Each piece runs up to the next cut, so the pieces end before the closing
        /// marker; only at end of stream is the tail up to bufferPosition added. After a marker,
        /// bufferPosition drops to 5, so the next call appends after the first five buffered bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GetNextNalUnit(BufferedStream bsr, out List<Mvc.video_sequence.nal_unit> rbspes, out long offset, out long size)
        {
          bool found = this.FillBuffer(bsr, out offset, out size);
          rbspes = new List<Mvc.video_sequence.nal_unit>();
          int sourceIndex = 0;
          for (int index = 5; index < this.bufferPosition - 3; ++index)
          {
            if (this.buffer[index] == 0 && this.buffer[index + 1] == 0 && this.buffer[index + 2] == 1)
            {
              // A zero before the 00 00 01 belongs to a four-byte start code, so the cut moves
              // back one byte.
              int nalStart = this.buffer[index - 1] != 0 ? index : index - 1;
              int length = nalStart - sourceIndex;
              byte[] inArray = new byte[length];
              Array.Copy((Array) this.buffer, sourceIndex, (Array) inArray, 0, length);
              rbspes.Add(new Mvc.video_sequence.nal_unit(inArray));
              sourceIndex = nalStart;
            }
          }
          if (!found && sourceIndex < this.bufferPosition)
          {
            int length = this.bufferPosition - sourceIndex;
            byte[] inArray = new byte[length];
            Array.Copy((Array) this.buffer, sourceIndex, (Array) inArray, 0, length);
            rbspes.Add(new Mvc.video_sequence.nal_unit(inArray));
          }
          if (found)
            this.bufferPosition = 5;
          return found;
        }

        /// <summary>
        /// Turns a frame's NAL list into a frame_info, keeping the first SPS, PPS, AUD and slice
        /// header seen, and every SEI. Order inside the frame matters. A slice parsed before the
        /// frame's SPS gets a null SPS and a partial header. SEI parsing needs either the GOP's
        /// vui_parameters or this frame's SPS VUI.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Mvc.video_sequence.frame_info ParseRbspes(List<Mvc.video_sequence.nal_unit> inList, Mvc.video_sequence.seq_parameter_set_rbsp.vui_parameters vui_parameters, ref int dts_offset, bool GOPstart)
        {
          Mvc.video_sequence.frame_info frameInfo = new Mvc.video_sequence.frame_info();
          foreach (Mvc.video_sequence.nal_unit nalUnit in inList)
          {
            switch (nalUnit.nal_unit_type)
            {
              case 1:
              case 5:
              case 19:
              case 20:
                // Later slices of the same frame are skipped once both the header and the
                // delimiter exist.
                if (frameInfo.access_unit_delimiter == null || frameInfo.sliceheader == null)
                {
                  Mvc.video_sequence.slice_header slice_header = new Mvc.video_sequence.slice_header(nalUnit, frameInfo.seq_parameter_set);
                  if (frameInfo.sliceheader == null)
                    frameInfo.sliceheader = slice_header;
                  if (frameInfo.access_unit_delimiter == null)
                    frameInfo.access_unit_delimiter = slice_header.ToAccessUnitDelimiterRbsp();
                }
                continue;
              case 6:
                if (frameInfo.sei == null)
                  frameInfo.sei = new List<Mvc.video_sequence.sei_rbsp>();
                frameInfo.sei.Add(new Mvc.video_sequence.sei_rbsp(nalUnit, vui_parameters == null ? frameInfo.seq_parameter_set.vui_parameter : vui_parameters, frameInfo.number_of_offset_sequences));
                // An SEI in a GOP-start frame resets the running decode offset to 0; GetNextGOP
                // has already captured the old value.
                if (GOPstart && dts_offset != 0)
                  dts_offset = 0;
                // Keeps an offset-sequence count found in the last message of this SEI. The catch
                // absorbs an SEI whose message list is null or empty.
                try
                {
                  Mvc.video_sequence.sei_rbsp lastSei = frameInfo.sei[frameInfo.sei.Count - 1];
                  Mvc.video_sequence.sei_rbsp.sei_message lastMessage = lastSei.sei_message_list[lastSei.sei_message_list.Count - 1];
                  if (lastMessage.number_of_offset_sequences != 32)
                    frameInfo.number_of_offset_sequences = lastMessage.number_of_offset_sequences;
                }
                catch
                {
                }
                continue;
              // Type 7 is an SPS and 15 a subset SPS; both are parsed by the same Load.
              case 7:
              case 15:
                if (frameInfo.seq_parameter_set == null)
                  frameInfo.seq_parameter_set = new Mvc.video_sequence.seq_parameter_set_rbsp(nalUnit);
                continue;
              case 8:
                if (frameInfo.pic_parameter_set == null)
                  frameInfo.pic_parameter_set = new Mvc.video_sequence.pic_parameter_set_rbsp(nalUnit);
                continue;
              case 9:
                if (frameInfo.access_unit_delimiter == null)
                  frameInfo.access_unit_delimiter = new Mvc.video_sequence.access_unit_delimiter_rbsp(nalUnit);
                continue;
              default:
                continue;
            }
          }
          return frameInfo;
        }

        /// <summary>
        /// Starts with a 1 MiB buffer; bufferCurrentLength tracks the buffer's length as FillBuffer
        /// grows it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GOPsMaker(BufferedStream bsr)
        {
          this.bufferCurrentLength = 1048576;
          this.buffer = new byte[1048576];
          this.bsr = bsr;
        }

        /// <summary>
        /// A frame counts as a GOP start when it carries an SPS or subset SPS NAL.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HaveSeqParameterSet(Mvc.video_sequence.GOPsMaker.FrameNals frameNals)
        {
          foreach (Mvc.video_sequence.nal_unit nal_unit in frameNals.rbspes)
          {
            if (nal_unit.nal_unit_type == (byte) 7 || nal_unit.nal_unit_type == (byte) 15)
              return true;
          }
          return false;
        }

        /// <summary>
        /// primary_pic_type of a frame, taken from the first 3 payload bits of the first AUD if
        /// there is one. Otherwise it is derived from the first slice's slice_type, parsed with no
        /// SPS, and Reset rewinds that slice's reader so ParseRbspes parses it again from the
        /// start. Returns 0 when neither exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte GetFrameType(List<Mvc.video_sequence.nal_unit> nul)
        {
          foreach (Mvc.video_sequence.nal_unit nal_unit in nul)
          {
            if (nal_unit.nal_unit_type == (byte) 9)
              return (byte) (nal_unit.bitReader.buffer[0] >> 5);
          }
          foreach (Mvc.video_sequence.nal_unit unit in nul)
          {
            if (unit.nal_unit_type == (byte) 1 || unit.nal_unit_type == (byte) 5 || unit.nal_unit_type == (byte) 19 || unit.nal_unit_type == (byte) 20)
            {
              byte primaryPicType = new Mvc.video_sequence.slice_header(unit, (Mvc.video_sequence.seq_parameter_set_rbsp) null).ToAccessUnitDelimiterRbsp().primary_pic_type;
              unit.bitReader.Reset();
              return primaryPicType;
            }
          }
          return 0;
        }

        /// <summary>
        /// Returns the frames from one GOP start up to, but not including, the next. The frame that
        /// stops the scan is held in buffered_frame_nals and becomes the first frame of the next
        /// call. not_finish reports whether more data follows. A LastGOPDefective or UeofException
        /// returns null with not_finish false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Mvc.video_sequence.frame_info[] GetNextGOP(out bool not_finish)
        {
          this.GOPFrames = new List<Mvc.video_sequence.GOPsMaker.FrameNals>();
          not_finish = false;
          List<Mvc.video_sequence.frame_info> frameInfoList = new List<Mvc.video_sequence.frame_info>();
          if (this.buffered_frame_nals != null)
            this.GOPFrames.Add(this.buffered_frame_nals);
          try
          {
            do
            {
              Mvc.video_sequence.GOPsMaker.FrameNals frameNals = new Mvc.video_sequence.GOPsMaker.FrameNals();
              not_finish = this.GetNextNalUnit(this.bsr, out frameNals.rbspes, out frameNals.offset, out frameNals.size);
              frameNals.frameType = this.GetFrameType(frameNals.rbspes);
              frameNals.GOPstart = this.HaveSeqParameterSet(frameNals);
              frameNals.end_of_stream = frameNals.rbspes[frameNals.rbspes.Count - 1].nal_unit_type == (byte) 10 || frameNals.rbspes[frameNals.rbspes.Count - 1].nal_unit_type == (byte) 11;
              // On the first call every frame is kept, including the first GOP start. After that,
              // a GOP-start frame is not kept here, because it belongs to the next GOP.
              if (this.buffered_frame_nals == null || !frameNals.GOPstart)
                this.GOPFrames.Add(frameNals);
              if (frameNals.GOPstart || !not_finish)
              {
                if (this.buffered_frame_nals == null)
                {
                  // A first GOP start that also ends a stream closes the GOP on its own.
                  if (frameNals.end_of_stream)
                    break;
                  this.buffered_frame_nals = frameNals;
                }
                else
                {
                  this.buffered_frame_nals = frameNals;
                  break;
                }
              }
            }
            while (not_finish);
            // For each frame whose type is below 2, counts the following non-reference frames up
            // to the next such frame; those frames get -1. Frame 0 is always taken as the first
            // reference. For example, types 0, 2, 2, 1, 2 give counts 2, -1, -1, 1, -1.
            int lastRefIndex = 0;
            int bCount = 0;
            for (int index = 1; index < this.GOPFrames.Count; ++index)
            {
              if (this.GOPFrames[index].frameType < (byte) 2)
              {
                this.GOPFrames[lastRefIndex].BAfterCount = bCount;
                lastRefIndex = index;
                bCount = 0;
              }
              else
              {
                this.GOPFrames[index].BAfterCount = -1;
                ++bCount;
              }
            }
            this.GOPFrames[lastRefIndex].BAfterCount = bCount;
            lastRefIndex = 0;
            // Parses each frame and assigns decode indices. dtsOffset is taken before ParseRbspes
            // may reset dts_offset, and each frame then adds its own field count. For frame 0,
            // start_gop absorbs that offset, so indices stay continuous when the reset happens.
            // With start_gop 0 and dts_offset 24 left from the last GOP, frame 0 gets d_index 24,
            // start_gop becomes 24, dts_offset becomes 0 + 2, and frame 1 gets 24 + 2 = 26.
            double bFields = 0.0;
            for (int index = 0; index < this.GOPFrames.Count; ++index)
            {
              Mvc.video_sequence.GOPsMaker.FrameNals gopFrame = this.GOPFrames[index];
              // Frame 0 uses the VUI kept from the previous GOP, which is null at first. From
              // frame 1 on, the VUI of frame 0's SPS is used, if it has one.
              if (frameInfoList.Count > 0 && frameInfoList[0].seq_parameter_set != null && frameInfoList[0].seq_parameter_set.vui_parameter != null)
                this.vui_parameters = frameInfoList[0].seq_parameter_set.vui_parameter;
              int dtsOffset = this.dts_offset;
              Mvc.video_sequence.frame_info info = this.ParseRbspes(gopFrame.rbspes, this.vui_parameters, ref this.dts_offset, gopFrame.GOPstart);
              info.size = gopFrame.size;
              info.offset = gopFrame.offset;
              info.end_of_stream = gopFrame.end_of_stream;
              this.dts_offset += (int) info.DeltaTfiDivisor;
              info.d_index = this.start_gop + (long) dtsOffset;
              info.BAfterCount = gopFrame.BAfterCount;
              if (index == 0)
                this.start_gop += (long) dtsOffset;
              frameInfoList.Add(info);
              // Same anchoring as the first pass, but in field units from pic_struct and using the
              // parsed delimiter; this pass fills b_after_count.
              if (info.access_unit_delimiter.primary_pic_type < 2)
              {
                frameInfoList[lastRefIndex].b_after_count = bFields;
                lastRefIndex = index;
                bFields = 0.0;
              }
              else
              {
                info.b_after_count = -1.0;
                bFields += info.pic_struct == 1 || info.pic_struct == 2 ? 0.5 : 1.0;
              }
            }
            frameInfoList[lastRefIndex].b_after_count = bFields;
            Mvc.video_sequence.frame_info[] array = frameInfoList.ToArray();
            // For pairs starting at even positions: when both entries are single fields, the first
            // has no B count and the second has one, they share it. For example, 3 becomes 1 and
            // 2.
            for (int index = 0; index < array.Length / 2; ++index)
            {
              Mvc.video_sequence.frame_info firstField = array[index * 2];
              Mvc.video_sequence.frame_info secondField = array[index * 2 + 1];
              if ((firstField.pic_struct == 1 || firstField.pic_struct == 2) && (secondField.pic_struct == 1 || secondField.pic_struct == 2) && firstField.BAfterCount == 0 && secondField.BAfterCount > 0)
              {
                firstField.BAfterCount = secondField.BAfterCount / 2;
                secondField.BAfterCount = secondField.BAfterCount - firstField.BAfterCount;
              }
            }
            for (int index = 0; index < array.Length; ++index)
            {
              Mvc.video_sequence.frame_info frameInfo = array[index];
              // p_index: a B frame (count -1) is presented at its decode index, since (-1 + 1) * 2
              // = 0. A reference with n following B frames is delayed (n + 1) * 2 steps, so 2
              // gives 6. For pic_struct 7 or 8 the count is tripled first, so 2 gives 14.
              frameInfo.p_index = frameInfo.d_index + (long) ((frameInfo.BAfterCount * (frameInfo.pic_struct >= 7 && frameInfo.BAfterCount != -1 ? 3 : 1) + 1) * 2);
            }
            return array;
          }
          catch (LastGOPDefective)
          {
            not_finish = false;
            return (Mvc.video_sequence.frame_info[]) null;
          }
          catch (UeofException)
          {
            not_finish = false;
            return (Mvc.video_sequence.frame_info[]) null;
          }
        }

        /// <summary>
        /// A raw frame before parsing: its NAL list, stream offset and size, the GOP-start flag,
        /// the frame type from GetFrameType, the first-pass B count, and whether its last NAL has
        /// type 10 or 11.
        /// </summary>
        private class FrameNals
        {
          public List<Mvc.video_sequence.nal_unit> rbspes;
          public long offset;
          public long size;
          public bool GOPstart;
          public byte frameType;
          public int BAfterCount;
          public bool end_of_stream;

          [MethodImpl(MethodImplOptions.NoInlining)]
          public FrameNals()
          {
          }
        }
      }
    }
  }
}
