namespace ElveZo.Chunks
{
	///<summary>
	///The "axml" chunk: an XML document carried in the RIFF file.
	///</summary>
	public class AxmlChunk : Chunk
	{
		///<summary>
		///An empty axml chunk.
		///</summary>
		public AxmlChunk() : base(0, "axml", new byte[0])
		{
		}

		public AxmlChunk(Chunk source) : base(source)
		{
		}
	}
}
