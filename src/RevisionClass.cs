namespace Muxer
{
	/// <summary>
	/// Version of the muxer, written into the analysis reports.
	/// </summary>
	public static class RevisionClass
	{
		public const string MUXVERSION = "1.1.0.0";
	}
}
