namespace Muxer.Resources
{
	/// <summary>
	/// Parameter names and messages of the clip info setters, and the size keys of MyBitWriter
	/// that the clip info blocks open.
	/// </summary>
	public static class Resources
	{
		public const string ln_audio_language_code = "audio_language_code";
		public const string ln_PG_language_code = "PG_language_code";
		public const string ln_IG_language_code = "IG_language_code";
		public const string ln_textST_language_code = "textST_language_code";
		public const string ln_country_code = "country_code";
		public const string ln_copyright_holder = "copyright_holder";
		public const string ln_recording_year = "recording_year";
		public const string ln_recording_number = "recording_number";

		public const string ln_allowed_length_is_3 = "Allowed length is 3 characters.";
		public const string ln_allowed_length_is_00_or_ab = "Allowed length is 2 characters (00 or ab), or empty.";
		public const string ln_allowed_length_is_000_or_abc = "Allowed length is 3 characters (000 or abc), or empty.";
		public const string ln_allowed_length_is_00000_or_abcde = "Allowed length is 5 characters (00000 or abcde), or empty.";

		public const string ln_StreamCodingInfo = "StreamCodingInfo";
		public const string ln_CPI = "CPI";
	}
}
