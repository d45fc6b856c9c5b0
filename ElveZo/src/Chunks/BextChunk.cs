using System;
using System.Text;

namespace ElveZo.Chunks
{
	///<summary>
	///The Broadcast Wave "bext" chunk (EBU Tech 3285): Description 256, Originator 32,
	///OriginatorReference 32, OriginationDate 10, OriginationTime 8, TimeReferenceLow/High 4+4,
	///Version 2, UMID 64, loudness and reserved bytes up to offset 602, then the coding history.
	///data and len follow every change of a field.
	///</summary>
	public class BextChunk : Chunk
	{
		private const int FIXED_SIZE = 602;
		private const int UMID_OFFSET = 348;
		private const int UMID_SIZE = 64;
		private const int RESERVED_OFFSET = 412;

		private string description = "";
		private string originator = "";
		private string originatorReference = "";
		private string originationDate = "";
		private string originationTime = "";
		private uint timeReferenceLow;
		private uint timeReferenceHigh;
		private ushort version = 1;
		private byte[] umid = new byte[UMID_SIZE];
		// Loudness values (version 2) and reserved bytes are kept as they were read.
		private byte[] reserved = new byte[FIXED_SIZE - RESERVED_OFFSET];
		private string codingHistory = "";

		public BextChunk()
		{
			signature = "bext";
			Update();
		}

		///<summary>
		///Parses the body of a bext chunk, or copies the fields when source already is a BextChunk.
		///</summary>
		public BextChunk(Chunk source)
		{
			BextChunk bext = source as BextChunk;
			if (bext != null)
			{
				description = bext.description;
				originator = bext.originator;
				originatorReference = bext.originatorReference;
				originationDate = bext.originationDate;
				originationTime = bext.originationTime;
				timeReferenceLow = bext.timeReferenceLow;
				timeReferenceHigh = bext.timeReferenceHigh;
				version = bext.version;
				umid = (byte[])bext.umid.Clone();
				reserved = (byte[])bext.reserved.Clone();
				codingHistory = bext.codingHistory;
			}
			else
			{
				byte[] b = new byte[Math.Max(FIXED_SIZE, Math.Min(source.len, source.data.Length))];
				Buffer.BlockCopy(source.data, 0, b, 0, Math.Min(source.len, source.data.Length));

				description = ReadText(b, 0, 256);
				originator = ReadText(b, 256, 32);
				originatorReference = ReadText(b, 288, 32);
				originationDate = ReadText(b, 320, 10);
				originationTime = ReadText(b, 330, 8);
				timeReferenceLow = BitConverter.ToUInt32(b, 338);
				timeReferenceHigh = BitConverter.ToUInt32(b, 342);
				version = BitConverter.ToUInt16(b, 346);
				Buffer.BlockCopy(b, UMID_OFFSET, umid, 0, UMID_SIZE);
				Buffer.BlockCopy(b, RESERVED_OFFSET, reserved, 0, reserved.Length);
				codingHistory = ReadText(b, FIXED_SIZE, b.Length - FIXED_SIZE);
			}

			signature = source.signature;
			position = source.position;
			aligment = source.aligment;
			Update();
		}

		public string Description { get { return description; } set { description = value ?? ""; Update(); } }
		public string Originator { get { return originator; } set { originator = value ?? ""; Update(); } }
		public string OriginatorReference { get { return originatorReference; } set { originatorReference = value ?? ""; Update(); } }
		///<summary>yyyy-mm-dd</summary>
		public string OriginationDate { get { return originationDate; } set { originationDate = value ?? ""; Update(); } }
		///<summary>hh:mm:ss</summary>
		public string OriginationTime { get { return originationTime; } set { originationTime = value ?? ""; Update(); } }
		public uint TimeReferenceLow { get { return timeReferenceLow; } set { timeReferenceLow = value; Update(); } }
		public uint TimeReferenceHigh { get { return timeReferenceHigh; } set { timeReferenceHigh = value; Update(); } }
		public string CodingHistory { get { return codingHistory; } set { codingHistory = value ?? ""; Update(); } }

		///<summary>
		///The 64-byte UMID as hex digits, without trailing zero bytes ("" when it is empty).
		///</summary>
		public string UMID
		{
			get
			{
				int n = UMID_SIZE;
				while (n > 0 && umid[n - 1] == 0) n--;
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < n; i++)
					sb.Append(umid[i].ToString("X2"));
				return sb.ToString();
			}
			set
			{
				umid = new byte[UMID_SIZE];
				string hex = value ?? "";
				for (int i = 0; i + 1 < hex.Length && i / 2 < UMID_SIZE; i += 2)
				{
					byte b;
					if (byte.TryParse(hex.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null, out b))
						umid[i / 2] = b;
				}
				Update();
			}
		}

		///<summary>
		///Rebuilds data/len from the fields.
		///</summary>
		private void Update()
		{
			byte[] history = Encoding.UTF8.GetBytes(codingHistory);
			byte[] b = new byte[FIXED_SIZE + history.Length];
			WriteText(b, 0, 256, description);
			WriteText(b, 256, 32, originator);
			WriteText(b, 288, 32, originatorReference);
			WriteText(b, 320, 10, originationDate);
			WriteText(b, 330, 8, originationTime);
			Buffer.BlockCopy(BitConverter.GetBytes(timeReferenceLow), 0, b, 338, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(timeReferenceHigh), 0, b, 342, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(version), 0, b, 346, 2);
			Buffer.BlockCopy(umid, 0, b, UMID_OFFSET, UMID_SIZE);
			Buffer.BlockCopy(reserved, 0, b, RESERVED_OFFSET, reserved.Length);
			Buffer.BlockCopy(history, 0, b, FIXED_SIZE, history.Length);
			data = b;
			len = b.Length;
		}

		///<summary>
		///Text ends at the first zero byte. UTF-8 is used when the bytes are valid UTF-8, Latin-1
		///otherwise.
		///</summary>
		private static string ReadText(byte[] b, int offset, int size)
		{
			int end = offset;
			while (end < offset + size && b[end] != 0)
				end++;
			try
			{
				return new UTF8Encoding(false, true).GetString(b, offset, end - offset);
			}
			catch (ArgumentException)
			{
				return Encoding.GetEncoding(28591).GetString(b, offset, end - offset);
			}
		}

		///<summary>
		///Writes at most size bytes of UTF-8, cut on a character boundary; the rest stays zero.
		///</summary>
		private static void WriteText(byte[] b, int offset, int size, string text)
		{
			int chars = text.Length;
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			while (bytes.Length > size && chars > 0)
			{
				chars--;
				if (chars > 0 && char.IsLowSurrogate(text[chars]))
					chars--;
				bytes = Encoding.UTF8.GetBytes(text.Substring(0, chars));
			}
			Buffer.BlockCopy(bytes, 0, b, offset, bytes.Length);
		}
	}
}
