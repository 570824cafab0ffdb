namespace Muxer.Common
{
	/// <summary>
	/// Frame rate codes of a video stream, as the stream coding info writes them.
	/// </summary>
	public enum HevcFrameRateDefinition
	{
		frame_rate_23_976 = 1,
		frame_rate_24 = 2,
		frame_rate_25 = 3,
		frame_rate_29_97 = 4,
		frame_rate_30 = 5,
		frame_rate_50 = 6,
		frame_rate_59_94 = 7,
		frame_rate_60 = 8,
		frame_rate_100 = 9,
		frame_rate_120 = 10,
	}

	/// <summary>
	/// Aspect ratio codes of a video stream.
	/// </summary>
	public enum AspectRatioDefinition
	{
		aspect_ratio_4_3 = 2,
		aspect_ratio_16_9 = 3,
	}
}
