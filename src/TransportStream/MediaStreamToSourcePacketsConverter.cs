/*
 * Turns one elementary stream's PES buffers into 192-byte source packets, each a 4-byte-field
 * extra header plus a transport packet, and schedules each packet's arrival time with decoder
 * buffer models. The constructor pulls the first buffer from the MediaStream, and each GetNext
 * call cuts at most one packet from it, fetching the next buffer when the current one runs out.
 * GetNextArrival picks the packet's arrival: it waits until the video, audio, IG or PG buffer
 * model has room, and caches the value in calculatedNextArrival. The muxer calls
 * CalcVerificationBuffers after each written packet to tick those models, and creates them lazily
 * once isRecognized has filled the CONST_* parameters from the stream's metadata.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Muxer.Events;
using Muxer.Buffers;
using Muxer.Utils;
using System.Linq;

namespace Muxer.TransportStream
{
	public class MediaStreamToSourcePacketsConverter
	{
		/// <summary>
		/// Source of PES buffers, PID, continuity counter, priority mode and MOM timestamps; most
		/// methods dereference it without a null check.
		/// </summary>
		public MediaStream ms;
		/// <summary>
		/// Current PES buffer being cut into packets; null once the stream has finished, after
		/// which GetNext returns null.
		/// </summary>
		byte[] buffer;
		/// <summary>
		/// Read position in buffer; reset to 0 whenever a new buffer is fetched.
		/// </summary>
		int buffer_index = 0;
		byte copy_permision_indicator;
		int inner_counter = 0;
		/// <summary>
		/// Earliest arrival allowed for packets of the current buffer, as returned by
		/// GetNextBuffer; every computed arrival is raised to at least this value.
		/// </summary>
		public long start_arrival = 0;
		/// <summary>
		/// Arrival of the last packet emitted or ticked; GetNextArrival overwrites it from the
		/// buffer models before adding delta.
		/// </summary>
		public ulong prev_arrival = 0;
		/// <summary>
		/// True until the first packet of a buffer has been built; passed as the first argument of
		/// the transport header, then reset to true with each new buffer.
		/// </summary>
		bool first_call = true;
        /// <summary>
        /// PTS, frame size and PES header size of the buffer about to be emitted; PTS is set to -1
        /// after its first packet so that only that packet reports it.
        /// </summary>
        long PTS = -1;
        long frameSize = 0;
        long PES_data_size = 0;
		int _PID = -1;
		public ArrivalTimeStamp arrival_time_stamp;
		public AudioBuffer audioBuffer = null;
		public AudioBuffer audioBufferExt = null;
		public VideoBuffer videoBuffer = null;
		public IGBuffer igBuffer = null;
		public PGBuffer pgBuffer = null;
		/// <summary>
		/// When positive, the stream ends once the MOM PTS reaches this value at a buffer boundary.
		/// </summary>
		public long LastPTS = 0;
		/// <summary>
		/// Cached result of GetNextArrival; 0 means not computed, so GetNext and
		/// CalcVerificationBuffers clear it to force a recalculation.
		/// </summary>
		ulong calculatedNextArrival = 0;
		/// <summary>
		/// filledParams records whether the CONST_* parameters were set; wasChecked makes
		/// isRecognized evaluate the metadata only once.
		/// </summary>
		bool filledParams = false;
		bool wasChecked = false;
		/// <summary>
		/// Reused output array: GetNext clears and returns this same instance every call, so a
		/// caller must copy it before calling again.
		/// </summary>
		byte[] result = new byte[192];
		ulong prevSPN = 0;

        #region External functions
		/// <summary>
		/// isRecognized calls these native entry points to fill CONST_MB_SIZE, CONST_EB_SIZE,
		/// CONST_RBX and CONST_RX for video streams; their results are used as returned.
		/// </summary>
		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double Function1(int video_format, int frame_rate, int level, int frame_mbs_only_flag, int max_numbers_of_fields_in_GOP);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double Function2(int video_format, int frame_rate, int level, int frame_mbs_only_flag, int max_numbers_of_fields_in_GOP);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int Function3();

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int Function4();

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern bool Function5(int bit_rate, int level, double CONST_RBX);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double Function6(int bit_rate);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double Function7(double CONST_RBX);
		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int Function8(int PID);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int Function9(int PID);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double Function10(int PID);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double Function11(int PID);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double Function12(int video_format, int frame_rate, int max_f_inGOP);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern bool Function14(int PID, int level);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int Function15();
		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int Function16();

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int Function17();

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int Function18(int level);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern int Function19(int level);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double Function20(int level);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern double Function21(int level);

		[DllImport("bcoder.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern bool Function22(int level);
        #endregion

		[MethodImpl (MethodImplOptions.NoInlining)]
		public byte[] GetReadBuffer() { return buffer; }

        Muxer.Events.OnStreamReadEvent onStreamRead = null;
        /// <summary>
        /// Setting the handler also forwards it to the current MediaStream, so the value set here
        /// and the stream's handler stay the same.
        /// </summary>
        public Muxer.Events.OnStreamReadEvent OnStreamRead
        {
            [MethodImpl (MethodImplOptions.NoInlining)]
            get { return onStreamRead; }
            [MethodImpl (MethodImplOptions.NoInlining)]
            set
            {
                onStreamRead = value;
                if (ms != null)
                {
                    ms.OnStreamRead = onStreamRead;
                }
            }
        }

		/// <summary>
		/// Reads the first buffer right away, so buffer, start_arrival, PTS, frameSize and
		/// PES_data_size are valid before the first GetNext call.
		/// </summary>
		[MethodImpl (MethodImplOptions.NoInlining)]
		public MediaStreamToSourcePacketsConverter(MediaStream ms, byte copy_permision_indicator, ArrivalTimeStamp arrival_time_stamp)
		{
			this.ms = ms;
			this.copy_permision_indicator = copy_permision_indicator;
			buffer = ms.GetNextBuffer(arrival_time_stamp.Delta, out start_arrival, out PTS, out frameSize, out PES_data_size);
			this.arrival_time_stamp = arrival_time_stamp;
		}
		
		[MethodImpl (MethodImplOptions.NoInlining)]
		public bool IsVideo()
		{
			if (ms != null)
				return ms.IsVideo();
			return false;
		}
		
		[MethodImpl (MethodImplOptions.NoInlining)]
		public bool IsAudio()
		{
			if (ms != null)
				return ms.IsAudio();
			return false;
		}

		/// <summary>
		/// Falls back to 1 when there is no MediaStream.
		/// </summary>
		[MethodImpl (MethodImplOptions.NoInlining)]
		public int I_fields_count()
		{
			if (ms != null)
				return ms.I_fields_count();
			return 1;
		}

		
		/// <summary>
		/// ASSET_TYPE and ASSET_SUBTYPE hold StreamCategory and StreamCodingType for audio, IG and
		/// PG streams; CalcVerificationBuffers uses them to choose which buffer model to build.
		/// </summary>
		public int ASSET_TYPE = 0;
		public int ASSET_SUBTYPE = 0;
		public double CONST_RX = 0.0;                       //Максимальная входная скорость видеотранспортного потока, с которой он используется декодером.
		public double CONST_RBX = 0.0;                       //Максимальная входная скорость в буферное множество декодера Dbn, связанная с видеопотоком.      
		/// <summary>
		/// Buffer sizes and rates that isRecognized fills; CONST_RX and CONST_RBX are multiplied by
		/// 1000000 when loaded into a buffer model.
		/// </summary>
		public int CONST_EB_SIZE = 0;
		public int CONST_MB_SIZE = 0;
		int video_subtype = 0;
		byte IG_segmentID = 0;
		/// <summary>
		/// Priority of the last packet built by GetNext; CalcVerificationBuffers uses it to route
		/// audio data between the main and extension buffers.
		/// </summary>
		byte transport_priority = 0;
		public Muxer.Events.OnBufferUnderflow bufferUnderflow = null;
		public Muxer.Events.OnUnrecognizedStream unrecognizedStream = null;

		/// <summary>
		/// Fills the CONST_* parameters from the MediaStream metadata by PID class and coding type,
		/// and reports whether the stream can be modelled. The result of the first call is cached
		/// through wasChecked, so later calls return filledParams without reading the metadata
		/// again, and unrecognizedStream fires at most once.
		/// </summary>
		[MethodImpl (MethodImplOptions.NoInlining)]
		bool isRecognized()
		{
			if (wasChecked)
				return filledParams;
			wasChecked = true;
			//Разбор video PES
			if (filledParams)
				return true;
			// Video: each coding-type branch sets the sizes and rates; only a result with positive
			// rates, or a true result from Function22 in the type-2 branch, counts as recognized.
			if (StreamID.IsVideo(GetPID()))
			{
				video_subtype = ms.mediaStreamInfo.MesReader.GetInt("StreamCodingType");

				// AVC
				if (video_subtype == 27)
				{
					int m_level = ms.mediaStreamInfo.MesReader.GetInt("VideoFormatLevel");

					// Levels above 41 are rejected at once and reported, before any parameter is
					// computed.
					if (m_level > 41)
					{
						if (unrecognizedStream != null)
						{
							unrecognizedStream(GetPID());
						}

						return false;
					}

					int bit_rate = ms.mediaStreamInfo.MesReader.GetInt("enc_bitrate");
					int frame_rate = ms.mediaStreamInfo.MesReader.GetInt("FrameRate");
					int frame_mbs_only = 0;
					// frame_mbs_only defaults to 0 unless the metadata holds a non-empty value for
					// it.
					if (ms.mediaStreamInfo.MesReader.GetValue("frame_mbs_only") != "")
					{
						frame_mbs_only = ms.mediaStreamInfo.MesReader.GetInt("frame_mbs_only");
					}

					int max_f_inGOP = ms.mediaStreamInfo.MesReader.GetInt("MaxFieldNumberInGOP");

					int max_gop_size = ms.mediaStreamInfo.MesReader.GetInt("GOP_size");

					CONST_MB_SIZE = Function4();
					CONST_EB_SIZE = Function3();
					CONST_RBX = Function1(bit_rate, frame_rate, m_level, frame_mbs_only, max_f_inGOP);
					CONST_RX = Function2(bit_rate, frame_rate, m_level, frame_mbs_only, max_f_inGOP);

					// maxMuxRate is scaled down by 1000000 and clamped to at least 1; e.g.
					// 20000000 gives 20.0. If 1.2 times that is below CONST_RBX, and the level is
					// not 41, both rates are recomputed from the truncated mux rate.
					double d_maxMuxRate = ms.mediaStreamInfo.MesReader.GetInt("maxMuxRate") / 1000000.0;
					if (d_maxMuxRate < 1.0)
						d_maxMuxRate = 1;
					if (d_maxMuxRate * 1.2 < CONST_RBX && m_level != 41)
					{
						CONST_RBX = Function6((int)d_maxMuxRate);
						CONST_RX = Function7(CONST_RBX);
					}

					// Secondary video at level 32 overrides the EB size returned by Function3.
					if(StreamID.IsSecondaryVideo(GetPID()) && m_level == 32)
						CONST_EB_SIZE = 1500000;

					if (CONST_RBX > 0.0 && CONST_RX > 0.0)
						filledParams = true;
				}

				// mpeg - 2
				if (video_subtype == 36)
				{
					CONST_MB_SIZE = Function8(GetPID());
					CONST_EB_SIZE = Function9(GetPID());
					CONST_RBX = Function10(GetPID());
					CONST_RX = Function11(GetPID());
					filledParams = true;
				}

				// VC1
				if (video_subtype == 234)
				{
					int bit_rate = ms.mediaStreamInfo.MesReader.GetInt("enc_bitrate");
					int frame_rate = ms.mediaStreamInfo.MesReader.GetInt("FrameRate");
					int max_f_inGOP = ms.mediaStreamInfo.MesReader.GetInt("MaxFieldNumberInGOP");
					int m_level = ms.mediaStreamInfo.MesReader.GetInt("VideoFormatLevel");
					CONST_MB_SIZE = Function15();
					CONST_EB_SIZE = Function16();
					CONST_RBX = Function12(bit_rate, frame_rate, max_f_inGOP);
					CONST_RX = Function7(CONST_RBX);

					if(StreamID.IsSecondaryVideo(GetPID()) && m_level == 2)
						CONST_EB_SIZE = 1500000;

					if (CONST_RBX > 0.0 && CONST_RX > 0.0)
						filledParams = true;
				}

				// MPEG-1
				if (video_subtype == 2)
				{
					int m_level = ms.mediaStreamInfo.MesReader.GetInt("VideoFormatLevel");
					CONST_MB_SIZE = Function18(m_level);
					CONST_EB_SIZE = Function19(m_level);
					CONST_RX = Function20(m_level);
					CONST_RBX = Function21(m_level);
					filledParams = Function22(m_level);
				}
				
				// Coding type 43 is modelled only on PID 4114; on any other PID it stays
				// unrecognized.
				if (GetPID() == 4114 && video_subtype == 43)
				{
					int bit_rate = ms.mediaStreamInfo.MesReader.GetInt("enc_bitrate");
					int frame_rate = ms.mediaStreamInfo.MesReader.GetInt("FrameRate");
					int frame_mbs_only = 0;
					if (ms.mediaStreamInfo.MesReader.GetValue("frame_mbs_only") != "")
						frame_mbs_only = ms.mediaStreamInfo.MesReader.GetInt("frame_mbs_only");
					int m_level = ms.mediaStreamInfo.MesReader.GetInt("VideoFormatLevel");
					int max_f_inGOP = ms.mediaStreamInfo.MesReader.GetInt("MaxFieldNumberInGOP");
					CONST_MB_SIZE = Function4();
					CONST_EB_SIZE = Function3();
					CONST_RBX = Function1(bit_rate, frame_rate, m_level, frame_mbs_only, max_f_inGOP);
					CONST_RX = Function2(bit_rate, frame_rate, m_level, frame_mbs_only, max_f_inGOP);
					if (CONST_RBX > 0.0 && CONST_RX > 0.0)
						filledParams = true;
				}

				if(!filledParams && unrecognizedStream != null)
				{
					unrecognizedStream(GetPID());
				}
                
				return filledParams;
			}
			else if (StreamID.IsPrimaryAudio(GetPID()))
			{
				// Primary audio only accepts StreamCategory 2; each coding type gets a fixed rate
				// and EB size.
				ASSET_TYPE = ms.mediaStreamInfo.MesReader.GetInt("StreamCategory");
				ASSET_SUBTYPE = ms.mediaStreamInfo.MesReader.GetInt("StreamCodingType");

				int last_bit_rate = 0;

				// For coding type 128, BitRate divided by 1000 selects the rate: exactly 192 gives
				// rate 30 and a doubled EB size, any other value gives rate 20.
				if (ASSET_TYPE == 2 && ASSET_SUBTYPE == 128)
					last_bit_rate = ms.mediaStreamInfo.MesReader.GetInt("BitRate") / 1000;

				if (ASSET_TYPE == 2 && ASSET_SUBTYPE == 128)
				{
					if (last_bit_rate == 192)
					{
						CONST_RX = 30;
						CONST_EB_SIZE = 536832 * 2;
					}
					else
					{
						CONST_RX = 20;
						CONST_EB_SIZE = 536832;
					}
					filledParams = true;
				}
				if (ASSET_TYPE == 2 && ASSET_SUBTYPE == 129)
				{
					CONST_RX = 2;
					CONST_EB_SIZE = 18640;
					filledParams = true;
				}
				if (ASSET_TYPE == 2 && ASSET_SUBTYPE == 130)
				{
					CONST_RX = 5;
					CONST_EB_SIZE = 43972;

					filledParams = true;
				}
				if (ASSET_TYPE == 2 && ASSET_SUBTYPE == 131)
				{
					CONST_RX = 2;
					CONST_EB_SIZE = 18640;
					filledParams = true;
				}
				if (ASSET_TYPE == 2 && ASSET_SUBTYPE == 132)
				{
					CONST_RX = 2;
					CONST_EB_SIZE = 18640;
					filledParams = true;
				}
				if ((ASSET_TYPE == 2 && ASSET_SUBTYPE == 134) || (ASSET_TYPE == 2 && ASSET_SUBTYPE == 133))
				{
					CONST_RX = 5;
					CONST_EB_SIZE = 43972;
					filledParams = true;
				}

				if(!filledParams && unrecognizedStream != null)
				{
					unrecognizedStream(GetPID());
				}

				return filledParams;
			}
			else if (StreamID.IsSecondaryAudio(GetPID()))
			{
				// Secondary audio accepts coding types 161 and 162, and unlike the other branches
				// does not call unrecognizedStream when neither matches.
				ASSET_TYPE = ms.mediaStreamInfo.MesReader.GetInt("StreamCategory");
				ASSET_SUBTYPE = ms.mediaStreamInfo.MesReader.GetInt("StreamCodingType");
				if (ASSET_TYPE == 2 && ASSET_SUBTYPE == 162)
				{
					CONST_EB_SIZE = 7456;
					CONST_RX = 2;
					filledParams = true;
				}
				if (ASSET_TYPE == 2 && ASSET_SUBTYPE == 161)
				{
					CONST_EB_SIZE = 7456;
					CONST_RX = 2;
					filledParams = true;
				}
				return filledParams;
			}
			else if (StreamID.IsInteractive(GetPID()))
			{
				// IG and PG streams are always recognized; only their category and coding type are
				// recorded.
				ASSET_TYPE = ms.mediaStreamInfo.MesReader.GetInt("StreamCategory");
				ASSET_SUBTYPE = ms.mediaStreamInfo.MesReader.GetInt("StreamCodingType");
				filledParams = true;
				return filledParams;
			}
			else if (StreamID.IsPresentation(GetPID()))
			{
				ASSET_TYPE = ms.mediaStreamInfo.MesReader.GetInt("StreamCategory");
				ASSET_SUBTYPE = ms.mediaStreamInfo.MesReader.GetInt("StreamCodingType");
				filledParams = true;
				return filledParams;
			}
			return false;
		}

		/// <summary>
		/// Fill level of the model's main buffer, checked in the order video, audio, IG, PG;
		/// long.MaxValue means no model exists yet.
		/// </summary>
		[MethodImpl (MethodImplOptions.NoInlining)]
		public long GetMainBufferSize()
		{
			if (videoBuffer != null)
				return videoBuffer.EB1.GetSize();
			if (audioBuffer != null)
				return audioBuffer.B4.GetSize();
			if (igBuffer != null)
				return igBuffer.CB3.GetSize();
			if (pgBuffer != null)
				return pgBuffer.CB3.GetSize();
			return long.MaxValue;
		}

		/// <summary>
		/// Fill as a percentage: GetSize is divided by 8 and compared with SIZE, so the size is
		/// taken as bits against a capacity in bytes. E.g. 400000 bits in a 100000-byte buffer
		/// gives 400000*100/8/100000 = 50. With an extension audio buffer the lower percentage
		/// wins; 101 means no model exists.
		/// </summary>
		[MethodImpl (MethodImplOptions.NoInlining)]
		public long GetMainBufferSize100()
		{
			if (videoBuffer != null)
				return videoBuffer.EB1.GetSize() * 100 / 8 / videoBuffer.EB1.SIZE;
			if (audioBuffer != null)
			{
				if (audioBufferExt != null)
				{
					return Math.Min(audioBuffer.B4.GetSize() * 100 / 8 / audioBuffer.B4.SIZE,
									audioBufferExt.B4.GetSize() * 100 / 8 / audioBufferExt.B4.SIZE);
				}
				return audioBuffer.B4.GetSize() * 100 / 8 / audioBuffer.B4.SIZE;
			}
			if (igBuffer != null)
				return igBuffer.CB3.GetSize() * 100 / 8 / igBuffer.CB3.SIZE;
			if (pgBuffer != null)
				return pgBuffer.CB3.GetSize() * 100 / 8 / pgBuffer.CB3.SIZE;
			return 101;
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public long GetMainBufferDurationPTS()
		{
			if (videoBuffer != null)
				return videoBuffer.EB1.GetDurationPTS();
			if (audioBuffer != null)
				return audioBuffer.B4.GetDurationPTS();
			return long.MaxValue;
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public long GetFirstFrameSize()
		{
			if (videoBuffer != null)
				return videoBuffer.MB1.GetFirstFrameSize();
			if (audioBuffer != null)
				return audioBuffer.B4.GetFirstFrameSize();
			return 0;
		}

		//Получить буфер, ответственный за добавление вычисляемого времени пакета в данный поток
		[MethodImpl (MethodImplOptions.NoInlining)]
		public StreamBuffer GetStreamBuffer()
		{
			if (audioBuffer != null)
			{
				if (audioBufferExt != null)
				{
					audioBuffer.BufferExt = audioBufferExt;
				}
				return audioBuffer;
			}
			if (videoBuffer != null)
				return videoBuffer;
			if (igBuffer != null)
				return igBuffer;
			if (pgBuffer != null)
				return pgBuffer;
			return null;
		}

		//Установить время прихода предыдущего пакета. Для подстройки под emptyArrival в буферах потоков.
		[MethodImpl (MethodImplOptions.NoInlining)]
		public void SetPrevArrival(ulong arrival, ulong startArrival)
		{
			prev_arrival = arrival;
			
			if (audioBuffer != null)
			{
				audioBuffer.prevArrival = arrival;
				audioBuffer.B4.CorrectEmptyArrival(startArrival);
			}
			if (audioBufferExt != null)
			{
				audioBufferExt.prevArrival = arrival;
				audioBufferExt.B4.CorrectEmptyArrival(startArrival);
			}
			if (videoBuffer != null)
			{
				videoBuffer.prevArrival = arrival;
				videoBuffer.MB1.CorrectEmptyArrival(startArrival);
				videoBuffer.EB1.CorrectEmptyArrival(startArrival);
			}
			if (igBuffer != null)
			{
				igBuffer.prevArrival = arrival;
				igBuffer.CB3.CorrectEmptyArrival(startArrival);
			}
			if (pgBuffer != null)
			{
				pgBuffer.prevArrival = arrival;
				pgBuffer.CB3.CorrectEmptyArrival(startArrival);
			}
		}

		//Функция расчитывает время заполнения буферов (для верификации)
		//Эта функция вызывается, когда был записан очередной пакет
		[MethodImpl (MethodImplOptions.NoInlining)]
		public void CalcVerificationBuffers(int PID, bool frameStart, ulong currentPTS, ulong currentDTS, int dataSize, long PES_data_size, ulong arrival, ulong SPNCount)
		{
			if (audioBuffer != null)
			{
				audioBuffer.Tick(arrival, (ulong)(arrival_time_stamp.Pcr / 300), SPNCount);
			}
			if (audioBufferExt != null)
			{
				audioBufferExt.Tick(arrival, (ulong)(arrival_time_stamp.Pcr / 300), SPNCount);
			}
			if (videoBuffer != null)
			{
				videoBuffer.Tick(arrival, (ulong)(arrival_time_stamp.Pcr / 300), SPNCount);
			}
			if (igBuffer != null)
			{
				igBuffer.Tick(arrival, (ulong)(arrival_time_stamp.Pcr / 300), SPNCount);
			}
			if (pgBuffer != null)
			{
				pgBuffer.Tick(arrival, (ulong)(arrival_time_stamp.Pcr / 300), SPNCount);
			}

			prev_arrival = arrival;
			// An unrecognized stream still gets ticked above but never gets a model and never adds
			// data.
			if (!isRecognized())
				return;
			if (ASSET_TYPE == 3)
			{
				if (ASSET_SUBTYPE == 144)
				{
					if (pgBuffer == null)
					{
						pgBuffer = new PGBuffer(ms.GetPID());
						// Per-tick drain: rate / 27000000 * Delta bits, rounded, minus 1.
						pgBuffer.BitsGoneEB3ForTick = (int)(Math.Round(pgBuffer.Rd3 / 27000000 * arrival_time_stamp.Delta) - 1);
						pgBuffer.bitsGoneForTick = (int)(Math.Round(pgBuffer.Rx3 / 27000000 * arrival_time_stamp.Delta) - 1);
						pgBuffer.Tick(arrival, (ulong)(arrival_time_stamp.Pcr/300), SPNCount);
					}

					if (ms.GetPID() == PID)
					{
						pgBuffer.Add(frameStart, dataSize, (int) PES_data_size, (long)currentDTS + ms.GetOffsetPTS(), IG_segmentID);
					}

				}
				if (ASSET_SUBTYPE == 145)
				{
					if (igBuffer == null)
					{
						igBuffer = new IGBuffer(ms.GetPID());
						igBuffer.BitsGoneEB3ForTick = (int)(Math.Round(igBuffer.Rd3 / 27000000 * arrival_time_stamp.Delta) - 1);
						igBuffer.bitsGoneForTick = (int)(Math.Round(igBuffer.Rx3 / 27000000 * arrival_time_stamp.Delta) - 1);
						igBuffer.Tick(arrival, (ulong)(arrival_time_stamp.Pcr / 300), SPNCount);
					}
					if (ms.GetPID() == PID)
					{
						igBuffer.Add(frameStart, dataSize, (int)PES_data_size, (long)currentDTS + ms.GetOffsetPTS(), IG_segmentID);
					}
				}
			}

			if (ASSET_TYPE == 2)
			{
				// Coding types 131 to 134 get two models: the main one sized by CONST_EB_SIZE and
				// an extension one with its own size and a rate of 48000000.
				if (ASSET_SUBTYPE == 131 || ASSET_SUBTYPE == 132 || ASSET_SUBTYPE == 133 || ASSET_SUBTYPE == 134)
				{
					if (audioBuffer == null)
					{
						audioBuffer = new AudioBuffer(ms.GetPID());
						audioBuffer.B4.SIZE = CONST_EB_SIZE;
						audioBuffer.Rx4 = CONST_RX * 1000 * 1000;
						// With CONST_RX 2 the rate is 2000000; if Delta were 27000, each tick
						// drains 2000 bits, so deltaForGone188 = round(188/2000) + 1 = 1 and
						// bitsGoneTBForTick = 1999.
						audioBuffer.deltaForGone188 = (int)Math.Round(188 / (audioBuffer.Rx4 / 27000000 * arrival_time_stamp.Delta));
						audioBuffer.deltaForGone188 += 1;
						audioBuffer.bitsGoneTBForTick = (int)(Math.Round(audioBuffer.Rx4 / 27000000 * arrival_time_stamp.Delta) - 1);  //Если считать не перемножая, а прибавлять, то погрешность будет до 8 мс
						audioBuffer.Tick(arrival, (ulong)(arrival_time_stamp.Pcr/300), SPNCount);
					}
					if (audioBufferExt == null)
					{
						audioBufferExt = new AudioBuffer(ms.GetPID());
						audioBufferExt.B4.SIZE = 713563;
						if (ASSET_SUBTYPE == 131)
						{
							audioBufferExt.B4.SIZE = 404250;
						}
						audioBufferExt.Rx4 = 0.048 * 1000 * 1000 * 1000;
						audioBufferExt.deltaForGone188 = (int)Math.Round(188 / (audioBufferExt.Rx4 / 27000000 * arrival_time_stamp.Delta));
						audioBufferExt.deltaForGone188 += 1;
						audioBufferExt.bitsGoneTBForTick = (int)(Math.Round(audioBufferExt.Rx4 / 27000000 * arrival_time_stamp.Delta) - 1);
						audioBufferExt.Tick(arrival, (ulong)(arrival_time_stamp.Pcr/300), SPNCount);
					}

					// For type 131 the packet's transport priority chooses one model: priority 1
					// goes to the main buffer, any other value to the extension. For the other
					// types priority-1 packets go to the main buffer and every packet of this PID
					// also goes to the extension.
					if (ASSET_SUBTYPE == 131)
					{
						if (ms.GetPID() == PID)
						{
							if (transport_priority == 1)
								audioBuffer.Add(frameStart, dataSize, (long)currentPTS + ms.GetOffsetPTS());
							else
								audioBufferExt.Add(frameStart, dataSize, (long)currentPTS + ms.GetOffsetPTS());
						}
					}
					else
					{
						if (ms.GetPID() == PID && transport_priority == 1)
						{
							audioBuffer.Add(frameStart, dataSize, (long)currentPTS + ms.GetOffsetPTS());
						}
						if (ms.GetPID() == PID)
							if (audioBufferExt != null)
							{
								audioBufferExt.Add(frameStart, dataSize, (long)currentPTS + ms.GetOffsetPTS());
							}
					}
				}

			}

			if (ASSET_TYPE == 2)
			{
				if (ASSET_SUBTYPE == 128 || ASSET_SUBTYPE == 129 || ASSET_SUBTYPE == 130 || ASSET_SUBTYPE == 162 || ASSET_SUBTYPE == 161)
				{
					if (audioBuffer == null)
					{
						audioBuffer = new AudioBuffer(ms.GetPID());
						audioBuffer.B4.SIZE = CONST_EB_SIZE;
						audioBuffer.Rx4 = CONST_RX * 1000 * 1000;
						audioBuffer.deltaForGone188 = (int)Math.Round(188 / (audioBuffer.Rx4 / 27000000 * arrival_time_stamp.Delta));
						audioBuffer.deltaForGone188 += 1;
						audioBuffer.bitsGoneTBForTick = (int)(Math.Round(audioBuffer.Rx4 / 27000000 * arrival_time_stamp.Delta) - 1);
						audioBuffer.Tick(arrival, (ulong)(arrival_time_stamp.Pcr/300), SPNCount);
					}
					if (ms.GetPID() == PID)
					{
						audioBuffer.Add(frameStart, dataSize, (long)currentPTS + ms.GetOffsetPTS());
					}
				}
			}

			// Video models are keyed by video_subtype, not by ASSET_TYPE, because the video branch
			// of isRecognized does not set ASSET_TYPE.
			if (video_subtype == 27 || video_subtype == 234 || video_subtype == 43 || video_subtype == 2 || video_subtype == 36)
			{
			    if (videoBuffer == null)
			    {
				    videoBuffer = new VideoBuffer(ms.GetPID());
				    videoBuffer.bufferUnderflow = bufferUnderflow;
				    videoBuffer.Rx1 = CONST_RX * 1000 * 1000;
				    videoBuffer.Rbx1 = CONST_RBX * 1000 * 1000;
				    videoBuffer.MB1.SIZE = CONST_MB_SIZE;
				    videoBuffer.EB1.SIZE = CONST_EB_SIZE;
				    videoBuffer.deltaForGone188 = (int)Math.Round(188 / (videoBuffer.Rx1 / 27000000 * arrival_time_stamp.Delta));
				    videoBuffer.deltaForGone188 += 1;
				    videoBuffer.bitsGoneForTick = (int)(Math.Round(videoBuffer.Rx1 / 27000000 * arrival_time_stamp.Delta) - 1);
				    videoBuffer.Tick(arrival, (ulong)(arrival_time_stamp.Pcr / 300), SPNCount);
					videoBuffer.PTS_DTS_Diff = 0;
				}

				if (ms.GetPID() == PID)
				{
					// PTS_DTS_Diff stays 0 until the first packet whose PTS and DTS differ, and is
					// then kept for the arrival rule in GetNextArrival.
					if (videoBuffer.PTS_DTS_Diff == 0)
						videoBuffer.PTS_DTS_Diff = (int)(currentPTS - currentDTS);
					// Video data is added with the raw DTS, while audio, IG and PG add the
					// stream's PTS or DTS offset.
					videoBuffer.Add(frameStart, dataSize, (int) PES_data_size, (long)currentDTS, arrival_time_stamp.LongTimeStamp);
				}
			}
			
			// Clears the cache so the next GetNextArrival recomputes against the updated models.
			calculatedNextArrival = 0;
		}

		/// <summary>
		/// Number of Delta ticks to wait before the next audio packet; each rule below can only
		/// raise the result, except the start-up rule, which returns at once. The method also
		/// stores a provisional calculatedNextArrival from prev_arrival.
		/// </summary>
		[MethodImpl (MethodImplOptions.NoInlining)]
		public int getDeltaAudio(AudioBuffer aBuffer)
		{
			int delta = 1;
			int max_pes_packet = 188;
			int max_audioelemstream_header = 512;
			if (ASSET_SUBTYPE == 128)
			{
				max_pes_packet = 512;
			}
			//Для эмулятора
			if (ASSET_SUBTYPE == 129 && aBuffer.B4.maxFrameDuration == 2880)
				max_pes_packet = 376;
			if (ASSET_SUBTYPE == 131 && ms.GetDefaultPriority() == 1)
				max_pes_packet = 188;

			var startUpTS = ms.GetStartUpTS();
			// Start-up rule: while Pcr/300 is still 45000 or more before 54000000 + startUpTS, the
			// packet waits out the gap beyond 45000, converted to 27 MHz ticks. E.g. a gap of
			// 90000 with Delta 27000 gives (45000*300)/27000 + 1 = 501.
			if (arrival_time_stamp.Pcr / 300 <= 54000000 + startUpTS)
			{
				if (54000000 + startUpTS - arrival_time_stamp.Pcr / 300 >= 45000)
				{
					delta = (int) (((54000000 + startUpTS - arrival_time_stamp.Pcr / 300 - 45000) * 300) / (long)arrival_time_stamp.Delta) + 1;
					return delta;
				}
			}
			// When B4 cannot take another header and PES packet, the wait is the time until the
			// earliest frame PTS, scaled by 300 to 27 MHz ticks and divided by Delta, or 1 if that
			// frame is already due.
			if (aBuffer.B4.GetSize() >= (aBuffer.B4.SIZE - max_audioelemstream_header - max_pes_packet) * 8)
			{
				//Синхронизация с видео
				long minFramePTS = audioBuffer.B4.GetMinFramePTS();
				long currentPTS = (long) ((long)arrival_time_stamp.Pcr / 300 - 54000000 + 131070);
				long deltaSync = (minFramePTS - currentPTS) * 300;

				if (deltaSync >= 0)
				{
					delta = (int) (deltaSync / (long) (arrival_time_stamp.Delta)) + 1;
				}
				else
				{
					delta = 1;
				}
			}
			// Transport buffer rule: if one more 188-byte packet would bring TB4 to 4096 bits or
			// more, wait for (size - 2592) / bitsGoneTBForTick + 1 ticks. E.g. 4000 bits and 500
			// bits per tick give 1408/500 + 1 = 3.
			if (aBuffer.TB4.GetSize() + 8 * 188 >= 4096)  //аудиобуфер, куда приходят пакеты из видеобуфера С Flag == 1 и аудио
			{
				delta = Math.Max(((int) aBuffer.TB4.GetSize() - 2592) / aBuffer.bitsGoneTBForTick + 1, delta);
			}

			// Limits how far ahead of the MOM PTS the packet may be: type 128 with Delta up to 846
			// uses 81000 as the threshold, every other case 90000; the excess is turned into ticks
			// and only a result above 1 counts.
			if (ASSET_SUBTYPE == 128 && arrival_time_stamp.Delta <= 846)
			{
				ulong dif = (ulong) (54000000 - arrival_time_stamp.Pcr / 300 + ms.GetCurrentMOM_PTS() - 131070);
				if (dif >= 81000)
				{
					int A = (int) Math.Round(((dif - 81000) * 300) / (double)arrival_time_stamp.Delta) + 1;
					if (A > 1)
					{
						delta = Math.Max(A, delta);
					}
				}
			}
			else
			{
				ulong dif = (ulong) (54000000 - arrival_time_stamp.Pcr / 300 + ms.GetCurrentMOM_PTS() - 131070);
				if (dif >= 90000)
				{
					int A = (int) Math.Round(((dif - 90000) * 300) / (double)arrival_time_stamp.Delta) + 1;
					if (A > 1)
					{
						delta = Math.Max(A, delta);
					}
				}
			}

			ulong next_arrival = prev_arrival + (ulong)delta * arrival_time_stamp.Delta;
			// The provisional arrival is prev_arrival + delta*Delta, raised to start_arrival. If
			// it lies at least 25650000 ticks after TB4 last emptied, the delay also covers
			// draining the whole TB4 at Rx4.
			calculatedNextArrival = next_arrival > (ulong)start_arrival ? (ulong)next_arrival : (ulong)start_arrival;
			if ((ulong)calculatedNextArrival - aBuffer.TB4.emptyArrival >= 25650000 && calculatedNextArrival > aBuffer.TB4.emptyArrival)
			{
				int A = (int) Math.Round((long)((aBuffer.TB4.GetSize() * 27000000) / aBuffer.Rx4) / (double)arrival_time_stamp.Delta) + 1;
				delta = Math.Max(delta, A);
			}
			return delta;
		}

		//Вычислить следующий приход пакета данного потока
		[MethodImpl (MethodImplOptions.NoInlining)]
		public ulong GetNextArrival(ulong SPNCount)
		{
			int delta = 1;

			if (calculatedNextArrival > 0.0)
				return calculatedNextArrival;
			
			if (audioBuffer != null)
			{
				//Выбор приоритета
				if (ASSET_SUBTYPE == 131)
				{
					if (ms.GetDefaultPriority() == 1)
						delta = getDeltaAudio(audioBuffer);
					else if (audioBufferExt != null)
					{
						delta = getDeltaAudio(audioBufferExt);
					}
				}
				else
				{
					delta = getDeltaAudio(audioBuffer);
					if (audioBufferExt != null)
					{
						delta = Math.Max(delta, getDeltaAudio(audioBufferExt));
					}
				}
			}
			else if (igBuffer != null)
			{
				delta = 1;
				bool decodedObjectPending = false;

				// IG: when CB3 is within 4096 + 8*188 bits of its capacity, the wait is either the
				// time for the pending decoded object to drain at BitsGoneEB3ForTick, or the time
				// until the earliest frame PTS.
				if (igBuffer.CB3.GetSize() >= igBuffer.CB3.SIZE * 8 - 4096 - 8 * 188)
				{
					if (igBuffer.CB3.DecodedObject > 0)
					{
						delta = (int)(igBuffer.CB3.DecodedObject / igBuffer.BitsGoneEB3ForTick);
						if(delta <= 0)
							delta = 1;
						decodedObjectPending = true;
					}
					else
					{
						long minFramePTS = igBuffer.CB3.GetMinFramePTS();
						delta = (int)(((long)minFramePTS - ((long)arrival_time_stamp.Pcr / 300 - 54000000 + 131070)) * 300 / (long)(arrival_time_stamp.Delta)) + 1; //Рассчитываем обратную задержку

						long PCR_arrival = (long)(( arrival_time_stamp.arrival_time_stamp  * (ulong)90 ) / 27000.0);   //ВПХОД
						long current_realArrival = (long)arrival_time_stamp.Pcr / 300;  //РЕАЛЬНО НА ВЫХОДЕ
						long PCR_drift = PCR_arrival - (current_realArrival - 54000000);
						//если вход стабилен, то время на выходе будет = время на входе - 54000000
						long current_PTS = (long)((long)PCR_arrival - PCR_drift + 131070);
						// Waits until the earliest frame's PTS: the 90 kHz gap times 300 gives 27
						// MHz ticks, divided by Delta, plus 1. E.g. a gap of 900 with Delta 27000
						// gives 270000/27000 + 1 = 11; a frame already due gives 1.
						delta = (int)(((long)minFramePTS - current_PTS) * 300 / (long)(arrival_time_stamp.Delta)) + 1; //Рассчитываем обратную задержку
						if(delta <= 0)
							delta = 1;
					}
				}
				// The transport-buffer rule is skipped while a decoded object is pending, so that
				// wait alone decides delta.
				if (!decodedObjectPending && igBuffer.TB3.GetSize() + 8 * 188 >= 4096)
				{
					delta = Math.Max(((int)igBuffer.TB3.GetSize() - 2592) / igBuffer.bitsGoneForTick + 1, delta);
				}
			}
			else if(pgBuffer != null)
			{
				delta = 1;
				bool decodedObjectPending = false;

				if (pgBuffer.CB3.GetSize() >= pgBuffer.CB3.SIZE * 8 - 4096 - 8 * 188)
				{
					if (pgBuffer.CB3.DecodedObject > 0)
					{
						delta = (int)(pgBuffer.CB3.DecodedObject / pgBuffer.BitsGoneEB3ForTick);
						if(delta <= 0)
							delta = 1;
						decodedObjectPending = true;
					}
					else
					{
						long minFramePTS = pgBuffer.CB3.GetMinFramePTS();
						delta = (int)(((long)minFramePTS - ((long)arrival_time_stamp.Pcr / 300 - 54000000 + 131070)) * 300 / (long)(arrival_time_stamp.Delta)) + 1; //Рассчитываем обратную задержку

						long PCR_arrival = (long)(( arrival_time_stamp.arrival_time_stamp  * (ulong)90 ) / 27000.0);   //ВПХОД
						long current_realArrival = (long)arrival_time_stamp.Pcr / 300;  //РЕАЛЬНО НА ВЫХОДЕ
						long PCR_drift = PCR_arrival - (current_realArrival - 54000000);
						//если вход стабилен, то время на выходе будет = время на входе - 54000000
						long current_PTS = (long)((long)PCR_arrival - PCR_drift + 131070);
						delta = (int)(((long)minFramePTS - current_PTS) * 300 / (long)(arrival_time_stamp.Delta)) + 1; //Рассчитываем обратную задержку
						if(delta <= 0)
							delta = 1;
					}
				}
				if (!decodedObjectPending && pgBuffer.TB3.GetSize() + 8 * 188 >= 4096)
				{
					delta = Math.Max(((int)pgBuffer.TB3.GetSize() - 2592) / pgBuffer.bitsGoneForTick + 1, delta);
				}
			}
			else if (videoBuffer != null)
			{
				delta = 1;
				// EB1 counts as full when it cannot take another 8 bits beyond what MB1 still
				// holds; the packet then waits until the earliest frame PTS, as in the IG branch.
				if (videoBuffer.EB1.GetSize() >= videoBuffer.EB1.SIZE * 8 - 8 - videoBuffer.MB1.GetSize())
				{
					long minFramePTS = videoBuffer.EB1.GetMinFramePTS();
					long PCR_arrival = (long)(( arrival_time_stamp.arrival_time_stamp  * (ulong)90 ) / 27000.0);   //ВПХОД
					long current_realArrival = (long)arrival_time_stamp.Pcr / 300;  //РЕАЛЬНО НА ВЫХОДЕ
					long PCR_drift = PCR_arrival - (current_realArrival - 54000000);
					//если вход стабилен, то время на выходе будет = время на входе - 54000000
					long current_PTS = (long) ((long) PCR_arrival - PCR_drift + 131070);
					delta = (int) (((long) minFramePTS - current_PTS) * 300 / (long) (arrival_time_stamp.Delta)) + 1; //Рассчитываем обратную задержку
					if(delta <= 0)
						delta = 1;
					// Records the PCR of the first detected EB1 overflow and the PCR at which it
					// is expected to clear; later overflows keep the first values until something
					// resets them to 0.
					if (videoBuffer.EB1OverflowTimePcr == 0)
					{
						videoBuffer.EB1OverflowTimePcr = arrival_time_stamp.Pcr;				//PCR время когда обнаружили EB переполнение.
						videoBuffer.EB1OverflowTimePcr2 = (arrival_time_stamp.Pcr + (arrival_time_stamp.Delta  * delta));
					}
				}
				const int s4u = 512;
				const int Dmux = 188;
				// MB1 rule: when MB1 is within s4u + Dmux bytes of its capacity, the excess bits
				// are converted to 27 MHz ticks at Rbx1 and rounded to whole Delta ticks. If EB1
				// is also full, the time to drain all of MB1 is added on top of the current delta.
				if (videoBuffer.MB1.GetSize() >= (videoBuffer.MB1.SIZE - s4u - Dmux) * 8)
				{
					long rbxNeeds = (long)(((-videoBuffer.MB1.SIZE * 8 + s4u * 8 + Dmux * 8 + videoBuffer.MB1.GetSize()) * 27000000) / videoBuffer.Rbx1);
					int A = 1;
					if (rbxNeeds > arrival_time_stamp.Delta)
					{
						A = (int) Math.Round(rbxNeeds / (double) arrival_time_stamp.Delta);
					}
					if (videoBuffer.EB1.GetSize() >= videoBuffer.EB1.SIZE * 8 - 8)
					{
						rbxNeeds = (long)((videoBuffer.MB1.GetSize()  * 27000000) / videoBuffer.Rbx1);
						int A1 = (int) Math.Round(rbxNeeds / (double) arrival_time_stamp.Delta) + 1;
						delta += Math.Max(A, A1);
					}
					delta = Math.Max(A, delta);
				}

				if (videoBuffer.TB1.GetSize() + 8 * 188 >= 4096)
				{
					delta = Math.Max(((int) videoBuffer.TB1.GetSize() - 2592) / videoBuffer.bitsGoneForTick + 1, delta);
				}

				// Coding type 36 limits the lead over the MOM DTS with threshold 89100; the other
				// coding types use the MOM PTS minus PTS_DTS_Diff with threshold 90000.
				if (video_subtype == 36) //mpeg2, based on pts-dts  89100
				{
					ulong dif = (ulong)(54000000 - (long)arrival_time_stamp.Pcr / 300 + ms.GetCurrentMOM_DTS() - 131070);
					if (dif >= (ulong)89100)
					{
						int A = ((int)Math.Round((double)((dif - 89100)*300) / (double)arrival_time_stamp.Delta) + 1);
						if (A > 1)
							delta = Math.Max(A, delta);
					}
				}
				else
				{
					ulong dif = (ulong)(54000000 - (long)arrival_time_stamp.Pcr / 300 + ms.GetCurrentMOM_PTS() - 131070) - (ulong)videoBuffer.PTS_DTS_Diff;

					if (dif >= 90000)
					{
						int A = (int)Math.Round(((dif - 90000) * 300) / (double)arrival_time_stamp.Delta) + 1;
						if (A > 1)
							delta = Math.Max(A, delta);
					}
				}

				ulong next_arrival;
				prev_arrival = videoBuffer.prevArrival;
				next_arrival = prev_arrival + (ulong)delta * arrival_time_stamp.Delta;
				calculatedNextArrival = next_arrival > (ulong)start_arrival ? (ulong)next_arrival : (ulong)start_arrival;

				// If the arrival plus the time to drain MB1 and one header and packet at Rbx1
				// reaches 26730000 ticks after MB1 last emptied, the delay is raised to cover that
				// drain time.
				long MPEG2_or_VC1_or_AVC_delta = (long)((videoBuffer.MB1.GetSize() + 8 * s4u + 8 * Dmux) * 27000000 / videoBuffer.Rbx1);
				if ((long)(calculatedNextArrival - videoBuffer.MB1.emptyArrival) + MPEG2_or_VC1_or_AVC_delta >= 26730000)
				{
					int A = (int) Math.Round(MPEG2_or_VC1_or_AVC_delta / (double) arrival_time_stamp.Delta) + 1;
					delta = Math.Max(delta, A);
				}

			}

			// Re-reads prev_arrival from the model, the last non-null of video, audio, IG and PG
			// winning, so the final arrival uses the model's own last arrival together with every
			// raise to delta above.
			if (videoBuffer != null)
			{
				prev_arrival = videoBuffer.prevArrival;
			}
			if (audioBuffer != null)
				prev_arrival = audioBuffer.prevArrival;
			if (igBuffer != null)
			{
				prev_arrival = igBuffer.prevArrival;
			}
			if (pgBuffer != null)
			{
				prev_arrival = pgBuffer.prevArrival;
			}
			ulong nextArr = prev_arrival + (ulong)delta * arrival_time_stamp.Delta;
			// E.g. prev_arrival 1000, Delta 500 and delta 3 give 2500; with start_arrival 3000 the
			// result becomes 3000.
			calculatedNextArrival = nextArr > (ulong)start_arrival ? (ulong)nextArr : (ulong)start_arrival;
			return calculatedNextArrival;
		}

		/// <summary>
		/// Without a MediaStream, _PID is cast to ushort, so its initial -1 becomes 65535.
		/// </summary>
		[MethodImpl (MethodImplOptions.NoInlining)]
		public ushort GetPID()
		{
			if (ms != null)
				return ms.GetPID();
			return (ushort)_PID;
		}

		//Получить единственный пакет потока, по коротому: прошло время, определяемое Arrival_time_stamp
		//функция возьмет данные из видеобуфера, который готовит эти данные
		//если данные в видеобуфере закончились вызовется event, который нужно реализовать во внешней программе
		//в event закладывается подгрузка данных, либо эти данные генерируются на лету
		//Output PTS - реальное время декодирования единицы доступа в текущем пакете.
		//Output PTS - время декодирования единицы доступа из MOM.
		//isCreated - флаг, выставляемый когда был создан удвоенный TS пакет начала пэйлоада, соответственно здесь обрезается одна запись из буфера.
		[MethodImpl (MethodImplOptions.NoInlining)]
		public byte[] GetNext(out bool finish, out long PTS, out long frameSize, out bool end_of_frame, ulong SPNCount, out int currentPID, out long audioPTS, out long currentDTS, out ulong inFactArrival, out int dataSize, out long PES_data_size, ref ulong arrivalSyncronizationVideo3D, out bool endOfGOP)
		{
			System.Array.Clear(result, 0, result.Length);
			end_of_frame = false;
			PTS = this.PTS;
			audioPTS = -1;
			currentDTS = -1;
			frameSize = this.frameSize;
			PES_data_size = this.PES_data_size;
			currentPID = ms.GetPID();
			inFactArrival = this.arrival_time_stamp.LongTimeStamp;
			dataSize = 0;
			endOfGOP = false;
			finish = false;

			byte[] ret = null;

			if (buffer == null)
				return null;

			//Обработка пакета PCR
			ulong delta = GetNextArrival(SPNCount);                                 //Время, когда пакет должен быть готов на выход
			// The scheduled arrival can only push the clock forward; a later LongTimeStamp is
			// kept.
			if (arrival_time_stamp.LongTimeStamp < delta)
			{
				arrival_time_stamp.LongTimeStamp = delta;
			}

			// Clearing the cache here makes the next call recompute the arrival from the updated
			// models.
			prev_arrival = arrival_time_stamp.LongTimeStamp;                        //Хранение времени выхода предыдущего пакета для внешних потоков. Устанавливается через SetPrevArrival();
			calculatedNextArrival = 0;
			inFactArrival = arrival_time_stamp.LongTimeStamp;

			TP_extra_header head = new TP_extra_header(copy_permision_indicator, (uint)arrival_time_stamp.TimeStamp);

			//Подготовка данных для записи на выход
			byte payload_unit_start_indicator = 1;
			// Value 3 is used whenever an adaptation field will be written, here because fewer
			// than 184 bytes remain in the buffer.
			if (buffer.Length - buffer_index < 184)
				payload_unit_start_indicator = 3;

			//Инициализация содержимого Transport_packet
			transport_priority = ms.GetDefaultPriority();
			int criticalData = 0;			//Как число байт критичных данных. Если он больше чем 184, то режим отключается и сохраняется режим по умолчанию
			// In priority mode the stream reports how many critical bytes to send and with which
			// priority; fewer than 184 also needs an adaptation field.
			if (ms.isPriorityFlag())
			{
				criticalData = ms.getNeedWrite(out transport_priority);
				//Для препэйлоадов нам нужно выставить наличие адаптационного поля
					if(criticalData < 184)
						payload_unit_start_indicator = 3;
			}
			Transport_packet_header thead = new Transport_packet_header(first_call ? (byte)1 : (byte)0, transport_priority, ms.GetPID(), (byte)ms.Counter, payload_unit_start_indicator);

			byte writed = 0;
			byte[] bytes = head.ToArray();
			System.Array.Copy(bytes, result, bytes.Length);
			writed = (byte)bytes.Length;
			bytes = thead.ToArray();
			System.Array.Copy(bytes, 0, result, writed, bytes.Length);
			writed += (byte)bytes.Length;


			bool fullPacket = true;
			// Keeps the buffer and read position from before the copy, since both may change when
			// the next buffer is fetched and the critical-data rewrite below copies from them.
			byte[] srcBuffer = buffer;
			int srcIndex = buffer_index;

			byte needWrite = (byte)(192 - writed);              //В буфере буфер пакета помещается целиком (192 - это 184 + заголовок пакета) .

			if (ms.isPriorityFlag())
			{//Текущий формат: всегда есть адаптац. поле, кроме случая, когда данные для записи == 4 или данные критичны, но достаточно места для того, чтобы вместить полное кол-во критичных данных
				// In priority mode, every packet but the last takes only the critical-byte count
				// as its payload size.
				if(!ms.isLastPack())
					needWrite = (byte)criticalData;
			}
			
			if (buffer.Length - buffer_index >= needWrite)                  //Для случая последнего пакета
			{
				//Перенос части входного буфера на выход
				System.Array.Copy(buffer, buffer_index, result, writed, needWrite);
				// On the first packet of a buffer the MOM PTS and DTS are reported; for IG and PG
				// streams the byte at the PES header size offset is kept as the segment ID that
				// CalcVerificationBuffers passes to the model.
				if (buffer_index == 0)																	//Новые параметры, для управления синхронизаций 3д и т.д.
				{
					audioPTS = ms.GetCurrentMOM_PTS();
					currentDTS = ms.GetCurrentMOM_DTS();
					if (audioPTS > 0)
					{
						if (StreamID.IsInteractive(ms.GetPID()) || StreamID.IsPresentation(ms.GetPID()))
						{
							IG_segmentID = buffer[(int) PES_data_size];
							byte IG_reserved = (byte) (IG_segmentID >> 4);
						}
					}
				}
				//Записываем число байт, в PES пакет, для того, чтобы можно было корректно выделять Arrivals для MVC потока.
				if (buffer_index == 0)
					dataSize = needWrite - 17;
				else
					dataSize = needWrite;
				buffer_index += needWrite;
				first_call = false;
				inner_counter++;
				this.PTS = -1;
				// When the copy used up the buffer exactly, the frame ends here and the next
				// buffer is fetched with its own start_arrival and PTS; a positive PTS is reported
				// as endOfGOP.
				if (buffer.Length == buffer_index)
				{
					end_of_frame = true;
					buffer = ms.GetNextBuffer(arrival_time_stamp.Delta, out start_arrival, out this.PTS, out this.frameSize, out this.PES_data_size);
					if (this.PTS > 0)
					{
						endOfGOP = true;
					}

					//Особенность выдачи для 3D IG.
					if (GetPID() == 4114 || GetPID() == 4113)
					{
						// For PIDs 4114 and 4113 the new buffer's start_arrival is raised to the
						// shared 3D sync time once, and the ref value is cleared so that later
						// buffers are not held back.
						if (arrivalSyncronizationVideo3D != 0 && this.PTS > 0)
						{
							if (start_arrival < (long) arrivalSyncronizationVideo3D)
								start_arrival = (long) arrivalSyncronizationVideo3D;
							arrivalSyncronizationVideo3D = 0;
						}
					}

					if (ms.Finish >= 2)		//Только после 2 акита система начнет переходить к следующему потоку.
						buffer = null;
					//Условие завершения 
					if (LastPTS > 0 && ms.GetCurrentMOM_PTS() >= LastPTS)
						buffer = null;
					// The stream finishes when the MediaStream reports Finish of 2 or more, or
					// when the MOM PTS has reached LastPTS.
					if (buffer == null)
						finish = true;
					
					buffer_index = 0;
					inner_counter = 0;
					first_call = true;
				}
			}
			else
			{
				//Добавление адаптационного поля в пакет
				fullPacket = false;
				// Too few bytes remain: an adaptation field pads the difference so the payload
				// ends exactly at byte 192. E.g. with needWrite 184 and 150 bytes left, the field
				// is built with 34.
				adaptation_field afield = new adaptation_field((byte)(needWrite - (buffer.Length - buffer_index)));
				bytes = afield.ToArray();
				System.Array.Copy(bytes, 0, result, writed, bytes.Length);
				writed += (byte)bytes.Length;


				//Перенос части входного буфера в необходимый пакет на выход
				System.Array.Copy(buffer, buffer_index, result, writed, 192 - writed);
				if (buffer_index == 0)
				{
					audioPTS = ms.GetCurrentMOM_PTS();
					currentDTS = ms.GetCurrentMOM_DTS();
					if (audioPTS > 0)
					{
						if (StreamID.IsInteractive(ms.GetPID()) || StreamID.IsPresentation(ms.GetPID()))
						{
							IG_segmentID = buffer[(int) PES_data_size];
							byte IG_reserved = (byte) (IG_segmentID >> 4);
						}
					}
				}

				//PTS + заголовок = 17 байт. 
				dataSize = 192 - writed;
				if (buffer_index == 0)
					dataSize = dataSize - 17;

				buffer_index += 192 - writed;
				prevSPN = SPNCount;
				end_of_frame = true;
				buffer = ms.GetNextBuffer(arrival_time_stamp.Delta, out start_arrival, out this.PTS, out this.frameSize, out this.PES_data_size);

				if (this.PTS > 0)
				{
					endOfGOP = true;
				}
				//Особенность выдачи для 3D IG.
				if (GetPID() == 4114 || GetPID() == 4113)
				{
					if (arrivalSyncronizationVideo3D != 0 && this.PTS > 0)
					{
						if (start_arrival < (long)arrivalSyncronizationVideo3D)
							start_arrival = (long)arrivalSyncronizationVideo3D;
						arrivalSyncronizationVideo3D = 0;
					}
				}

				if (ms.Finish >= 2)		//Только после 2 акита система начнет переходить к следующему потоку.
					buffer = null;
				//Условие завершения 
				if (LastPTS > 0 && ms.GetCurrentMOM_PTS() >= LastPTS)
					buffer = null;
				if (buffer == null)
					finish = true;
				
				buffer_index = 0;
				inner_counter = 0;
				first_call = true;
			}

			//Если критичные данные не влезли, то мы должны выставить адаптационное поле для того, чтобы часть этих данных записать без пейлоада
			if (ms.isPriorityFlag() && payload_unit_start_indicator == 3 && fullPacket)
			{
				//записываем сюда адаптационное поле нужной длины
				adaptation_field afield = new adaptation_field((byte)(184 - needWrite));
				bytes = afield.ToArray();
				System.Array.Copy(bytes, 0, result, writed, bytes.Length);
				writed += (byte)bytes.Length;
				//дозаписываем содержимое адаптацонного поля, данные критичные
				System.Array.Copy(srcBuffer, srcIndex, result, writed, 192 - writed);
			}

			// Continuity counter wraps from 15 back to 0.
			ms.Counter = (byte)((ms.Counter + 1) % 16);		//Увеличение счетчика потока
			
			return result;
		}
	}
}
