using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ElveZo.Chunks
{
	///<summary>
	///Represents the REX2 'r64m' Marker chunk.
	///</summary>
	internal class r64mChunk : Chunk
	{
		///<summary>
		///Represents the REX2 'r64m' Chunk key.
		///</summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct r64mTag
		{
			public unsafe fixed byte key[4];
			public int size;
		}

		///<summary>
		///Represents the base REX2 'r64m' Marker Chunk internals.
		///</summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct MarkerEntry
		{
			public unsafe fixed byte flags[4];
			public unsafe fixed byte sampleOffsetLow[4];										// Least Significant Word => Lowest 32bit of 64-Bit value
			public unsafe fixed byte sampleOffsetHigh[4];										// Most Significant Word => highest 32-bit value
			public unsafe fixed byte byteOffsetLow[4];											// Least Significant Word => Lowest 32bit of 64-Bit value
			public unsafe fixed byte byteOffsetHigh[4];											// Most Significant Word => highest 32-bit value
			public unsafe fixed byte intraSmplOffsetHigh[4];
			public unsafe fixed byte intraSmplOffsetLow[4];
			public unsafe fixed byte labelText[256];
			public unsafe fixed byte lablChunkIdentifier[4];
			public _Guid vendorAndProduct;														// Manuf_And_Product_ID field of the marker
			public unsafe fixed byte userData1[4];
			public unsafe fixed byte userData2[4];
			public unsafe fixed byte userData3[4];
			public unsafe fixed byte userData4[4];
		}

		r64mTag _r64mTag;

		int nMarkerEntrys;

		public List<MarkerInfo> MarkerInfos;

		///<summary>
		///Convert bytes to MarkerEntry structure.
		///</summary>
		public MarkerEntry ToStruct(byte[] ar)
		{
			byte[] data = ar;
			IntPtr ptr = Marshal.AllocHGlobal(data.Length);

			Marshal.Copy(data, 0, ptr, data.Length);
			MarkerEntry tag = (MarkerEntry)Marshal.PtrToStructure(ptr, typeof(MarkerEntry));
			// The unmanaged copy is freed right away; the returned struct holds its own copy of
			// the fields.
			Marshal.FreeHGlobal(ptr);

			return tag;
		}

		///<summary>
		///Convert to bytes: the first 320-byte marker entry of the chunk body, zero-filled past its end.
		///</summary>
		public byte[] ToBytes()
		{
			byte[] array = new byte[320];
			GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);

			try
			{
				Marshal.Copy(handle.AddrOfPinnedObject(), array, 0, Math.Min(data.Length, array.Length));
				return array;
			}
			finally
			{
				handle.Free();
			}
		}

		///<summary>
		///Initializes a new r64mChunk.
		///</summary>
		public r64mChunk(Chunk source)
		{
			signature = source.signature;
			len = source.len;
			data = source.data;
			position = source.position;
			MarkerInfos = new List<MarkerInfo>();
		}

		/// <summary>
		/// Returns the number of complete markers added; a marker cut off by the chunk end is
		/// dropped rather than added partially.
		/// </summary>
		public unsafe int Parse()
		{
			int nRes = 0;
			// Anything shorter than one 4-byte field cannot hold a marker, so nothing is parsed.
			if (len < 4)
			{
				Utils.LogWrite(LogEventType.Error, String.Format("Loop chunk size less 12 ({0})", len));
				return nRes;
			}

			int iDataIndex = 0;

			do
			{
				fixed (byte* ptd = &data[iDataIndex])
				{
					MarkerEntry* pRMAKERws = (MarkerEntry*)ptd;

					MarkerInfo marker = new MarkerInfo();

					// Each field read advances the index and stops at the chunk end, so a
					// truncated entry is never added to MarkerInfos.
					marker.flags = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.sampleOffsetLow = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.sampleOffsetHigh = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.byteOffsetLow = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.byteOffsetHigh = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.intraSmplOffsetHigh = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.intraSmplOffsetLow = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;

					// The label occupies a fixed 256-byte slot; text ends at the first zero byte,
					// and each byte maps to one char, so only single-byte text reads as intended.
					StringBuilder txt = new StringBuilder();
					for (int n = 0; n < 256 && iDataIndex + n < len; n++)
					{
						char c = (char)data[iDataIndex + n];
						if (c == '\0') break;
						txt.Append(c);
					}

					// The index always advances by the full 256 bytes, however long the label text
					// is.
					marker.labelText = txt.ToString(); iDataIndex += 256; if (iDataIndex >= len) break;

					marker.lablChunkIdentifier = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;

					// The vendor and product fields take 4+2+2+4+4 = 16 bytes, and the end is
					// checked after each of them.
					marker.vendorAndProduct.data1 = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.vendorAndProduct.data2 = BitConverter.ToUInt16(data, iDataIndex); iDataIndex += 2; if (iDataIndex >= len) break;
					marker.vendorAndProduct.data3 = BitConverter.ToUInt16(data, iDataIndex); iDataIndex += 2; if (iDataIndex >= len) break;
					marker.vendorAndProduct.data4 = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.vendorAndProduct.data5 = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;

					marker.userData1 = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.userData2 = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					marker.userData3 = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4; if (iDataIndex >= len) break;
					// One full marker spans 7*4 + 256 + 4 + 16 + 4*4 = 320 bytes, the same length
					// ToBytes produces.
					marker.userData4 = BitConverter.ToUInt32(data, iDataIndex); iDataIndex += 4;

					MarkerInfos.Add(marker);

					nRes++;
				}
			}
			while (iDataIndex < len);

			return nRes;
		}
	}
}
