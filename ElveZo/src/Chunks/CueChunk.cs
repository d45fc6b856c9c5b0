namespace ElveZo.Chunks
{
	///<summary>
	///The "cue " chunk: a count followed by 24-byte cue point records (see ChunkParser.ParseCueChunk).
	///</summary>
	public class CueChunk : Chunk
	{
		public CueChunk(Chunk source) : base(source)
		{
		}
	}
}
