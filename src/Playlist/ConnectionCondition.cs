namespace Muxer.Playlist
{
	/// <summary>
	/// How a play item joins the one before it; written as 4 bits.
	/// </summary>
	public enum ConnectionCondition
	{
		cc1 = 1,
		cc5 = 5,
		cc6 = 6,
	}
}
