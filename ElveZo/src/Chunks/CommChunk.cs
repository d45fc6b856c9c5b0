using System;

namespace ElveZo.Chunks
{
	///<summary>
	///The AIFF "COMM" chunk. Its fields are big-endian; the sample rate is an 80-bit IEEE
	///extended number.
	///</summary>
	public class CommChunk : Chunk
	{
		///<summary>
		///Sample frames per second (0 when the chunk is too short).
		///</summary>
		public double sampleRate;

		public CommChunk(Chunk source) : base(source)
		{
			// numChannels (2), numSampleFrames (4), sampleSize (2), sampleRate (10)
			if (len >= 18 && data.Length >= 18)
				sampleRate = ReadExtended(data, 8);
		}

		private static double ReadExtended(byte[] b, int offset)
		{
			int exponent = ((b[offset] & 0x7F) << 8) | b[offset + 1];
			ulong mantissa = 0;
			for (int i = 0; i < 8; i++)
				mantissa = (mantissa << 8) | b[offset + 2 + i];

			if (exponent == 0 && mantissa == 0)
				return 0;

			double value = mantissa * Math.Pow(2, exponent - 16383 - 63);
			return (b[offset] & 0x80) != 0 ? -value : value;
		}
	}
}
