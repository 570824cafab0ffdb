/*
 * Parses an MPEG-2 video elementary stream, checks its stream parameters against fixed sets of
 * allowed values, and writes per-picture index records plus a text summary. CreateMaps picks the
 * output base name, which is either the input name or a hashed path under the MESManager temp
 * directory. It opens the optional .mom binary and .momtxt text writers and passes them, with the
 * reader, to video_sequence.Load. Load reads the first sequence header and extension and derives
 * format, frame rate, aspect, profile, level, bit rate and buffer size. It then parses one run of
 * pictures per pass through video_sequence_loop1, which builds a video_sequence_loop2 per picture
 * from the header classes further down. Findings go into an ErrorWarningList that is handed out
 * through the progress delegate. After Load returns, CreateMaps closes the writers and can write a
 * .mes key/value file from the fields Load filled.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Muxer.Utils;

namespace Muxer.Mom {
	/// <summary>
	/// The reader opened by the constructor is closed at the end of CreateMaps and is not reopened,
	/// so one instance serves one CreateMaps call.
	/// </summary>
	public class M2v : MediaFile {
		#region Error warning
		/// <summary>
		/// Bit-level reader over the input file. MaxProgress and CreateMaps both use it, and its
		/// FileName is the base for every output path unless MESManager redirects it.
		/// </summary>
		protected BitStreamReader InFile;
		protected Stream TmpStream;
		#endregion

		#region Public
		/// <summary>
		/// Opens the input for reading while still letting other readers open it. A missing or
		/// locked file throws here, before any output file is created.
		/// </summary>
		public M2v(string FileName) : base(FileName) {
            FileStream InFileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read);
			InFile = new BitStreamReader(InFileStream);
		}
		
		/// <summary>
		/// Returns the input length in whole mebibytes (length shifted right by 20 bits), the same
		/// unit Load passes to the progress callback. For example, a 50 MiB file gives 50, and any
		/// file under 1 MiB gives 0.
		/// </summary>
		public override int MaxProgress() {
			return (int)(InFile.Length >> 20);
		}

		/// <summary>
		/// Forwards video_sequence progress reports to the base class progress handler. With no
		/// handler set, abort stays false, so parsing continues.
		/// </summary>
		private void OnProgress(int value, out bool abort, ErrorWarningList ewl) {
			abort = false;
			if(progress != null) {
				progress(value, out abort, ewl);
			}
		}
		
		/// <summary>
		/// The .mes file is written only after Load returns. Its values therefore reflect whatever
		/// Load had set, including after an abort or after an exception that Load caught and
		/// logged.
		/// </summary>
		public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir) {
			string FileName = InFile.FileName;
			video_sequence videoSeq = new video_sequence();
			videoSeq.progress = new video_sequence.OnProgressDelegate(OnProgress);
			FileStream OutFileMOMStream = null;
			BinaryWriter OutFileMOMBinaryWriter = null;
			FileStream OutFileMOMTxtStream = null;
			StreamWriter OutFileMOMTxtStreamWriter = null;
			SpiReader spi = null;
			// With UseMESManager, output goes to TempDir\XX\name, where XX is the first two
			// characters of the hash name (hash ab12cd gives TempDir\ab\ab12cd). The subdirectory
			// is created first so the FileStream constructors below find it. A hash name shorter
			// than two characters makes Substring throw.
			if(UseMESManager) {
				if(MESManagerDir != null) {
					// A null directory keeps whatever TempDir MESManager already holds. The value
					// set here persists for later calls because it is assigned through the type,
					// not an instance.
					MESManager.MESManager.TempDir = MESManagerDir;
				}
				string HashFileName = MESManager.MESManager.GetHashFileName(InFile.FileName);
				string FirstHashDir = HashFileName.Substring(0, 2);
				System.IO.Directory.CreateDirectory(MESManager.MESManager.TempDir + @"\" + FirstHashDir);
				FileName = MESManager.MESManager.TempDir + @"\" + FirstHashDir + @"\" + HashFileName;
			}
			if(options.OutputFilesOptions.Mom) {
				// The .mom file starts with seven characters written through
				// BinaryWriter.Write(char). With the default UTF-8 encoding each of these ASCII
				// characters takes one byte, so the header is 7 bytes.
				OutFileMOMStream = new FileStream(FileName + ".mom", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
				// A 64 KiB buffer sits between the writer and the file. Whatever is still buffered
				// reaches disk only when the writer is closed after Load.
				OutFileMOMBinaryWriter = new BinaryWriter(new System.IO.BufferedStream(OutFileMOMStream, 0x10000));
				OutFileMOMBinaryWriter.Write('m');
				OutFileMOMBinaryWriter.Write('o');
				OutFileMOMBinaryWriter.Write('m');
				OutFileMOMBinaryWriter.Write('0');
				OutFileMOMBinaryWriter.Write('2');
				OutFileMOMBinaryWriter.Write('0');
				OutFileMOMBinaryWriter.Write('0');
			} else {
				OutFileMOMBinaryWriter = null;
			}
			
			if(options.OutputFilesOptions.MomTxt) {
				// Text companion of the .mom file. The column titles in the header line match the
				// fields Load prints for each picture.
				OutFileMOMTxtStream = new FileStream(FileName + ".momtxt", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
				OutFileMOMTxtStreamWriter = new StreamWriter(new System.IO.BufferedStream(OutFileMOMTxtStream, 0x10000));
				OutFileMOMTxtStreamWriter.WriteLine("   s   p                   size       file_position                    d             dts                    p             pts");
			} else {
				OutFileMOMTxtStreamWriter = null;
			}
			// SPI data is looked up from the real input name, not the redirected output name, and
			// may be null. When it is null, Load skips every SPI timing adjustment and the .mes
			// SIZE line prints a question mark.
			spi = SpiReader.TestSpiExistAndLoadIfIs(InFile.FileName);
			// Load fills the public fields of videoSeq that the .mes block below prints.
			videoSeq.Load(InFile, OutFileMOMBinaryWriter, OutFileMOMTxtStreamWriter, options, spi);
			InFile.Close();
			// The option flags are the same ones that created the writers above, so each writer is
			// non-null exactly when it is closed here. Closing the BinaryWriter first flushes the
			// buffered chain into the FileStream.
			if(options.OutputFilesOptions.Mom) {
				OutFileMOMBinaryWriter.Close();
				OutFileMOMStream.Close();
			}
			if(options.OutputFilesOptions.MomTxt) {
				OutFileMOMTxtStreamWriter.Close();
				OutFileMOMTxtStream.Close();
			}
			if(options.OutputFilesOptions.Mes) {
				// The .mes file has one key per line. Boolean values print integer(1) when true
				// and a question mark when false.
				using(StreamWriter OutputMDInfoFileStreamWriter = new System.IO.StreamWriter(FileName + ".mes")) {
					OutputMDInfoFileStreamWriter.WriteLine("MUX version = " + Muxer.RevisionClass.MUXVERSION);
					OutputMDInfoFileStreamWriter.WriteLine("CLASS M2V");
					OutputMDInfoFileStreamWriter.WriteLine("HEADER $0a");
					OutputMDInfoFileStreamWriter.WriteLine("SIZE " + (spi == null ? "?" : ((int)spi.Type).ToString()));
					OutputMDInfoFileStreamWriter.WriteLine("CAN_BE_PRIMARY " + (videoSeq.can_be_primary ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("CAN_BE_SECONDARY " + (videoSeq.can_be_secondary ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("NUMBER_OF_GOPS " + videoSeq.GOP_count);
                    OutputMDInfoFileStreamWriter.WriteLine("NUMBER_OF_PICTURES " + videoSeq.Picture_order);
                    OutputMDInfoFileStreamWriter.WriteLine("VIDEO_FORMAT " + videoSeq.video_format);
					OutputMDInfoFileStreamWriter.WriteLine("FRAME_RATE " + videoSeq.frame_rate);
                    OutputMDInfoFileStreamWriter.WriteLine("ASPECT_RATIO " + videoSeq.aspect_ration);
                    OutputMDInfoFileStreamWriter.WriteLine("ACTUAL_ASPECT_RATIO " + videoSeq.actual_aspect_ratio);
					OutputMDInfoFileStreamWriter.WriteLine("VIDEO_FORMAT_CORRECT_CCITT " + (videoSeq.video_format_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("FRAME_RATE_CORRECT_CCITT " + (videoSeq.frame_rate_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("ASPECT_RATIO_CORRECT_CCITT " + (videoSeq.aspect_ration_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("COMBINATION_OF_VIDEO_FORMAT_AND_FRAME_RATE_CCITT " + (videoSeq.combination_of_video_format_and_frame_rate_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("HEIGHT " + videoSeq.height);
					OutputMDInfoFileStreamWriter.WriteLine("WIDTH " + videoSeq.width);
					OutputMDInfoFileStreamWriter.WriteLine("PROGRESSIVE_PICTURE " + (videoSeq.progressive ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("DISPLAY_HEIGHT_WIDTH_CORRECT_CCITT " + (videoSeq.display_width_height_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("VARIABLE_BITRATE " + (videoSeq.variable_bitrate ? "integer(1)" : "?"));
					// DURATION comes from the final timestamp Load computed. TIME_CODE shows the
					// first run's time code fields, each zero-padded to two digits.
					OutputMDInfoFileStreamWriter.WriteLine("DURATION " + Muxer.Utils.TimeSpanConverter.ToString(videoSeq.duration));
					OutputMDInfoFileStreamWriter.WriteLine("TIME_CODE " + videoSeq.hours.ToString("00") + ":" + videoSeq.minutes.ToString("00") + ":" + videoSeq.seconds.ToString("00") + ":" + videoSeq.frames.ToString("00"));
					// Profile and Level are the 3-bit and 4-bit parts of
					// profile_and_level_indication, printed as decimals.
					OutputMDInfoFileStreamWriter.WriteLine("PROFILE " + videoSeq.Profile.ToString("D"));
					OutputMDInfoFileStreamWriter.WriteLine("LEVEL " + videoSeq.Level.ToString("D"));
					OutputMDInfoFileStreamWriter.WriteLine("SEQUENCE_END_CODE " + (videoSeq.sequence_end ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("DROP_FRAME " + (videoSeq.drop_frame ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("DISPLAY_EXTENSION_PARAMETERS_CCITT " + (videoSeq.display_extension_parameters_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("BIT_RATE " + videoSeq.bit_rate);
					OutputMDInfoFileStreamWriter.WriteLine("BIT_RATE_CORRECT_CCITT " + (videoSeq.bit_rate_is_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("VBV_BUFFER_SIZE " + videoSeq.vbv_buffer_size);
					OutputMDInfoFileStreamWriter.WriteLine("VBV_BUFFER_SIZE_CORRECT_CCITT " + (videoSeq.vbv_buffer_size_is_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("MAX_NUMBERS_OF_FIELDS_IN_GOP " + videoSeq.max_numbers_of_fields_in_GOP);
					OutputMDInfoFileStreamWriter.WriteLine("MAX_NUMBERS_OF_FIELDS_IN_GOP_CORRECT_CCITT " + (videoSeq.max_numbers_of_fields_in_GOP_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("MAX_NUMBERS_OF_B_FRAMES_BETWEEN_I_AND_P " + videoSeq.max_numbers_of_B_frames_between_I_and_P);
					OutputMDInfoFileStreamWriter.WriteLine("MAX_NUMBERS_OF_B_FRAMES_BETWEEN_I_AND_P_CORRECT_CCITT " + (videoSeq.max_numbers_of_B_frames_between_I_and_P_is_correct ? "integer(1)" : "?"));
					OutputMDInfoFileStreamWriter.WriteLine("DEFECTIVE_LAST_GOP " + (videoSeq.last_GOP_is_defective ? "integer(1)" : "?"));
                    OutputMDInfoFileStreamWriter.WriteLine("$hole");
					OutputMDInfoFileStreamWriter.Close();
				}
			}
		}
		#endregion
		#region Private
        #region video_sequence
        /// <summary>
        /// Parses the stream and holds every value the .mes summary prints. The constructor sets
        /// each *_correct flag to true, and the checks in Load and its helpers only ever clear
        /// them. A flag therefore stays false once any check has failed.
        /// </summary>
        private class video_sequence {
			/// <summary>
			/// Holds the findings logged since the last progress report. Load replaces it with a
			/// fresh list after each report, so each item is handed out once.
			/// </summary>
			protected ErrorWarningList ewl;
			/// <summary>
			/// Matches M2v.OnProgress. The value is the number of mebibytes of input read so far,
			/// and setting abort to true makes Load return early.
			/// </summary>
			public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);
			public OnProgressDelegate progress;
			public sequence_header sequence_header;
			public sequence_extension sequence_extension;
			/// <summary>
			/// Cleared only for progressive streams of 480 or 576 lines at width 720.
			/// </summary>
			public bool can_be_primary;
			public bool can_be_secondary;
			/// <summary>
			/// Base added to temporal_reference for each picture's first p_index. Load resets it to
			/// Picture_order + 1 after every run.
			/// </summary>
			public long GOP_order;
            /// <summary>
            /// Number of pictures parsed so far; video_sequence_loop1 increments it once per
            /// picture. It is printed as NUMBER_OF_PICTURES.
            /// </summary>
            public long Picture_order;
			/// <summary>
			/// Running field count. Each picture adds 2, or 3 when repeat_first_field is set, and
			/// the value before the addition becomes that picture's d_index. For example, pictures
			/// with repeat_first_field 0, 1, 0 get d_index 0, 2, 5 and leave Frame_order at 7.
			/// </summary>
			public long Frame_order;
			public long GOP_count;
			/// <summary>
			/// Internal code from 1 to 7 chosen in Load from the frame size and
			/// progressive_sequence. Both check helpers branch on it.
			/// </summary>
			public int video_format;
			public bool video_format_correct;
			public int frame_rate;
			public bool frame_rate_correct;
			public int aspect_ration;
			public bool aspect_ration_correct;
            public int actual_aspect_ratio;
			public bool combination_of_video_format_and_frame_rate_correct;
			public int max_numbers_of_B_frames_between_I_and_P;
			public bool max_numbers_of_B_frames_between_I_and_P_is_correct;
			public bool sequence_end;
			/// <summary>
			/// Upper bound on the picture count per run, set by
			/// CheckCombinationOfVideoFormatAndFrameRate. It stays at int.MaxValue when the
			/// combination is rejected, so the count check never logs in that case.
			/// </summary>
			public int limitation_of_max_numbers_of_fields_in_GOP;
			/// <summary>
			/// Largest number of pictures (loop entries) seen in any one video_sequence_loop1 run.
			/// </summary>
			public int max_numbers_of_fields_in_GOP;
			public bool max_numbers_of_fields_in_GOP_correct;
			public long bit_rate;
			public bool bit_rate_is_correct;
			public long vbv_buffer_size;
			public bool vbv_buffer_size_is_correct;
			/// <summary>
			/// Set once the first picture's timestamp has been computed. Until then, Load reads the
			/// time code, the VBV mode and the display extension from the first run.
			/// </summary>
			public bool first_picture_data_set;
			public bool variable_bitrate;
			public bool drop_frame;
			public byte hours;
			public byte minutes;
			public byte seconds;
			public byte frames;
			public bool sequence_display_extension_present;
			public int display_width;
			public int display_height;
			public bool display_width_height_correct;
			public int width;
			public int height;
			public bool progressive;
			public bool last_GOP_is_defective;
			public byte colour_description;
			public byte colour_primaries;
			public byte transfer_characteristics;
			public byte matrix_coefficients;
			public bool display_extension_parameters_correct;
			/// <summary>
			/// Set after parsing from the final timestamp. It stays zero when no run was parsed or
			/// when Load aborted.
			/// </summary>
			public TimeSpan duration;

			/// <summary>
			/// After FillFrameRateParameters, this is the numerator of the frame period in seconds
			/// multiplied by 45000. Dividing it by FrameRateDivisor gives the timestamp units per
			/// Frame_order step. For example, at 25 fps it is 45000/25 = 1800 per step, which is
			/// 3600 per two-step frame.
			/// </summary>
			private long FrameRateMultiplier;
			private long FrameRateDivisor;
			public byte Profile;
			public byte Level;

			/// <summary>
			/// p_index of the first run's first coded picture. CalculateTS subtracts it from every
			/// index it converts.
			/// </summary>
			private long first_frame_order_length;

			/// <summary>
			/// Uses the same mebibyte scale as M2v.MaxProgress.
			/// </summary>
			public static int MaxProgress(BitStreamReader bsr) {
				return (int)(bsr.Length >> 20);
			}

			/// <summary>
			/// Maps frame_rate_code to a period of Multiplier/Divisor seconds, then scales the
			/// multiplier by 45000. For code 4: 1001*45000/30000 = 1501.5 units per Frame_order
			/// step. Load has already replaced any code outside 1, 2, 3, 4, 6, 7 with 1, so one of
			/// the cases always matches.
			/// </summary>
			private void FillFrameRateParameters() {
				switch(frame_rate) {
					case 1:
						FrameRateMultiplier = 1001;
						FrameRateDivisor = 24000;
						break;
					case 2:
						FrameRateMultiplier = 1;
						FrameRateDivisor = 24;
						break;
					case 3:
						FrameRateMultiplier = 1;
						FrameRateDivisor = 25;
						break;
					case 4:
						FrameRateMultiplier = 1001;
						FrameRateDivisor = 30000;
						break;
					case 6:
						FrameRateMultiplier = 1;
						FrameRateDivisor = 50;
						break;
					case 7:
						FrameRateMultiplier = 1001;
						FrameRateDivisor = 60000;
						break;
				}
				FrameRateMultiplier = FrameRateMultiplier * 45000;
			}
			/// <summary>
			/// Subtracts first_frame_order_length, multiplies by the ratio in double precision,
			/// adds 131070 and truncates to ulong. For example, at 25 fps an index 4 steps past the
			/// base gives 4*1800 + 131070 = 138270. Indices below the base give values under
			/// 131070.
			/// </summary>
			private ulong CalculateTS(long frame_order) {
				return (ulong)(((double)(frame_order - first_frame_order_length) * ((double)FrameRateMultiplier / (double)FrameRateDivisor)) + 131070.0);
			}
			/// <summary>
			/// For each video_format, only the listed frame_rate codes are accepted, and each
			/// accepted code sets the GOP-length limit. Any other code logs CombinationIncorrect
			/// and clears the combination flag, leaving the limit at int.MaxValue. For example,
			/// format 2 with code 3 sets the limit to 50. Formats 3 and 7 accept no code, so they
			/// always log.
			/// </summary>
			private void CheckCombinationOfVideoFormatAndFrameRate(Options options) {
				switch(video_format) {
					case 1://525i
						switch(frame_rate) {
							case 4:
								limitation_of_max_numbers_of_fields_in_GOP = 60;
								break;
							default:
								this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.CombinationIncorrect.video_format_frame_rate, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("frame_rate", MediaFile.FrameRateText(frame_rate))
								}));
								combination_of_video_format_and_frame_rate_correct = false;
								break;
						}
						break;
					case 2://625i
						switch(frame_rate) {
							case 3:
								limitation_of_max_numbers_of_fields_in_GOP = 50;
								break;
							default:
								this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.CombinationIncorrect.video_format_frame_rate, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("frame_rate", MediaFile.FrameRateText(frame_rate))
								}));
								combination_of_video_format_and_frame_rate_correct = false;
								break;
						}
						break;
					case 3://525p
						this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.CombinationIncorrect.video_format_frame_rate, new NameValue[] {
							new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
							new NameValue("frame_rate", MediaFile.FrameRateText(frame_rate))
						}));
						combination_of_video_format_and_frame_rate_correct = false;
						break;
					case 4://720p
						switch(frame_rate) {
							case 3:
								limitation_of_max_numbers_of_fields_in_GOP = 50;
								break;
							case 4:
								limitation_of_max_numbers_of_fields_in_GOP = 60;
								break;
							default:
								this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.CombinationIncorrect.video_format_frame_rate, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("frame_rate", MediaFile.FrameRateText(frame_rate))
								}));
								combination_of_video_format_and_frame_rate_correct = false;
								break;
						}
						break;
					case 5://1080i
						switch(frame_rate) {
							case 1:
								limitation_of_max_numbers_of_fields_in_GOP = 24;
								break;
							case 2:
								limitation_of_max_numbers_of_fields_in_GOP = 24;
								break;
							case 6:
								limitation_of_max_numbers_of_fields_in_GOP = 50;
								break;
							case 7:
								limitation_of_max_numbers_of_fields_in_GOP = 60;
								break;
							default:
								this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.CombinationIncorrect.video_format_frame_rate, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("frame_rate", MediaFile.FrameRateText(frame_rate))
								}));
								combination_of_video_format_and_frame_rate_correct = false;
								break;
						}
						break;
					case 6://1080p
						switch(frame_rate) {
							case 1:
								limitation_of_max_numbers_of_fields_in_GOP = 24;
								break;
							case 2:
								limitation_of_max_numbers_of_fields_in_GOP = 24;
								break;
							default:
								this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.CombinationIncorrect.video_format_frame_rate, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("frame_rate", MediaFile.FrameRateText(frame_rate))
								}));
								combination_of_video_format_and_frame_rate_correct = false;
								break;
						}
						break;
					case 7://625p
						this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.CombinationIncorrect.video_format_frame_rate, new NameValue[] {
							new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
							new NameValue("frame_rate", MediaFile.FrameRateText(frame_rate))
						}));
						combination_of_video_format_and_frame_rate_correct = false;
						break;
				}
			}
			/// <summary>
			/// The colour fields are checked only when colour_description is 1. codes 2 and 7
			/// expect all three values to be 5, the rest expect 1. colour_description is copied
			/// from the first sequence display extension.
			/// </summary>
			private void CheckDisplayExtensionParameters(Options options) {
				// On failure, the log item records the three values that were read. Load calls
				// this only while parsing the first run, so later sequence display extensions are
				// never checked.
				switch(video_format) {
					case 1://525i
						if(colour_description == 1) {
							if(colour_primaries != 1 || transfer_characteristics != 1 || matrix_coefficients != 1) {
                                this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.display_extension_parameters, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("colour_description", 1),
									new NameValue("colour_primaries", colour_primaries),
									new NameValue("transfer_characteristics", transfer_characteristics),
									new NameValue("matrix_coefficients", matrix_coefficients)
								}));
								display_extension_parameters_correct = false;
							}
						}
						break;
					case 2://625i
						if(colour_description == 1) {
							if(colour_primaries != 5 || transfer_characteristics != 5 || matrix_coefficients != 5) {
                                this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.display_extension_parameters, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("colour_description", 1),
									new NameValue("colour_primaries", colour_primaries),
									new NameValue("transfer_characteristics", transfer_characteristics),
									new NameValue("matrix_coefficients", matrix_coefficients)
								}));
								display_extension_parameters_correct = false;
							}
						}
						break;
					case 3://525p
						if(colour_description == 1) {
							if(colour_primaries != 1 || transfer_characteristics != 1 || matrix_coefficients != 1) {
                                this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.display_extension_parameters, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("colour_description", 1),
									new NameValue("colour_primaries", colour_primaries),
									new NameValue("transfer_characteristics", transfer_characteristics),
									new NameValue("matrix_coefficients", matrix_coefficients)
								}));
								display_extension_parameters_correct = false;
							}
						}
						break;
					case 4://720p
						if(colour_description == 1) {
							if(colour_primaries != 1 || transfer_characteristics != 1 || matrix_coefficients != 1) {
                                this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.display_extension_parameters, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("colour_description", 1),
									new NameValue("colour_primaries", colour_primaries),
									new NameValue("transfer_characteristics", transfer_characteristics),
									new NameValue("matrix_coefficients", matrix_coefficients)
								}));
								display_extension_parameters_correct = false;
							}
						}
						break;
					case 5://1080i
						if(colour_description == 1) {
							if(colour_primaries != 1 || transfer_characteristics != 1 || matrix_coefficients != 1) {
                                this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.display_extension_parameters, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("colour_description", 1),
									new NameValue("colour_primaries", colour_primaries),
									new NameValue("transfer_characteristics", transfer_characteristics),
									new NameValue("matrix_coefficients", matrix_coefficients)
								}));
								display_extension_parameters_correct = false;
							}
						}
						break;
					case 6://1080p
						if(colour_description == 1) {
							if(colour_primaries != 1 || transfer_characteristics != 1 || matrix_coefficients != 1) {
                                this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.display_extension_parameters, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("colour_description", 1),
									new NameValue("colour_primaries", colour_primaries),
									new NameValue("transfer_characteristics", transfer_characteristics),
									new NameValue("matrix_coefficients", matrix_coefficients)
								}));
								display_extension_parameters_correct = false;
							}
						}
						break;
					case 7://625p
						if(colour_description == 1) {
							if(colour_primaries != 5 || transfer_characteristics != 5 || matrix_coefficients != 5) {
                                this.ewl.Add(new CombinationIncorrectLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.display_extension_parameters, new NameValue[] {
									new NameValue("video_format", MediaFile.VideoFormatText(video_format)),
									new NameValue("colour_description", 1),
									new NameValue("colour_primaries", colour_primaries),
									new NameValue("transfer_characteristics", transfer_characteristics),
									new NameValue("matrix_coefficients", matrix_coefficients)
								}));
								display_extension_parameters_correct = false;
							}
						}
						break;
				}
			}
            /// <summary>
            /// GOP_order set here is overwritten at the start of Load. The list is created here so
            /// the checks in Load can log before the first progress report.
            /// </summary>
            public video_sequence() {
                ewl = new ErrorWarningList();
                this.can_be_primary = true;
                this.can_be_secondary = true;
                this.GOP_order = 1;
                this.video_format_correct = true;
                this.frame_rate_correct = true;
                this.aspect_ration_correct = true;
                this.combination_of_video_format_and_frame_rate_correct = true;
                this.max_numbers_of_B_frames_between_I_and_P_is_correct = true;
                this.limitation_of_max_numbers_of_fields_in_GOP = int.MaxValue;
                this.max_numbers_of_fields_in_GOP_correct = true;
                this.bit_rate_is_correct = true;
                this.vbv_buffer_size_is_correct = true;
                this.sequence_display_extension_present = true;
                this.display_width_height_correct = true;
                this.display_extension_parameters_correct = true;
            }
			/// <summary>
			/// The steps run in a fixed order. First skip to the first start code and read one
			/// sequence header and extension. Next derive and check the stream-wide values. Then
			/// parse runs of pictures until end of input: per run, report progress, compare against
			/// the saved copies, map display indices, check the picture and B-picture counts, and
			/// write one record per picture. A final record then carries the end timestamp that
			/// also gives DURATION.
			/// </summary>
			public void Load(BitStreamReader bsr, BinaryWriter mom, StreamWriter momtxt, Options options, SpiReader spi) {
				long filePosition = 0;
				GOP_order = 2;
				Picture_order = 0;
				Frame_order = 0;
				GOP_count = 0;
				long loop_counter = 0;
				//
				//Start
    			bsr.M2vNextStartCode();
				// The first start code must be a sequence header, followed directly by a sequence
				// extension. Both constructors read their 32-bit start code as a plain field
				// without comparing it to anything.
				sequence_header = new sequence_header(bsr);
				sequence_extension = new sequence_extension(bsr);
				// Maps frame height, width and progressive_sequence to video_format. An unexpected
				// width still picks a code but clears video_format_correct and logs the three
				// inputs. For example, 576 lines, 720 wide, interlaced gives 2; 576 lines and 704
				// wide gives 2 plus a log item. Any other height falls back to 3 or 1 and logs.
				switch(sequence_header.vertical_size_value) {
					case 480://525/60
						if(sequence_header.horizontal_size_value == 720) {
							if(sequence_extension.progressive_sequence == 1) {
								video_format = 3;//525p
								this.can_be_primary = false;
							} else {
								video_format = 1;//525i
							}
							video_format = sequence_extension.progressive_sequence == 1 ? 3 : 1;
						} else {
							video_format = sequence_extension.progressive_sequence == 1 ? 3 : 1;//525p
							this.video_format_correct = false;
							this.ewl.Add(new IndefiniteValueForFieldLogItem(options.M2VOptions.IndefiniteValueForField.video_format, "video_format", MediaFile.VideoFormatText(video_format), 1, new NameValue[] {
								new NameValue("vertical_size_value", sequence_header.vertical_size_value),
                                new NameValue("horizontal_size_value", sequence_header.horizontal_size_value),
								new NameValue("progressive_sequence", sequence_extension.progressive_sequence)
							}));
						}
						break;
					case 576://625/50
						if(sequence_header.horizontal_size_value == 720) {
							if(sequence_extension.progressive_sequence == 1) {
                                video_format = 7;//625p
								this.can_be_primary = false;
							} else {
								video_format = 2;//625i
							}
						} else {
							video_format = sequence_extension.progressive_sequence == 1 ? 7 : 2;//625p
							this.video_format_correct = false;
							this.ewl.Add(new IndefiniteValueForFieldLogItem(options.M2VOptions.IndefiniteValueForField.video_format, "video_format", MediaFile.VideoFormatText(video_format), 1, new NameValue[] {
								new NameValue("vertical_size_value", sequence_header.vertical_size_value),
                                new NameValue("horizontal_size_value", sequence_header.horizontal_size_value),
								new NameValue("progressive_sequence", sequence_extension.progressive_sequence)
							}));
						}
						break;
					case 720://720/60P/50P
						if(sequence_header.horizontal_size_value == 1280) {
							if(sequence_extension.progressive_sequence == 1) {
								video_format = 5;//1080i
							} else {
                                video_format = 5;
								this.video_format_correct = false;
								this.ewl.Add(new IndefiniteValueForFieldLogItem(options.M2VOptions.IndefiniteValueForField.video_format, "video_format", MediaFile.VideoFormatText(video_format), 1, new NameValue[] {
									new NameValue("vertical_size_value", sequence_header.vertical_size_value),
                                    new NameValue("horizontal_size_value", sequence_header.horizontal_size_value),
									new NameValue("progressive_sequence", sequence_extension.progressive_sequence)
								}));
							}
						} else {
							video_format = 5;//1080i
							this.video_format_correct = false;
							this.ewl.Add(new IndefiniteValueForFieldLogItem(options.M2VOptions.IndefiniteValueForField.video_format, "video_format", MediaFile.VideoFormatText(video_format), 1, new NameValue[] {
								new NameValue("vertical_size_value", sequence_header.vertical_size_value),
                                new NameValue("horizontal_size_value", sequence_header.horizontal_size_value),
								new NameValue("progressive_sequence", sequence_extension.progressive_sequence)
							}));
						}
						break;
					case 1080://1080/60P/50P
						if(sequence_header.horizontal_size_value == 1920) {
							video_format = (sequence_extension.progressive_sequence == 1) ? 6 : 4;//1080p : 720p
						} else {
							video_format = (sequence_extension.progressive_sequence == 1) ? 6 : 4;//1080p : 720p
							this.video_format_correct = false;
							this.ewl.Add(new IndefiniteValueForFieldLogItem(options.M2VOptions.IndefiniteValueForField.video_format, "video_format", MediaFile.VideoFormatText(video_format), 1, new NameValue[] {
								new NameValue("vertical_size_value", sequence_header.vertical_size_value),
                                new NameValue("horizontal_size_value", sequence_header.horizontal_size_value),
								new NameValue("progressive_sequence", sequence_extension.progressive_sequence)
							}));
						}
						break;
					default:
						video_format = sequence_extension.progressive_sequence == 1 ? 3 : 1;//525i
						this.video_format_correct = false;
						this.ewl.Add(new IndefiniteValueForFieldLogItem(options.M2VOptions.IndefiniteValueForField.video_format, "video_format", MediaFile.VideoFormatText(video_format), 1, new NameValue[] {
							new NameValue("vertical_size_value", sequence_header.vertical_size_value),
                            new NameValue("horizontal_size_value", sequence_header.horizontal_size_value),
							new NameValue("progressive_sequence", sequence_extension.progressive_sequence)
						}));
						break;
				}
				// Codes 1, 2, 3, 4, 6 and 7 are accepted. Codes 0, 5 and 8 to 15 are logged and
				// replaced by 1, so FillFrameRateParameters always has a period to use.
				frame_rate = sequence_header.frame_rate_code;
				if((frame_rate < 1) || (frame_rate == 5) || (frame_rate > 7)) {
					this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.frame_rate_code, "frame_rate_code", sequence_header.frame_rate_code, 1, new object[] { 1, 2, 3, 4, 6, 7 }));
					frame_rate = 1;
					this.frame_rate_correct = false;
				}
				// actual_aspect_ratio keeps the coded value, while aspect_ration may be replaced
				// below. Codes 2 and 3 pass. Any other code is logged, and aspect_ration becomes 3
				// when width/height rounds to 1.778 (16/9 to three places), otherwise 2. For
				// example, 1920x1080 gives 1.778, so 3; 720x576 gives 1.25, so 2.
				aspect_ration = sequence_header.aspect_ratio_information;
                actual_aspect_ratio = sequence_header.aspect_ratio_information;
				switch(aspect_ration) {
					case 2:
						break;
					case 3:
						break;
					default:
						this.ewl.Add(new FieldValueNotCoincideWithSpecificationEnumLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.aspect_ration, "aspect_ratio_information", sequence_header.aspect_ratio_information, 1, new object[] { 2, 3 }));
						aspect_ration = 2;
						if(Math.Round((double)sequence_header.horizontal_size_value / (double)sequence_header.vertical_size_value, 3) == Math.Round((double)4 / (double)3, 3)) {
							aspect_ration = 2;
						}
						if(Math.Round((double)sequence_header.horizontal_size_value / (double)sequence_header.vertical_size_value, 3) == Math.Round((double)16 / (double)9, 3)) {
							aspect_ration = 3;
						}
						this.aspect_ration_correct = false;
						break;
				}
				// A nonzero low_delay is only logged; nothing later in this file reads it.
				if(sequence_extension.low_delay != 0) {
					this.ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.low_delay, "low_delay", sequence_extension.low_delay, 0));
				}
				// Profile is bits 4 to 6 and Level is bits 0 to 3 of the byte. The check accepts
				// Profile 1 to 5 and an even Level whose half is 2 to 5, that is 4, 6, 8 or 10.
				// For example, 0x48 gives Profile 4 and Level 8 and passes, while 0x45 fails on
				// the odd Level.
				Profile = (byte)((sequence_extension.profile_and_level_indication >> 4) & 0x7);
				Level = (byte)(sequence_extension.profile_and_level_indication & 0xF);
				if((Profile < 1) || (Profile > 5) ||
					((Level & 1) == 1) || ((Level >> 1) < 2) || ((Level >> 1) > 5)) {
					this.ewl.Add(new FieldValueNotCoincideWithSpecificationWithOutValueLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.profile_and_level_indicator, "profile_and_level_indicator", "0x" + sequence_extension.profile_and_level_indication.ToString("X")));
				}
				// Joins the 18-bit header value with the 12-bit extension as high bits, in units
				// of 400 bit/s. For example, value 15000 with extension 0 gives 6,000,000.
				// Anything above 40,000,000 is logged and clears the flag.
				bit_rate = (sequence_header.bit_rate_value | (((long)sequence_extension.bit_rate_extension) << 18)) * 400;
				if(bit_rate > 40000000) {
					this.bit_rate_is_correct = false;
					this.ewl.Add(new BigValueLogItem(options.M2VOptions.BigValue.bit_rate, "bit_rate", bit_rate, 1, 40000000));
				}
				// Joins the 10-bit value with the 8-bit extension as high bits and multiplies by
				// 16*1024. For example, value 112 gives 1,835,008. The limit 9781248 equals 597
				// units.
				vbv_buffer_size = (sequence_header.vbv_buffer_size_value | (((long)sequence_extension.vbv_buffer_size_extension) << 10)) * 16 * 1024;
				if(vbv_buffer_size > 9781248) {
					this.vbv_buffer_size_is_correct = false;
					this.ewl.Add(new BigValueLogItem(options.M2VOptions.BigValue.vbv_buffer_size, "vbv_buffer_size", vbv_buffer_size, 1, 9781248));
				}
				width = (int)sequence_header.horizontal_size_value;
				height = (int)sequence_header.vertical_size_value;
				progressive = sequence_extension.progressive_sequence == 1;
				// The combination check needs video_format and frame_rate, which are set above.
				// FillFrameRateParameters must run before the first CalculateTS call inside the
				// loop.
				CheckCombinationOfVideoFormatAndFrameRate(options);
				FillFrameRateParameters();
				//
				ulong TS;
				ulong prev_TS = 0;
				// Largest display timestamp written so far. After the loop it bounds the final
				// timestamp when no SPI data is present.
				ulong max_TS = 0;
				//
				bool needRewind = false;
				// Declared outside the try so the code after it can use the last run parsed. If
				// the very first run fails to parse, it stays null and no final record is written.
				video_sequence_loop1 loop1 = null;
                //
                //
                byte loop_profile_and_level_indication0 = 0;
                // Copies of the sequence fields, saved at the end of each run. From the second run
                // on, the else branch below compares against them.
                ushort loop_horizontal_size_value0 = 0;
                ushort loop_vertical_size_value0 = 0;
                byte loop_aspect_ratio_information0 = 0;
                byte loop_frame_rate_code0 = 0;
                uint loop_bit_rate_value0 = 0;
                ushort loop_bit_rate_extension0 = 0;
                ushort loop_vbv_buffer_size_value0 = 0;
                byte loop_vbv_buffer_size_extension0 = 0;
                byte loop_progressive_sequence0 = 0;
                //
                long prev_last_frame_order = 0;
                // Set after a run that ended with a sequence end code, but only when SPI data
                // exists. The next run then consumes one SPI entry and shifts SpiPositionDelta.
                bool SpiInsertSequenceEndAfterFirstGOP = false;
                // d_index of the last picture written. The next run's first d_index is measured
                // against it to find the gap that an SPI entry replaces.
                long last_d_index = 0;
                // Accumulated Frame_order-scale shift added to every index before CalculateTS. It
                // stays 0 without SPI data.
                long SpiPositionDelta = 0;
                // Counts sequence end codes. After the loop it gains one more for a final sequence
                // that has no end code, then it is compared with the SPI entries.
                int sequence_count = 0;
                //
				try {
					// Each pass parses one run. video_sequence_loop1 advances filePosition,
					// Picture_order and Frame_order through ref, so these counters carry across
					// runs.
					do {
                        //
                        //
                        prev_last_frame_order = Picture_order;
                        // Reads pictures until the next start code that is neither a picture nor a
                        // GOP start, then takes any sequence end and the sequence header that
                        // follows. GOP_count therefore counts these runs.
                        loop1 = new video_sequence_loop1(bsr, ref filePosition, ref GOP_order, ref Picture_order, ref Frame_order, sequence_header, sequence_extension);
						GOP_order = Picture_order + 1;
						GOP_count++;
						if(loop1.loop2_sequence_end) {
							sequence_count++;
						}
						// Both checks use loop_counter before its increment. DoEvents runs on
						// every 4th run and the progress callback on every 8th, starting with the
						// first run. Each report hands over ewl and replaces it. On abort, Load
						// returns without a final record, and the finally block still closes the
						// reader.
						if((loop_counter & 3) == 0) {
							if(progress != null && (((loop_counter) & 7) == 0)) {
								bool abort;
								progress((int)(bsr.Position >> 20), out abort, ewl);
								ewl = new ErrorWarningList();
								if(abort) {
									return;
								}
							}
							// Lets the Windows Forms message queue run during long parses.
							System.Windows.Forms.Application.DoEvents();
						}
						loop_counter++;
						// Only the first run supplies the time code, the VBV mode and the display
						// extension. Bits of time_code used here: 24 is the drop flag, 19-23
						// hours, 13-18 minutes, 6-11 seconds, 0-5 frames. Bit 12 is skipped by
						// these shifts.
						if(!first_picture_data_set) {
							drop_frame = (loop1.loop[0].group_of_pictures_header.time_code & 0x1000000) != 0;
							hours = (byte)((loop1.loop[0].group_of_pictures_header.time_code >> 19) & 0x1F);
							minutes = (byte)((loop1.loop[0].group_of_pictures_header.time_code >> 13) & 0x3F);
							seconds = (byte)((loop1.loop[0].group_of_pictures_header.time_code >> 6) & 0x3F);
							frames = (byte)(loop1.loop[0].group_of_pictures_header.time_code & 0x3F);
							// A vbv_delay of 0xFFFF in the first picture marks the whole stream as
							// variable bit rate. Later pictures are not looked at.
							this.variable_bitrate = loop1.loop[0].picture_header.vbv_delay == 0xFFFF;
							// Takes the first sequence_display_extension of the first extension
							// block read after the sequence extension. Without one,
							// sequence_display_extension_present is cleared and the colour check
							// is skipped.
							if((loop1.extension_and_user_data0 != null) && (loop1.extension_and_user_data0.extension_data != null) && (loop1.extension_and_user_data0.extension_data.Length > 0) && (loop1.extension_and_user_data0.extension_data[0].sequence_display_extension_list != null) && (loop1.extension_and_user_data0.extension_data[0].sequence_display_extension_list.Count > 0)) {
								this.display_width = (int)loop1.extension_and_user_data0.extension_data[0].sequence_display_extension_list[0].display_horizontal_size;
								this.display_height = (int)loop1.extension_and_user_data0.extension_data[0].sequence_display_extension_list[0].display_vertical_size;
								this.colour_description = loop1.extension_and_user_data0.extension_data[0].sequence_display_extension_list[0].colour_description;
								this.colour_primaries = loop1.extension_and_user_data0.extension_data[0].sequence_display_extension_list[0].colour_primaries;
								this.transfer_characteristics = loop1.extension_and_user_data0.extension_data[0].sequence_display_extension_list[0].transfer_characteristics;
								this.matrix_coefficients = loop1.extension_and_user_data0.extension_data[0].sequence_display_extension_list[0].matrix_coefficients;
								// The display size must equal the coded size exactly. Each
								// mismatch is logged separately, and both clear the same flag.
								if(display_height != height) {
									this.ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.display_vertical_size, "display_vertical_size", display_height, height));
									this.display_width_height_correct = false;
								}
								if(display_width != width) {
									this.ewl.Add(new FieldValueNotCoincideWithSpecificationLogItem(options.M2VOptions.FieldValueNotCoincideWithSpecification.display_horisontal_size, "display_horisontal_size", display_width, width));
									this.display_width_height_correct = false;
								}
								CheckDisplayExtensionParameters(options);
							} else {
								this.sequence_display_extension_present = false;
							}
						} else {
							// The number reported with each item is loop_counter, which has
							// already been incremented for this run, so the second run reports 2.
							if(loop_profile_and_level_indication0 != sequence_extension.profile_and_level_indication) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.profile_and_level_indicator, "profile_and_level_indicator", sequence_extension.profile_and_level_indication, (int)loop_counter, loop_profile_and_level_indication0));
							}
							if(loop_horizontal_size_value0 != sequence_header.horizontal_size_value) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.horizontal_size_value, "horizontal_size_value", sequence_header.horizontal_size_value, (int)loop_counter, loop_horizontal_size_value0));
							}
							if(loop_vertical_size_value0 != sequence_header.vertical_size_value) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.vertical_size_value, "vertical_size_value", sequence_header.vertical_size_value, (int)loop_counter, loop_vertical_size_value0));
							}
							if(loop_aspect_ratio_information0 != sequence_header.aspect_ratio_information) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.aspect_ratio_information, "aspect_ratio_information", sequence_header.aspect_ratio_information, (int)loop_counter, loop_aspect_ratio_information0));
							}
							if(loop_frame_rate_code0 != sequence_header.frame_rate_code) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.frame_rate_code, "frame_rate_code", sequence_header.frame_rate_code, (int)loop_counter, loop_frame_rate_code0));
							}
							if(loop_bit_rate_value0 != sequence_header.bit_rate_value) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.bit_rate_value, "bit_rate_value", sequence_header.bit_rate_value, (int)loop_counter, loop_bit_rate_value0));
							}
							if(loop_bit_rate_extension0 != sequence_extension.bit_rate_extension) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.bit_rate_extension, "bit_rate_extension", sequence_extension.bit_rate_extension, (int)loop_counter, loop_bit_rate_extension0));
							}
							if(loop_vbv_buffer_size_value0 != sequence_header.vbv_buffer_size_value) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.vbv_buffer_size_value, "vbv_buffer_size_value", sequence_header.vbv_buffer_size_value, (int)loop_counter, loop_vbv_buffer_size_value0));
							}
							if(loop_vbv_buffer_size_extension0 != sequence_extension.vbv_buffer_size_extension) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.vbv_buffer_size_extension, "vbv_buffer_size_extension", sequence_extension.vbv_buffer_size_extension, (int)loop_counter, loop_vbv_buffer_size_extension0));
							}
							if(loop_progressive_sequence0 != sequence_extension.progressive_sequence) {
								this.ewl.Add(new HomogeneityErrorLogItem(options.M2VOptions.HomogeneityError.progressive_sequence, "progressive_sequence", sequence_extension.progressive_sequence, (int)loop_counter, loop_progressive_sequence0));
							}
						}
						//
						//
						foreach(video_sequence_loop2 loop2 in loop1.loop) {
							if(loop2.picture_header.temporal_reference > loop1.loop.Count - 1) {
								this.ewl.Add(new IncorrectFileFormatLogItem(string.Format("temporal_reference is out of range in GOP {0}", loop_counter)));
							}
							if(loop2.picture_header.temporal_reference >= loop1.loop.Count - 1) {
								loop2.p_index = Frame_order;
							} else {
								loop2.p_index = loop1.loop[loop2.picture_header.temporal_reference + 1].d_index;
							}
						}
						if(first_frame_order_length == 0) {
							first_frame_order_length = loop1.loop[0].p_index;
						}
						//
						//
						if(loop1.loop.Count > max_numbers_of_fields_in_GOP) {
							max_numbers_of_fields_in_GOP = loop1.loop.Count;
							if(max_numbers_of_fields_in_GOP > limitation_of_max_numbers_of_fields_in_GOP) {
								this.ewl.Add(new BigValueLogItem(options.M2VOptions.BigValue.number_of_field_in_GOP, "max_numbers_of_fields_in_GOP", max_numbers_of_fields_in_GOP, (int)loop_counter, limitation_of_max_numbers_of_fields_in_GOP));
								max_numbers_of_fields_in_GOP_correct = false;
							}
						}
						//
						//
						int b_frames_in_row = 0;
						foreach(video_sequence_loop2 loop2 in loop1.loop) {
							if(loop2.picture_header.picture_coding_type == 3) {
								b_frames_in_row++;
							} else {
								if(b_frames_in_row > max_numbers_of_B_frames_between_I_and_P) {
									max_numbers_of_B_frames_between_I_and_P = b_frames_in_row;
									if(max_numbers_of_B_frames_between_I_and_P > 2) {
										this.ewl.Add(new BigValueLogItem(options.M2VOptions.BigValue.number_of_B_frames, "max_numbers_of_B_frames_between_I_and_P", max_numbers_of_B_frames_between_I_and_P, (int)loop_counter, 2));
										max_numbers_of_B_frames_between_I_and_P_is_correct = false;
									}
								}
								b_frames_in_row = 0;
							}
						}
						//
						//
						if(SpiInsertSequenceEndAfterFirstGOP) {
							if(spi.Finish) {
								throw new Exception(string.Format("Файл SPI содержит больше записей {0}, чем количество GOP'ов", spi.Count));
							}
							SpiPositionDelta += (spi.GetCurrentAndJumpToNext() * 2) - (loop1.loop[0].d_index - last_d_index);
						}
						foreach(video_sequence_loop2 loop2 in loop1.loop) {
							TS = CalculateTS(loop2.d_index + SpiPositionDelta);
							if(!first_picture_data_set) {
								if((TS & 1) == 1) {
									TS--;
								}
								first_picture_data_set = true;
							}
							last_d_index = loop2.d_index;
							prev_TS = CalculateTS(loop2.p_index + SpiPositionDelta);
							if(prev_TS > max_TS) {
								max_TS = prev_TS;
							}
							// Each record is 25 bytes: a flags byte (bit 4 run start, bit 0 needs
							// DTS), then size as a high byte plus a low uint, the 8-byte file
							// position, TS and prev_TS each as a high byte plus a low uint, and a
							// zero byte. BinaryWriter writes little-endian.
							if(mom != null) {
								mom.Write((byte)(((loop2.GOP_start ? 1 : 0) << 4) | (loop2.need_dts ? 1 : 0)));
								mom.Write((byte)(loop2.size >> 32));
								mom.Write((uint)loop2.size);
								mom.Write(loop2.file_position);
								mom.Write((byte)(TS >> 32));
								mom.Write((uint)TS);
								mom.Write((byte)(prev_TS >> 32));
								mom.Write((uint)prev_TS);
								mom.Write((byte)0);
							}
							// Columns follow the header line written in CreateMaps: two flag
							// characters, size and position, then TS and prev_TS, each printed
							// twice, once padded and once unpadded.
							if(momtxt != null) {
								momtxt.WriteLine(
									(loop2.GOP_start ? @"+" : @"-") +
									(loop2.need_dts ? @"+" : @"-") +
									loop2.size.ToString().PadLeft(13) +
									@"   " +
									loop2.file_position.ToString().PadLeft(20) +
									@"   " +
									TS.ToString().PadLeft(13) +
									"   " +
									TS.ToString("D") +
									"   " +
									prev_TS.ToString().PadLeft(13) +
									"   " +
									prev_TS.ToString("D"));
							}
						}
                        //
                        //
                        TS = CalculateTS(loop1.loop[0].d_index + SpiPositionDelta);
                        prev_TS = CalculateTS(loop1.loop[0].p_index + SpiPositionDelta);
                        //
                        //
                        SpiInsertSequenceEndAfterFirstGOP = spi != null && loop1.loop2_sequence_end;
                        //
						loop_profile_and_level_indication0 = sequence_extension.profile_and_level_indication;
                        loop_horizontal_size_value0 = sequence_header.horizontal_size_value;
                        loop_vertical_size_value0 = sequence_header.vertical_size_value;
                        loop_aspect_ratio_information0 = sequence_header.aspect_ratio_information;
                        loop_frame_rate_code0 = sequence_header.frame_rate_code;
                        loop_bit_rate_value0 = sequence_header.bit_rate_value;
                        loop_bit_rate_extension0 = sequence_extension.bit_rate_extension;
                        loop_vbv_buffer_size_value0 = sequence_header.vbv_buffer_size_value;
                        loop_vbv_buffer_size_extension0 = sequence_extension.vbv_buffer_size_extension;
                        loop_progressive_sequence0 = sequence_extension.progressive_sequence;
                        //
                        //
                    } while(!bsr.Eof);
				} catch(LastGOPDefective LGopD) {
					//
					//In file last GOP defective
					last_GOP_is_defective = true;
					// Picture_order returns to its value before the failing run, GOP_count drops
					// by one, and the flag is set. The exception is logged with false, like the
					// end-of-input case.
					Picture_order = prev_last_frame_order;
					GOP_count--;
					this.ewl.Add(new ExceptionLogItem(false, LGopD));
				} catch(UeofException Ueof) {
					// Running out of data sets needRewind. After the loop, this clamps the final
					// timestamp to one frame past the largest display timestamp when it lies above
					// that.
					needRewind = true;
					this.ewl.Add(new ExceptionLogItem(false, Ueof));
				} catch(Exception Ex) {
					// Any other failure is logged with true, including the SPI entry check inside
					// the loop, and parsing stops at the run reached.
					ewl.Add(new ExceptionLogItem(true, Ex));
				} finally {
					// Runs on every path out of the try, including the early return on abort.
					bsr.Close();
				}
				//
				//Progress
				if(progress != null) {
					bool abort;
					progress(0, out abort, ewl);
					ewl = new ErrorWarningList();
					if(abort) {
						return;
					}
				}
                //
                //
				System.Windows.Forms.Application.DoEvents();
				//
				//Last picture data
				if(loop1 != null) {
                    //
                    //
                    if (!loop1.loop2_sequence_end) {
						// A final sequence without an end code counts as one more sequence for the
						// SPI comparison below.
						sequence_count++;
					}
					//
					//Clarify
					if(spi != null) {
                        //
                        //
						if(!spi.Finish) {
							// With SPI data, every entry must have been consumed. Leftover entries
							// throw here, outside the try, so the exception propagates out of Load
							// and out of CreateMaps.
							throw new Exception(string.Format("Файл SPI содержит меньше записей {0}, чем количество GOP'ов {1}", spi.Count, sequence_count));
						}
						// The end index is Frame_order, just past the last picture.
						// first_frame_order_length is added so that CalculateTS's subtraction
						// cancels it. For example, at 25 fps, 250 frames without repeats give
						// Frame_order 500 and TS 500*1800 + 131070 = 1,031,070.
						TS = CalculateTS(Frame_order + first_frame_order_length + SpiPositionDelta);
					} else {
						TS = CalculateTS(Frame_order + first_frame_order_length);
                        //
                        // Correct the time stamp of the last frame
                        //
						long delta = 90000L * (FrameRateMultiplier / 45000L) / FrameRateDivisor;
						// max is one frame after the latest display timestamp. A computed end
						// above it by at most 3*(delta+1) is pulled back to max, and after a
						// truncated read it is pulled back whatever the gap. For example, with
						// delta 3600, a gap of up to 10803 is clamped.
						ulong max = max_TS + (ulong)delta;
						if(TS > max) {
							// Allow 3 tick error
							if(TS - max <= (ulong)((delta + 1) * 3)) {
								TS = max;
							}
							// Test if last frame is damaged
							if(needRewind) {
								TS = max;
							}
						}
					}
					// TimeSpan ticks are 100 ns, so multiplying by 1000/9 converts from 90000
					// timestamp units per second. For example, TS 1,031,070 gives 900000*1000/9 =
					// 100,000,000 ticks, which is 10 seconds.
					duration = new TimeSpan((long)(((TS - 131070) * 1000) / 9));
					// The closing record has the same 25-byte layout. Its flags are 0x20, size,
					// position and TS are zero, and the end timestamp sits in the prev_TS slot.
					if(mom != null) {
						mom.Write((byte)(0x20));
						mom.Write((byte)0);
						mom.Write((UInt32)0);
						mom.Write((UInt64)0);
						mom.Write((byte)0);
						mom.Write((UInt32)0);
						mom.Write((byte)(TS >> 32));
						mom.Write((UInt32)TS);
						mom.Write((byte)0);
					}
					// The matching text line has "++" flags, zeros, and the end timestamp in the
					// last two columns.
					if(momtxt != null) {
						momtxt.WriteLine(
							"++" +
							((UInt32)0).ToString().PadLeft(13) +
							@"   " +
							((UInt64)0).ToString().PadLeft(20) +
							@"   " +
							((UInt32)0).ToString().PadLeft(13) +
							"   " +
							((UInt32)0).ToString("D") +
							"   " +
							TS.ToString().PadLeft(13) +
							"   " +
							TS.ToString("D"));
					}
				}
			}
        }
        /// <summary>
        /// Parses one run of pictures: the extension and user data that follow a sequence
        /// extension, then pictures while the next start code is a picture (0x100) or GOP (0x1B8)
        /// start. The reader is left at the data after the next sequence header and extension,
        /// which is where the following run starts.
        /// </summary>
        private class video_sequence_loop1 {
			public extension_and_user_data extension_and_user_data0;
			public List<video_sequence_loop2> loop;
			public sequence_header sequence_header;
			public sequence_extension sequence_extension;
			/// <summary>
			/// Total bytes of all pictures in the run, including a folded-in sequence end code.
			/// </summary>
			public long loop2_size {
				get {
					long sum = 0;
					foreach(video_sequence_loop2 loop2 in loop) {
						sum += loop2.size;
					}
					return sum;
				}
			}
			/// <summary>
			/// File offset of the run's first picture. The constructor always adds at least one
			/// picture unless it throws.
			/// </summary>
			public long loop2_file_offset {
				get {
					return loop[0].file_position;
				}
			}
			/// <summary>
			/// True when the run's last picture absorbed a sequence end code.
			/// </summary>
			public bool loop2_sequence_end {
				get {
					return loop[loop.Count - 1].sequence_end;
				}
			}
			/// <summary>
			/// filePosition marks where the next picture's bytes begin. Each picture's size runs
			/// from there to the reader position after it, so the bytes of a GOP header and its
			/// extensions count toward the picture they precede.
			/// </summary>
			public video_sequence_loop1(BitStreamReader bsr, ref long filePosition, ref long GOP_order, ref long Picture_order, ref long Frame_order, sequence_header sh, sequence_extension se) {
				loop = new List<video_sequence_loop2>();
				extension_and_user_data0 = new extension_and_user_data(bsr, 0, 0);
				do {
					video_sequence_loop2 loop2 = new video_sequence_loop2(bsr, filePosition, GOP_order, Picture_order, ref Frame_order, sh, se);
                    loop.Add(loop2);
					filePosition = bsr.Position;
					Picture_order++;
				} while(!bsr.Eof && ((bsr.NextBits(32) == 0x00000100) || (bsr.NextBits(32) == 0x1B8)));
				// A sequence end code (0x1B7) is consumed, and its 4 bytes are added to the last
				// picture's size and to filePosition.
				if(!bsr.Eof && (bsr.NextBits(32) == 0x1B7)) {
					bsr.GetBits(32);
					loop[loop.Count - 1].sequence_end = true;
					//
					//
					loop[loop.Count - 1].size += 4;
					filePosition += 4;
				}
				// filePosition is not advanced past this header, so the sequence header and
				// extension bytes count toward the next run's first picture.
				if(!bsr.Eof) {
					sequence_header = new sequence_header(bsr);
					sequence_extension = new sequence_extension(bsr);
				}
				// Only the run's first picture is marked as the run start and set to need a DTS,
				// whatever its coding type.
				if(loop.Count > 0) {
					loop[0].GOP_start = true;
					loop[0].need_dts = true;
				}
			}
		}
        /// <summary>
        /// One picture together with the headers before it: an optional GOP header with its user
        /// data, the picture header, the coding extension, picture extensions and slices. need_dts
        /// is set for coding types 1 and 2.
        /// </summary>
        private class video_sequence_loop2 {
			public group_of_pictures_header group_of_pictures_header;
			public extension_and_user_data extension_and_user_data1;
			public picture_header picture_header;
			public picture_coding_extension picture_coding_extension;
			public extension_and_user_data extension_and_user_data2;
			public picture_data picture_data;
			public long file_position;
			public long size;
			public long d_index;
			public long p_index;
			public bool GOP_start;
			public bool need_dts;
			public bool sequence_end;
			public long header_size;
			public video_sequence_loop2(BitStreamReader bsr, long filePosition, long GOP_order, long Picture_order, ref long Frame_order, sequence_header sh, sequence_extension se) {
				// header_size is measured only when a GOP header is present; otherwise it stays 0.
				if(bsr.NextBits(32) == 0x1B8) {
					this.group_of_pictures_header = new group_of_pictures_header(bsr);
					extension_and_user_data1 = new extension_and_user_data(bsr, 1, 0);
					header_size = bsr.Position - filePosition;
				}
				this.picture_header = new picture_header(bsr);
				this.picture_coding_extension = new picture_coding_extension(bsr);
				// The number of frame centre offsets is needed to parse a picture display
				// extension. It depends on the coding extension just read and on
				// progressive_sequence from the first sequence extension.
				extension_and_user_data2 = new extension_and_user_data(bsr, 2, this.picture_coding_extension.number_of_frame_centre_offsets(se.progressive_sequence));
				this.picture_data = new picture_data(bsr, sh, this.picture_header, this.picture_coding_extension, extension_and_user_data2);
				file_position = filePosition;
				size = (bsr.Position - filePosition);
				// The p_index set a few lines below is overwritten in Load by the display-order
				// mapping.
				d_index = Frame_order;
				Frame_order += this.picture_coding_extension.repeat_first_field == 1 ? 3 : 2;
				p_index = GOP_order + this.picture_header.temporal_reference;
				need_dts = (this.picture_header.picture_coding_type == 2) || (this.picture_header.picture_coding_type == 1);
			}
		}
        #endregion
        #region Headers
        /// <summary>
        /// Reads the fixed-width fields of a sequence header, starting with its 32-bit start code.
        /// Each 64-entry quantiser matrix is read only when its load flag is 1; otherwise the array
        /// stays as newly allocated. The constructor ends at the next start code.
        /// </summary>
        private class sequence_header {
			public uint sequence_header_code;
			public ushort horizontal_size_value;
			public ushort vertical_size_value;
			public byte aspect_ratio_information;
			public byte frame_rate_code;
			public uint bit_rate_value;
			public byte marker_bit;
			public ushort vbv_buffer_size_value;
			public byte constrained_parameters_flag;
			public byte load_intra_quantiser_matrix;
			public byte[] intra_quantiser_matrix;
			public byte load_non_intra_quantiser_matrix;
			public byte[] non_intra_quantiser_matrix;
			public sequence_header(BitStreamReader bsr) {
				intra_quantiser_matrix = new byte[64];
				non_intra_quantiser_matrix = new byte[64];
				//
				sequence_header_code = (uint)bsr.GetBits(32);
				horizontal_size_value = (ushort)bsr.GetBits(12);
				vertical_size_value = (ushort)bsr.GetBits(12);
				aspect_ratio_information = (byte)bsr.GetBits(4);
				frame_rate_code = (byte)bsr.GetBits(4);
				bit_rate_value = (uint)bsr.GetBits(18);
				marker_bit = (byte)bsr.GetBits(1);
				vbv_buffer_size_value = (ushort)bsr.GetBits(10);
				constrained_parameters_flag = (byte)bsr.GetBits(1);
				load_intra_quantiser_matrix = (byte)bsr.GetBits(1);
				if(load_intra_quantiser_matrix == 1) {
					for(int i = 0; i < 64; i++) {
						intra_quantiser_matrix[i] = (byte)bsr.GetBits(8);
					}
				}
				load_non_intra_quantiser_matrix = (byte)bsr.GetBits(1);
				if(load_non_intra_quantiser_matrix == 1) {
					for(int i = 0; i < 64; i++) {
						non_intra_quantiser_matrix[i] = (byte)bsr.GetBits(8);
					}
				}
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Reads the 32-bit start code, the 4-bit identifier and then 44 bits of fields, then moves
        /// to the next start code. Load uses bit_rate_extension and vbv_buffer_size_extension as
        /// high bits on top of the header values.
        /// </summary>
        private class sequence_extension {
			public uint extension_start_code;
			public byte extension_start_code_identifier;
			public byte profile_and_level_indication;
			public byte progressive_sequence;
			public byte chroma_format;
			public byte horizontal_size_extension;
			public byte vertical_size_extension;
			public ushort bit_rate_extension;
			public byte marker_bit;
			public byte vbv_buffer_size_extension;
			public byte low_delay;
			public byte frame_rate_extension_n;
			public byte frame_rate_extension_d;

			public sequence_extension(BitStreamReader bsr) {
				this.extension_start_code = (uint)bsr.GetBits(32);
				this.extension_start_code_identifier = (byte)bsr.GetBits(4);
				this.profile_and_level_indication = (byte)bsr.GetBits(8);
				this.progressive_sequence = (byte)bsr.GetBits(1);
				this.chroma_format = (byte)bsr.GetBits(2);
				this.horizontal_size_extension = (byte)bsr.GetBits(2);
				this.vertical_size_extension = (byte)bsr.GetBits(2);
				this.bit_rate_extension = (ushort)bsr.GetBits(12);
				this.marker_bit = (byte)bsr.GetBits(1);
				this.vbv_buffer_size_extension = (byte)bsr.GetBits(8);
				this.low_delay = (byte)bsr.GetBits(1);
				this.frame_rate_extension_n = (byte)bsr.GetBits(2);
				this.frame_rate_extension_d = (byte)bsr.GetBits(5);
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Collects consecutive extension (0x1B5) and user data (0x1B2) blocks. i gives the
        /// context: 0 after a sequence extension, 1 after a GOP header, 2 after a picture coding
        /// extension. With i equal to 1, only user data is collected.
        /// </summary>
        private class extension_and_user_data {
			public extension_data[] extension_data;
			public user_data[] user_data;
			public extension_and_user_data(BitStreamReader bsr, byte i, byte number_of_frame_centre_offsets) {
				List<extension_data> EDL = new List<extension_data>();
				List<user_data> UDL = new List<user_data>();
				while((bsr.NextBits(32) == 0x1B5) || (bsr.NextBits(32) == 0x1B2)) {
					if((i != 1) && (bsr.NextBits(32) == 0x1B5)) {
						EDL.Add(new extension_data(bsr, i, number_of_frame_centre_offsets));
					}
					if(bsr.NextBits(32) == 0x1B2) {
						UDL.Add(new user_data(bsr));
					}
				}
				extension_data = EDL.ToArray();
				user_data = UDL.ToArray();
			}
		}
        /// <summary>
        /// Reads extension blocks while the next start code is 0x1B5. The 4-bit identifier is
        /// peeked and then read by the chosen sub-parser. Context 0 handles only sequence display
        /// and sequence scalable extensions; context 2 handles only the picture-level types listed
        /// in Ids.
        /// </summary>
        private class extension_data {
			enum Ids {
				SEQUENCE_DISPLAY_EXTENSION_ID = 2,
				QUANT_MATRIX_EXTENSION_ID = 3,
				COPYRIGHT_EXTENSION_ID = 4,
				SEQUENCE_SCALABLE_EXTENSION_ID = 5,
				PICTURE_DISPLAY_EXTENSION_ID = 7,
				PICTURE_CODING_EXTENSION_ID = 8,
				PICTURE_SPATIAL_SCALABLE_EXTENSION_ID = 9,
				PICTURE_TEMPORAL_SCALABLE_EXTENSION_ID = 10
			}
			public uint extension_start_code;
			public List<sequence_display_extension> sequence_display_extension_list;
			public List<sequence_scalable_extension> sequence_scalable_extension_list;
			public List<quant_matrix_extension> quant_matrix_extension_list;
			public List<copyright_extension> copyright_extension_list;
			public List<picture_display_extension> picture_display_extension_list;
			public List<picture_spatial_scalable_extension> picture_spatial_scalable_extension_list;
			public List<picture_temporal_scalable_extension> picture_temporal_scalable_extension_list;
			public extension_data(BitStreamReader bsr, byte i, byte number_of_frame_centre_offsets) {
				sequence_display_extension_list = new List<sequence_display_extension>();
				sequence_scalable_extension_list = new List<sequence_scalable_extension>();
				quant_matrix_extension_list = new List<quant_matrix_extension>();
				copyright_extension_list = new List<copyright_extension>();
				picture_display_extension_list = new List<picture_display_extension>();
				picture_spatial_scalable_extension_list = new List<picture_spatial_scalable_extension>();
				picture_temporal_scalable_extension_list = new List<picture_temporal_scalable_extension>();
				while(bsr.NextBits(32) == 0x1B5) {
					extension_start_code = (uint)bsr.GetBits(32);
					//First sequence
					if(i == 0) {
						if(bsr.NextBits(4) == (byte)Ids.SEQUENCE_DISPLAY_EXTENSION_ID) {
							sequence_display_extension_list.Add(new sequence_display_extension(bsr));
						}
						if(bsr.NextBits(4) == (byte)Ids.SEQUENCE_SCALABLE_EXTENSION_ID) {
							sequence_scalable_extension_list.Add(new sequence_scalable_extension(bsr));
						}
					}
					//
					//Picture extension data
					if(i == 2) {
						if(bsr.NextBits(4) == (byte)Ids.QUANT_MATRIX_EXTENSION_ID) {
							quant_matrix_extension_list.Add(new quant_matrix_extension(bsr));
						}
						if(bsr.NextBits(4) == (byte)Ids.COPYRIGHT_EXTENSION_ID) {
							copyright_extension_list.Add(new copyright_extension(bsr));
						}
						if(bsr.NextBits(4) == (byte)Ids.PICTURE_DISPLAY_EXTENSION_ID) {
							picture_display_extension_list.Add(new picture_display_extension(bsr, number_of_frame_centre_offsets));
						}
						if(bsr.NextBits(4) == (byte)Ids.PICTURE_SPATIAL_SCALABLE_EXTENSION_ID) {
							picture_spatial_scalable_extension_list.Add(new picture_spatial_scalable_extension(bsr));
						}
						if(bsr.NextBits(4) == (byte)Ids.PICTURE_TEMPORAL_SCALABLE_EXTENSION_ID) {
							picture_temporal_scalable_extension_list.Add(new picture_temporal_scalable_extension(bsr));
						}
					}
				}
			}
		}
        /// <summary>
        /// The colour fields are present only when colour_description is 1; otherwise they stay 0.
        /// Display sizes are 14-bit, so at most 16383.
        /// </summary>
        private class sequence_display_extension {
			public byte extension_start_code_identifier;
			public byte video_format;
			public byte colour_description;
			public byte colour_primaries;
			public byte transfer_characteristics;
			public byte matrix_coefficients;
			public ushort display_horizontal_size;
			public byte marker_bit;
			public ushort display_vertical_size;

			public sequence_display_extension(BitStreamReader bsr) {
				this.extension_start_code_identifier = (byte)bsr.GetBits(4);
				this.video_format = (byte)bsr.GetBits(3);
				this.colour_description = (byte)bsr.GetBits(1);
				if(this.colour_description == 1) {
					this.colour_primaries = (byte)bsr.GetBits(8);
					this.transfer_characteristics = (byte)bsr.GetBits(8);
					this.matrix_coefficients = (byte)bsr.GetBits(8);
				}
				this.display_horizontal_size = (ushort)bsr.GetBits(14);
				this.marker_bit = (byte)bsr.GetBits(1);
				this.display_vertical_size = (ushort)bsr.GetBits(14);
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// The fields read depend on scalable_mode. Spatial mode adds prediction sizes and
        /// subsampling factors, temporal mode adds the picture mux fields, and other modes read
        /// only mode and layer_id.
        /// </summary>
        private class sequence_scalable_extension {
			enum Ids {
				SPATIAL_SCALABILITY = 0x1,
				SNR_SCALABILITY = 0x2,
				TEMPORAL_SCALABILITY = 0x3
			}
			public byte extension_start_code_identifier;
			public byte scalable_mode;
			public byte layer_id;
			public ushort lower_layer_prediction_horizontal_size;
			public byte marker_bit;
			public ushort lower_layer_prediction_vertical_size;
			public byte horizontal_subsampling_factor_m;
			public byte horizontal_subsampling_factor_n;
			public byte vertical_subsampling_factor_m;
			public byte vertical_subsampling_factor_n;
			public byte picture_mux_enable;
			public byte mux_to_progressive_sequence;
			public byte picture_mux_order;
			public byte picture_mux_factor;

			public sequence_scalable_extension(BitStreamReader bsr) {
				this.extension_start_code_identifier = (byte)bsr.GetBits(4);
				this.scalable_mode = (byte)bsr.GetBits(2);
				this.layer_id = (byte)bsr.GetBits(4);
				if(this.scalable_mode == (byte)Ids.SPATIAL_SCALABILITY) {
					this.lower_layer_prediction_horizontal_size = (ushort)bsr.GetBits(14);
					this.marker_bit = (byte)bsr.GetBits(1);
					this.lower_layer_prediction_vertical_size = (ushort)bsr.GetBits(14);
					this.horizontal_subsampling_factor_m = (byte)bsr.GetBits(5);
					this.horizontal_subsampling_factor_n = (byte)bsr.GetBits(5);
					this.vertical_subsampling_factor_m = (byte)bsr.GetBits(5);
					this.vertical_subsampling_factor_n = (byte)bsr.GetBits(5);
				}
				if(this.scalable_mode == (byte)Ids.TEMPORAL_SCALABILITY) {
					this.picture_mux_enable = (byte)bsr.GetBits(1);
					if(this.picture_mux_enable == 1) {
						this.mux_to_progressive_sequence = (byte)bsr.GetBits(1);
					}
					this.picture_mux_order = (byte)bsr.GetBits(3);
					this.picture_mux_factor = (byte)bsr.GetBits(3);
				}
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Each 64-entry matrix follows only when its 1-bit load flag is set. The extension is 4+4
        /// bits plus 512 bits per loaded matrix.
        /// </summary>
        private class quant_matrix_extension {
			public byte extension_start_code_identifier;
			public byte load_intra_quantiser_matrix;
			public byte[] intra_quantiser_matrix;
			public byte load_non_intra_quantiser_matrix;
			public byte[] non_intra_quantiser_matrix;
			public byte load_chroma_intra_quantiser_matrix;
			public byte[] chroma_intra_quantiser_matrix;
			public byte load_chroma_non_intra_quantiser_matrix;
			public byte[] chroma_non_intra_quantiser_matrix;
			public quant_matrix_extension(BitStreamReader bsr) {
				intra_quantiser_matrix = new byte[64];
				non_intra_quantiser_matrix = new byte[64];
				chroma_intra_quantiser_matrix = new byte[64];
				chroma_non_intra_quantiser_matrix = new byte[64];
				//
				extension_start_code_identifier = (byte)bsr.GetBits(4);
				load_intra_quantiser_matrix = (byte)bsr.GetBits(1);
				if(load_intra_quantiser_matrix == 1) {
					for(int i = 0; i < 64; i++) {
						intra_quantiser_matrix[i] = (byte)bsr.GetBits(8);
					}
				}
				load_non_intra_quantiser_matrix = (byte)bsr.GetBits(1);
				if(load_non_intra_quantiser_matrix == 1) {
					for(int i = 0; i < 64; i++) {
						non_intra_quantiser_matrix[i] = (byte)bsr.GetBits(8);
					}
				}
				load_chroma_intra_quantiser_matrix = (byte)bsr.GetBits(1);
				if(load_chroma_intra_quantiser_matrix == 1) {
					for(int i = 0; i < 64; i++) {
						chroma_intra_quantiser_matrix[i] = (byte)bsr.GetBits(8);
					}
				}
				load_chroma_non_intra_quantiser_matrix = (byte)bsr.GetBits(1);
				if(load_chroma_non_intra_quantiser_matrix == 1) {
					for(int i = 0; i < 64; i++) {
						chroma_non_intra_quantiser_matrix[i] = (byte)bsr.GetBits(8);
					}
				}
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Discards the 7-bit field and the single bits between the number parts. The 20-, 22- and
        /// 22-bit parts are stored separately, not combined.
        /// </summary>
        private class copyright_extension {
			public byte extension_start_code_identifier;
			public byte copyright_flag;
			public byte copyright_identifier;
			public byte original_or_copy;
			public uint copyright_number_1;
			public uint copyright_number_2;
			public uint copyright_number_3;

			public copyright_extension(BitStreamReader bsr) {
				this.extension_start_code_identifier = (byte)bsr.GetBits(4);
				this.copyright_flag = (byte)bsr.GetBits(1);
				this.copyright_identifier = (byte)bsr.GetBits(8);
				this.original_or_copy = (byte)bsr.GetBits(1);
				bsr.GetBits(7);
				bsr.GetBits(1);
				this.copyright_number_1 = (uint)bsr.GetBits(20);
				bsr.GetBits(1);
				this.copyright_number_2 = (uint)bsr.GetBits(22);
				bsr.GetBits(1);
				this.copyright_number_3 = (uint)bsr.GetBits(22);
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Reads number_of_frame_centre_offsets pairs of 16-bit offsets and skips one bit after
        /// each value. The count comes from the current picture's coding extension because this
        /// layout carries no count of its own.
        /// </summary>
        private class picture_display_extension {
			public byte extension_start_code_identifier;
			public ushort[] frame_centre_horizontal_offset;
			public ushort[] frame_centre_vertical_offset;
			public picture_display_extension(BitStreamReader bsr, byte number_of_frame_centre_offsets) {
				extension_start_code_identifier = (byte)bsr.GetBits(4);
				frame_centre_horizontal_offset = new ushort[number_of_frame_centre_offsets];
				frame_centre_vertical_offset = new ushort[number_of_frame_centre_offsets];
				for(int i = 0; i < number_of_frame_centre_offsets; i++) {
					frame_centre_horizontal_offset[i] = (ushort)bsr.GetBits(16);
					bsr.GetBits(1);
					frame_centre_vertical_offset[i] = (ushort)bsr.GetBits(16);
					bsr.GetBits(1);
				}
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Reads 46 bits after the identifier and discards the single bits between the offsets.
        /// </summary>
        private class picture_spatial_scalable_extension {
			public byte extension_start_code_identifier;
			public ushort lower_layer_temporal_reference;
			public ushort lower_layer_horizontal_offset;
			public ushort lower_layer_vertical_offset;
			public byte spatial_temporal_weight_code_table_index;
			public byte lower_layer_progressive_frame;
			public byte lower_layer_deinterlaced_field_select;

			public picture_spatial_scalable_extension(BitStreamReader bsr) {
				extension_start_code_identifier = (byte)bsr.GetBits(4);
				lower_layer_temporal_reference = (ushort)bsr.GetBits(10);
				bsr.GetBits(1);
				lower_layer_horizontal_offset = (ushort)bsr.GetBits(15);
				bsr.GetBits(1);
				lower_layer_vertical_offset = (ushort)bsr.GetBits(15);
				spatial_temporal_weight_code_table_index = (byte)bsr.GetBits(2);
				lower_layer_progressive_frame = (byte)bsr.GetBits(1);
				lower_layer_deinterlaced_field_select = (byte)bsr.GetBits(1);
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Reads 23 bits after the identifier and discards the single bit between the two
        /// references.
        /// </summary>
        private class picture_temporal_scalable_extension {
			public byte extension_start_code_identifier;
			public byte reference_select_code;
			public ushort forward_temporal_reference;
			public ushort backward_temporal_reference;

			public picture_temporal_scalable_extension(BitStreamReader bsr) {
				extension_start_code_identifier = (byte)bsr.GetBits(4);
				reference_select_code = (byte)bsr.GetBits(2);
				forward_temporal_reference = (ushort)bsr.GetBits(10);
				bsr.GetBits(1);
				backward_temporal_reference = (ushort)bsr.GetBits(10);
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Copies bytes until the next three bytes are 00 00 01, the start code prefix, so user
        /// data of any length is kept whole.
        /// </summary>
        private class user_data {
			public uint user_data_start_code;
			public byte[] user_data_array;
			public user_data(BitStreamReader bsr) {
				List<byte> LB = new List<byte>();
				user_data_start_code = (uint)bsr.GetBits(32);
				while(bsr.NextBits(24) != 1) {
					LB.Add((byte)bsr.GetBits(8));
				}
				user_data_array = LB.ToArray();
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Reads the 25-bit time code that Load splits into the drop flag and hours, minutes,
        /// seconds and frames, followed by the closed and broken link flags.
        /// </summary>
        private class group_of_pictures_header {
			public uint group_start_code;
			public uint time_code;
			public byte closed_gop;
			public byte broken_link;
			public group_of_pictures_header(BitStreamReader bsr) {
				group_start_code = (uint)bsr.GetBits(32);
				time_code = (uint)bsr.GetBits(25);
				closed_gop = (byte)bsr.GetBits(1);
				broken_link = (byte)bsr.GetBits(1);
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Forward vector fields follow only for coding types 2 and 3, and backward ones only for
        /// type 3. Each extra information byte is preceded by a 1 bit; a 0 bit ends the list and is
        /// consumed.
        /// </summary>
        private class picture_header {
			public uint picture_start_code;
			public ushort temporal_reference;
			public byte picture_coding_type;
			public ushort vbv_delay;
			public byte full_pel_forward_vector;
			public byte forward_f_code;
			public byte full_pel_backward_vector;
			public byte backward_f_code;
			public byte[] extra_information_picture;
			public picture_header(BitStreamReader bsr) {
				picture_start_code = (uint)bsr.GetBits(32);
				temporal_reference = (ushort)bsr.GetBits(10);
				picture_coding_type = (byte)bsr.GetBits(3);
				vbv_delay = (ushort)bsr.GetBits(16);
				if((picture_coding_type == 2) || (picture_coding_type == 3)) {
					full_pel_forward_vector = (byte)bsr.GetBits(1);
					forward_f_code = (byte)bsr.GetBits(3);
				}
				if(picture_coding_type == 3) {
					full_pel_backward_vector = (byte)bsr.GetBits(1);
					backward_f_code = (byte)bsr.GetBits(3);
				}
				List<byte> LB = new List<byte>();
				while(bsr.NextBits(1) == 1) {
					bsr.GetBits(1);
					LB.Add((byte)bsr.GetBits(8));
				}
				bsr.GetBits(1);
				extra_information_picture = LB.ToArray();
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// repeat_first_field decides whether a picture advances Frame_order by 3 instead of 2. The
        /// composite display fields follow only when composite_display_flag is 1.
        /// </summary>
        private class picture_coding_extension {
			public uint extension_start_code;
			public byte extension_start_code_identifier;
			public byte[,] f_code;
			public byte intra_dc_precision;
			public byte picture_structure;
			public byte top_field_first;
			public byte frame_pred_frame_dct;
			public byte concealment_motion_vectors;
			public byte q_scale_type;
			public byte intra_vlc_format;
			public byte alternate_scan;
			public byte repeat_first_field;
			public byte chroma_420_type;
			public byte progressive_frame;
			public byte composite_display_flag;
			public byte v_axis;
			public byte field_sequence;
			public byte sub_carrier;
			public byte burst_amplitude;
			public byte sub_carrier_phase;
			public picture_coding_extension(BitStreamReader bsr) {
				f_code = new byte[2, 2];
				extension_start_code = (uint)bsr.GetBits(32);
				extension_start_code_identifier = (byte)bsr.GetBits(4);
				f_code[0, 0] = (byte)bsr.GetBits(4);
				f_code[0, 1] = (byte)bsr.GetBits(4);
				f_code[1, 0] = (byte)bsr.GetBits(4);
				f_code[1, 1] = (byte)bsr.GetBits(4);
				intra_dc_precision = (byte)bsr.GetBits(2);
				picture_structure = (byte)bsr.GetBits(2);
				top_field_first = (byte)bsr.GetBits(1);
				frame_pred_frame_dct = (byte)bsr.GetBits(1);
				concealment_motion_vectors = (byte)bsr.GetBits(1);
				q_scale_type = (byte)bsr.GetBits(1);
				intra_vlc_format = (byte)bsr.GetBits(1);
				alternate_scan = (byte)bsr.GetBits(1);
				repeat_first_field = (byte)bsr.GetBits(1);
				chroma_420_type = (byte)bsr.GetBits(1);
				progressive_frame = (byte)bsr.GetBits(1);
				composite_display_flag = (byte)bsr.GetBits(1);
				if(composite_display_flag == 1) {
					v_axis = (byte)bsr.GetBits(1);
					field_sequence = (byte)bsr.GetBits(3);
					sub_carrier = (byte)bsr.GetBits(1);
					burst_amplitude = (byte)bsr.GetBits(7);
					sub_carrier_phase = (byte)bsr.GetBits(8);
				}
				bsr.M2vNextStartCode();
			}
			/// <summary>
			/// Progressive sequences give 3 when repeating with top field first, 2 when repeating
			/// otherwise, and 1 without repeat. Interlaced sequences give 1 for field pictures
			/// (structure 1 or 2), otherwise 3 with repeat_first_field and 2 without.
			/// </summary>
			public byte number_of_frame_centre_offsets(byte progressive_sequence) {
				if(progressive_sequence == 1) {
					if(repeat_first_field == 1) {
						if(top_field_first == 1) {
							return 3;
						} else {
							return 2;
						}
					} else {
						return 1;
					}
				} else {
					if((picture_structure == 1) || (picture_structure == 2)) {
						return 1;
					} else {
						if(repeat_first_field == 1) {
							return 3;
						} else {
							return 2;
						}
					}
				}
			}
		}
        /// <summary>
        /// Parses slices while the next start code lies in 0x101 to 0x1AF. The first slice is read
        /// without checking, so at least one slice is always parsed.
        /// </summary>
        private class picture_data {
			public slice[] slices;
			public picture_data(BitStreamReader bsr, sequence_header sequence_header, picture_header picture_header, picture_coding_extension picture_coding_extension, extension_and_user_data extension_and_user_data) {
				List<slice> L = new List<slice>();
				int i = 0;
				do {
					L.Add(new slice(bsr, sequence_header, picture_header, picture_coding_extension, extension_and_user_data));
					i++;
				} while(!bsr.Eof && (bsr.NextBits(32) >= 0x00000101) && (bsr.NextBits(32) <= 0x000001AF));
				slices = L.ToArray();
				bsr.M2vNextStartCode();
			}
		}
        /// <summary>
        /// Reads only the slice header and skips the macroblock data by moving to the next start
        /// code. The 3-bit vertical position extension is read only when the height exceeds 2800. A
        /// priority breakpoint is read only when the first sequence scalable extension in the
        /// extension blocks passed in has mode 0.
        /// </summary>
        private class slice {
			public uint slice_start_code;
			public byte slice_vertical_position_extension;
			public byte priority_breakpoint;
			public byte quantiser_scale_code;
			public byte intra_slice_flag;
			public byte intra_slice;
			public byte[] extra_information_slice;
			public slice(BitStreamReader bsr, sequence_header sequence_header, picture_header picture_header, picture_coding_extension picture_coding_extension, extension_and_user_data extension_and_user_data) {
				slice_start_code = (uint)bsr.GetBits(32);
				if(sequence_header.vertical_size_value > 2800) {
					slice_vertical_position_extension = (byte)bsr.GetBits(3);
				}
				bool scalable_extension_found = false;
				foreach(extension_data extension_data in extension_and_user_data.extension_data) {
					foreach(sequence_scalable_extension sequence_scalable_extension in extension_data.sequence_scalable_extension_list) {
						if(sequence_scalable_extension.scalable_mode == 0) {
							priority_breakpoint = (byte)bsr.GetBits(7);
						}
						scalable_extension_found = true;
						break;
					}
					if(scalable_extension_found) {
						break;
					}
				}
				quantiser_scale_code = (byte)bsr.GetBits(5);
				// When the next bit is 1, intra_slice_flag, intra_slice and 7 more bits are read,
				// then extra information bytes each preceded by a 1 bit. The GetBits(1) after this
				// block consumes the 0 bit that ends the slice header.
				if(bsr.NextBits(1) == 1) {
					intra_slice_flag = (byte)bsr.GetBits(1);
					intra_slice = (byte)bsr.GetBits(1);
					bsr.GetBits(7);
					List<byte> LB = new List<byte>();
					while(bsr.NextBits(1) == 1) {
						bsr.GetBits(1);
						LB.Add((byte)bsr.GetBits(8));
					}
					extra_information_slice = LB.ToArray();
				}
				bsr.GetBits(1);
				bsr.M2vNextStartCode();
			}
		}
        #endregion
        #endregion
    }
}
