/*
 * Holds one buffered frame's output timestamp, size, type, segment ID and arrival value. The
 * constructors fill subsets of these fields, and Clone copies all five into a new instance.
 */
namespace Muxer.Buffers
{
	/// <summary>
	/// Summary description for BFrame.
	/// </summary>
	public class BFrame
	{
		public long PTSOut;

		public long size;

		public int type;

		public byte segmentID;

		public ulong addArrival;

		/// <summary>
		/// Size starts at zero here, and segmentID and addArrival keep their default values.
		/// </summary>
		public BFrame(long PTSOut, int type)
		{
			this.PTSOut = PTSOut;
			size = 0L;
			this.type = type;
		}

		public BFrame(long data, int type, long PTS)
		{
			size = data;
			this.type = type;
			PTSOut = PTS;
		}

		public BFrame(long data, int type, long PTS, byte segmentID)
		{
			size = data;
			this.type = type;
			PTSOut = PTS;
			this.segmentID = segmentID;
		}

		public BFrame Clone()
		{
			BFrame bFrame = new BFrame(0L, 0);
			bFrame.PTSOut = PTSOut;
			bFrame.size = size;
			bFrame.type = type;
			bFrame.segmentID = segmentID;
			bFrame.addArrival = addArrival;
			return bFrame;
		}
	}
}
