using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ElveZo.Chunks
{
	/// <summary>
	/// Represents contents of Chunk type "smpl"
	/// </summary>
	public class SMPLChunk : Chunk
	{
		/// <summary>
		/// Represents the header fields of the smpl chunk
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SMPLTag
		{
			///<summary>
			///Manufacturer code. A manufacturer is free to use this field in any way it desires. It is provided so that manufacturers can generate WAV files containing data specifically for their samplers.
			///</summary>
			public unsafe fixed byte manufacturer[4];

			///<summary>
			///Product code. Again, a manufacturer is free to use this field in any way it desires.
			///</summary>
			public unsafe fixed byte product[4];

			///<summary>
			///Returns the sample period (in nanoseconds) of the sample. This value is different from the sample rate indicated in the format chunk in that the sample loop uses this field to determine actual playback pitch, whereas the sample rate only specifies playback rate. This field is computed from a sampling rate using the formula 1/(sample_rate) × 10^9. For example, a sampling rate of 44100 Hz would yield a value of 22676 for this field (rounded up).
			///</summary>
			public unsafe fixed byte period[4];

			///<summary>
			///MIDI note value. A value of 60 indicates middle C.
			///</summary>
			public unsafe fixed byte midiNote[4];

			///<summary>
			///Fractional pitch applied to the sample in units of 1/(2^32) semitones.
			///</summary>
			public unsafe fixed byte midiPitchFraction[4];

			///<summary>
			///Format of the SMPTE time offset. Values are 0 (no SMPTE time information present), 24, 25, 29, and 30.
			///</summary>
			public unsafe fixed byte smpteFormat[4];

			///<summary>
			///SMPTE Time Offset, Bytes follow the standard SMPTE Hour/minute/second/frame format.
			///</summary>
			public unsafe fixed byte smpteOffset[4];

			///<summary>
			///Number of sample loops defined in the smpl chunk.
			///</summary>
			public unsafe fixed byte loopCount[4];

			///<summary>
			///Number of bytes reserved for sampler specific data. This field specifies the number of bytes reserved in the sampler chunk data in addition to the cue point structures. This area is used to store sampler specific information.
			///</summary>
			public unsafe fixed byte samplerDataBytes[4];
		}

		///<summary>
		///Represents a sample loop point field in smpl chunk
		///</summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct LoopPointTag//loop structure
		{
			///<summary>
			///Loop Identifier
			///</summary>
			public unsafe fixed byte dwIdentifier[4];

			///<summary>
			///LoopType - 0 Loop forward (normal), 1 Alternating loop, 2 Reverse loop
			///</summary>
			public unsafe fixed byte dwType[4];

			///<summary>
			///The start this is the CUE TAG rec's (dwPosition)
			///</summary>
			public unsafe fixed byte start[4];

			///<summary>
			///The end (dStart + dwSampleLength)
			///</summary>
			public unsafe fixed byte end[4];

			///<summary>
			///Fractional Sample Counter note applied at the start of the loop in units of 1/(2^32)
			///</summary>
			public unsafe fixed byte fraction[4];

			///<summary>
			///play Count (0 Repeat loop Indefinitely)
			///</summary>
			public unsafe fixed byte playCount[4];
		}

		///<summary>
		///Sample loop infos
		///</summary>
		public List<LoopPoint> LoopPoints = null;

		///<summary>
		///Init from already parsed Chunk struct
		///</summary>
		///<param name="source"></param>
		public SMPLChunk(Chunk source)
		{
			signature = source.signature;
			len = source.len;
			data = source.data;
			position = source.position;

			LoopPoints = new List<LoopPoint>();
		}

		/// <summary>
		/// Parse the chunk into properties
		/// </summary>
		public unsafe int Parse()
		{
			int nRes = 0;
			// A chunk shorter than 12 bytes is rejected and logged, and 0 is returned with
			// LoopPoints left empty.
			if (len < 12)
			{
				Utils.LogWrite(LogEventType.Error, String.Format("Smpl chunk size less 12 ({0})", len));
				return nRes;
			}

			// The header has nine 32-bit little-endian fields, 36 bytes in all; the header values
			// are read only to step the index past them and are not stored.
			int iDataIndex = 0;
			int manufacturer = BitConverter.ToInt32(data, iDataIndex);	iDataIndex += 4;
			int product = BitConverter.ToInt32(data, iDataIndex); iDataIndex += 4;
			// The period is read as a signed 32-bit value and then widened to long, so a value
			// above int.MaxValue comes out negative.
			long dwSamplePeriod = BitConverter.ToInt32(data, iDataIndex); iDataIndex += 4;
			int nMIDIUnityNote = BitConverter.ToInt32(data, iDataIndex); iDataIndex += 4;
			int dwMIDIPitchFraction = BitConverter.ToInt32(data, iDataIndex); iDataIndex += 4;
			int smpteFormat = BitConverter.ToInt32(data, iDataIndex); iDataIndex += 4;
			int dwSMPTEOffset = BitConverter.ToInt32(data, iDataIndex); iDataIndex += 4;
			int loopCount = BitConverter.ToInt32(data, iDataIndex); iDataIndex += 4;
			int nSamplerData = BitConverter.ToInt32(data, iDataIndex); iDataIndex += 4;

			// A chunk that holds only the header yields no loops.
			if (iDataIndex >= len) return nRes;

			// Each loop record takes 6*4 = 24 bytes; for example, a 36-byte header plus two loops
			// gives len 84 and two loop points.
			do
			{
				fixed (byte* ptd = &data[iDataIndex])
				{
					LoopPointTag* pRLOOPws = (LoopPointTag*)ptd;

					LoopPoint loop = new LoopPoint();

					loop.dwIdentifier = BitConverter.ToInt32(data, iDataIndex);
					// Stopping after each field means a loop cut off by the chunk end is never
					// added to the list.
					iDataIndex += 4; if (iDataIndex >= len) break;
					loop.dwType = BitConverter.ToInt32(data, iDataIndex);
					iDataIndex += 4; if (iDataIndex >= len) break;
					loop.start = BitConverter.ToInt32(data, iDataIndex);
					iDataIndex += 4; if (iDataIndex >= len) break;
					loop.end = BitConverter.ToInt32(data, iDataIndex);
					iDataIndex += 4; if (iDataIndex >= len) break;
					loop.fraction = BitConverter.ToInt32(data, iDataIndex);
					iDataIndex += 4; if (iDataIndex >= len) break;
					loop.playCount = BitConverter.ToInt32(data, iDataIndex);
					// playCount is the last field, so no check follows it; the while condition
					// ends the loop at len.
					iDataIndex += 4;

					LoopPoints.Add(loop);

					nRes++;
				}
			}
			while (iDataIndex < len);

			return nRes;
		}
	}
}
