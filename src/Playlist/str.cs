namespace Muxer.Playlist
{
	/// <summary>
	/// Defaults and size key of the playlist structures.
	/// </summary>
	public static class str
	{
		public const string clip_information_file_name = "00000";
		public const string clip_codec_identifier = "M2TS";
		public const string length_size = "length_size";
	}
}
