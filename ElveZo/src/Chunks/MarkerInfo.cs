using System.Runtime.InteropServices;

namespace ElveZo.Chunks
{
	///<summary>
	///GUID in its four-part binary layout (16 bytes), as stored in an "r64m" marker entry.
	///</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct _Guid
	{
		public uint data1;
		public ushort data2;
		public ushort data3;
		public uint data4;
		public uint data5;
	}

	///<summary>
	///One parsed "r64m" marker (the parsed form of r64mChunk.MarkerEntry).
	///</summary>
	public class MarkerInfo
	{
		public uint flags;
		public uint sampleOffsetLow;
		public uint sampleOffsetHigh;
		public uint byteOffsetLow;
		public uint byteOffsetHigh;
		public uint intraSmplOffsetHigh;
		public uint intraSmplOffsetLow;
		public string labelText;
		public uint lablChunkIdentifier;
		public _Guid vendorAndProduct;
		public uint userData1;
		public uint userData2;
		public uint userData3;
		public uint userData4;
	}
}
