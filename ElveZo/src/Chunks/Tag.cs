namespace ElveZo.Chunks
{
	///<summary>
	///One metadata value found by ChunkParser, e.g. { "WAV.BEXT", "Description", "Rain" }.
	///</summary>
	public class Tag
	{
		public string Chunk;
		public string Name;
		public string Value;

		public Tag(string chunk, string name, string value)
		{
			Chunk = chunk;
			Name = name;
			Value = value ?? "";
		}
	}
}
