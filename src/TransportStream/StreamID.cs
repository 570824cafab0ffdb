namespace Muxer.TransportStream
{
	/// <summary>
	/// Kind of an elementary stream by its PID, in the ranges that the stream classes assign.
	/// </summary>
	public static class StreamID
	{
		public static bool IsVideo(int PID)
		{
			return PID >= 0x1011 && PID <= 0x101F;
		}

		public static bool IsSecondaryVideo(int PID)
		{
			return PID >= 0x1B00 && PID <= 0x1B1F;
		}

		public static bool IsPrimaryAudio(int PID)
		{
			return PID >= 0x1100 && PID <= 0x111F;
		}

		public static bool IsSecondaryAudio(int PID)
		{
			return PID >= 0x1A00 && PID <= 0x1A1F;
		}

		public static bool IsPresentation(int PID)
		{
			return PID >= 0x1200 && PID <= 0x121F || IsPresentationHDR(PID);
		}

		public static bool IsInteractive(int PID)
		{
			return PID >= 0x1400 && PID <= 0x141F || IsInteractiveHDR(PID);
		}

		public static bool IsPresentationHDR(int PID)
		{
			return PID >= 0x12A0 && PID <= 0x12BF;
		}

		public static bool IsInteractiveHDR(int PID)
		{
			return PID >= 0x14A0 && PID <= 0x14BF;
		}
	}

	/// <summary>
	/// Tags of the descriptors written into the program map.
	/// </summary>
	public enum DESCR_TAG : byte
	{
		REGISTRATION_DESCRIPTOR = 0x05,
		HDMV_COPY_CONTROL_DESCRIPTOR = 0x88,
	}

	/// <summary>
	/// Names of analysis report (.mes) settings that the stream classes read.
	/// </summary>
	public static class MesMediaStreamItems
	{
		public const string PIC_STRUCT = "PIC_STRUCT";
	}
}
