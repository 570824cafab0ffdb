using System;

namespace Muxer.Mom
{
	/// <summary>
	/// Severity of an analysis finding; the value is also the image index in the findings list.
	/// </summary>
	public enum ErrorWarningInformation
	{
		Error = 0,
		Warrning = 1,
	}

	/// <summary>
	/// A stream field holds a value that the format does not allow.
	/// </summary>
	public class IncorrectValueException : Exception
	{
		public IncorrectValueException(string name, object value)
			: base(name + ": " + value)
		{
		}
	}

	/// <summary>
	/// A value that the analysis needs is not present in the stream.
	/// </summary>
	public class NotExistValueException : Exception
	{
		public NotExistValueException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// The last group of pictures of a video stream ends before it is whole.
	/// </summary>
	public class LastGOPDefective : Exception
	{
	}

	/// <summary>
	/// Titles of the analysis messages.
	/// </summary>
	public static class GuiTitles
	{
		public const string ElementaryStream = "Elementary stream";
	}

	/// <summary>
	/// Texts of the analysis messages.
	/// </summary>
	public static class GuiMessages
	{
		public const string InvalidHeader = "Invalid header, sync word 0x";
		public const string EC3FrameWithoutAC3Frame = "E-AC-3 frame without a preceding AC-3 frame.";
		public const string NeedBaseFrameAfterDependentFrame = "A dependent frame must be followed by an independent frame.";
		// Numeric format string: a value written as a hexadecimal number.
		public const string AsHexadecimalNumber = "X";
	}
}
