namespace Muxer.Project
{
	/// <summary>
	/// Stand-in for the table of the program's hidden strings. The strings are kept out of the
	/// sources and are not decoded or replaced here, so every lookup returns null: ClipItem then
	/// accepts no analysis report (.mes), and MesReader.GetByte(int)/GetInt(int) find no setting.
	/// </summary>
	public static class CryptString
	{
		public static string ol99ukmDA(int id)
		{
			return null;
		}
	}
}
