using System;

namespace Muxer.Utils
{
	public static class TimeSpanConverter
	{
		/// <summary>
		/// Writes a duration as hours:minutes:seconds.milliseconds, for example 01:02:03.040.
		/// </summary>
		public static string ToString(TimeSpan value)
		{
			return string.Format("{0:00}:{1:00}:{2:00}.{3:000}", (int)value.TotalHours, value.Minutes, value.Seconds, value.Milliseconds);
		}
	}
}
