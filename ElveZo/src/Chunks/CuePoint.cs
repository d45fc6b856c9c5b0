namespace ElveZo.Chunks
{
	///<summary>
	///One 24-byte record of a "cue " chunk (the parsed form of WindowMarkers.CuePointTag).
	///</summary>
	public class CuePoint
	{
		public int dwIdentifier;
		public int dwPosition;
		public int fccChunk;
		public int dwChunkStart;
		public int dwBlockStart;
		public int dwSampleOffset;
	}
}
