namespace ElveZo.Chunks
{
	///<summary>
	///One sample loop of a "smpl" chunk (the parsed form of SMPLChunk.LoopPointTag).
	///</summary>
	public class LoopPoint
	{
		///<summary>
		///Loop identifier (the cue point id it belongs to)
		///</summary>
		public int dwIdentifier;

		///<summary>
		///0 forward, 1 alternating, 2 reverse
		///</summary>
		public int dwType;

		///<summary>
		///First sample of the loop
		///</summary>
		public int start;

		///<summary>
		///Last sample of the loop
		///</summary>
		public int end;

		///<summary>
		///Fraction of a sample at the loop point
		///</summary>
		public int fraction;

		///<summary>
		///Play count (0 loops forever)
		///</summary>
		public int playCount;
	}
}
