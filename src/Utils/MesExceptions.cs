using System.Runtime.CompilerServices;

namespace Muxer.Utils
{
	/// <summary>
	/// A value of an analysis report (.mes) that cannot be read as its setting requires.
	/// </summary>
	class EMesValueIncorrect : MuxException
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public EMesValueIncorrect(string fileName, string name, string value)
			: base(string.Format(ExceptionMessages.EMesValueIncorrect, fileName, name, value))
		{
		}
	}

	/// <summary>
	/// A setting that an analysis report (.mes) does not hold.
	/// </summary>
	class EMesNameNotExist : MuxException
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public EMesNameNotExist(string fileName, string name)
			: base(string.Format(ExceptionMessages.EMesNameNotExist, fileName, name))
		{
		}
	}

	/// <summary>
	/// Format strings of the mux exceptions.
	/// </summary>
	static class ExceptionMessages
	{
		public const string EMesSetIncorrect = "File {0}: line {1} is not a \"name = value\" setting, or repeats a name.";
		public const string EMesValueIncorrect = "File {0}: the value of {1} is incorrect: {2}.";
		public const string EMesNameNotExist = "File {0}: {1} does not exist.";
		public const string ETrackFileIncorrect = "File {0} is not a track map file.";
		public const string ETrackLengthIncorrect = "Length {0} of track map file {1} is incorrect.";
		public const string ETrackIsVeryShort = "Track map file {0} is too short.";
	}

	/// <summary>
	/// Counter for tracing the transport stream writer.
	/// </summary>
	static class FuckDebug
	{
		public static int FuckCount;
	}
}
