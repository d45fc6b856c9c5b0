using System;
using System.IO;
using System.Text;

namespace ElveZo.Chunks
{
	/// <summary>
	/// One RIFF/AIFF chunk: its 4-character id, its body and where its header starts in the file.
	/// </summary>
	public class Chunk
	{
		///<summary>
		///Chunk id, 4 characters (e.g. "bext", "fmt ", "data").
		///</summary>
		public string signature;

		///<summary>
		///Length of the body in bytes, padding included once Align has run.
		///</summary>
		public int len;

		///<summary>
		///Chunk body (without the 8-byte header).
		///</summary>
		public byte[] data;

		///<summary>
		///File offset of the chunk header.
		///</summary>
		public long position;

		///<summary>
		///Alignment used by Align(0). RIFF pads chunks to even length by default.
		///</summary>
		public int aligment = 2;

		public Chunk()
		{
			signature = "";
			data = new byte[0];
			len = 0;
			position = 0;
		}

		public Chunk(long position, string signature, byte[] data)
		{
			this.position = position;
			this.signature = signature;
			this.data = data ?? new byte[0];
			len = this.data.Length;
		}

		///<summary>
		///Copy: takes the source's current values and a copy of its body.
		///</summary>
		public Chunk(Chunk source)
		{
			CopyFrom(source);
		}

		protected void CopyFrom(Chunk source)
		{
			signature = source.signature;
			position = source.position;
			aligment = source.aligment;
			data = source.data == null ? new byte[0] : (byte[])source.data.Clone();
			len = source.len;
		}

		///<summary>
		///The body read as 8-bit text (e.g. "adtl..." for an associated-data list).
		///</summary>
		public string InnerText
		{
			get
			{
				if (data == null)
					return string.Empty;
				return Encoding.ASCII.GetString(data, 0, Math.Min(len, data.Length));
			}
		}

		///<summary>
		///Pads the body with zeros to a multiple of align, or of aligment when align is 0; len
		///counts the padding.
		///</summary>
		public void Align(int align = 0)
		{
			if (align == 0)
				align = aligment;
			if (align <= 1)
				return;

			int body = Math.Min(len, data.Length);
			int rest = body % align;
			int newLen = rest == 0 ? body : body + align - rest;
			if (newLen != data.Length)
			{
				byte[] padded = new byte[newLen];
				Buffer.BlockCopy(data, 0, padded, 0, body);
				data = padded;
			}
			len = newLen;
		}

		///<summary>
		///Writes the chunk in RIFF order: the 4-character id, the little-endian length and the body.
		///</summary>
		public void Save(BinaryWriter writer)
		{
			byte[] id = new byte[4];
			for (int i = 0; i < 4; i++)
			{
				id[i] = i < signature.Length ? (byte)signature[i] : (byte)' ';
			}
			writer.Write(id);
			writer.Write(len);
			if (len > 0)
				writer.Write(data, 0, Math.Min(len, data.Length));
		}
	}
}
