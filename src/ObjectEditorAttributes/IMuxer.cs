namespace Muxer.ObjectEditorAttributes
{
	/// <summary>
	/// A structure that writes itself into a disc file.
	/// </summary>
	public interface IMuxer
	{
		void Mux(Muxer.Utils.MyBitWriter bw);
	}
}
