namespace Muxer.Events
{
	/// <summary>Data of one stream read from a transport stream.</summary>
	public delegate void OnStreamReadEvent(int PID, byte[] data);

	/// <summary>A frame of stream PID reached its buffer after its decoding time.</summary>
	public delegate void OnBufferUnderflow(int PID, long framePTS, double currentPTS);

	/// <summary>A stream whose PID no stream class assigns.</summary>
	public delegate void OnUnrecognizedStream(ushort PID);

	/// <summary>A transport packet of stream PID written into clip clipID.</summary>
	public delegate void OnWriteTSPack(int clipID, int PID, ulong arrivalTimeStamp);

	/// <summary>A line of the mux log: level 0 information, 1 stage, 3 error; r, g, b its text colour.</summary>
	public delegate void OnLogOutputEvent(int level, string text, int r, int g, int b, bool bold, bool newLine);

	/// <summary>The last PES packet of a stream, with its presentation time.</summary>
	public delegate void OnLastPES(uint PTS);
}
