using System;
using System.Collections.Generic;
using System.Text;

namespace ElveZo.Chunks
{
	///<summary>
	///A "LIST" chunk. For an "adtl" list the labels and notes are keyed "labl:&lt;cue id&gt;" and
	///"note:&lt;cue id&gt;", and the "ltxt" sample lengths go to loops by cue id. For an "INFO"
	///list (or any other list) each entry is keyed by its 4-character id, e.g. "INAM".
	///</summary>
	public class LISTChunk : Chunk
	{
		///<summary>
		///The list type, e.g. "adtl" or "INFO".
		///</summary>
		public string listType = "";

		public Dictionary<string, string> tags = new Dictionary<string, string>();

		///<summary>
		///Cue id -> sample length of its "ltxt" entry.
		///</summary>
		public Dictionary<int, int> loops = new Dictionary<int, int>();

		///<summary>
		///An empty "adtl" list.
		///</summary>
		public LISTChunk() : base(0, "LIST", Encoding.ASCII.GetBytes("adtl"))
		{
			listType = "adtl";
		}

		public LISTChunk(Chunk source) : base(source)
		{
			Parse();
		}

		private void Parse()
		{
			int size = Math.Min(len, data.Length);
			if (size < 4)
				return;

			listType = Encoding.ASCII.GetString(data, 0, 4);
			bool adtl = listType == "adtl";

			int i = 4;
			while (i + 8 <= size)
			{
				string id = Encoding.ASCII.GetString(data, i, 4);
				int sub = BitConverter.ToInt32(data, i + 4);
				int body = i + 8;
				// A sub-chunk that claims more than the list holds is cut to what is there.
				if (sub < 0 || body + sub > size)
					sub = size - body;

				if (adtl)
				{
					if ((id == "labl" || id == "note") && sub >= 4)
					{
						int cueId = BitConverter.ToInt32(data, body);
						tags[id + ":" + cueId] = ReadText(body + 4, sub - 4);
					}
					else if (id == "ltxt" && sub >= 8)
					{
						int cueId = BitConverter.ToInt32(data, body);
						loops[cueId] = BitConverter.ToInt32(data, body + 4);
					}
				}
				else
				{
					tags[id.TrimEnd(' ', '\0')] = ReadText(body, sub);
				}

				// Sub-chunks are padded to even length.
				i = body + sub + (sub % 2);
			}
		}

		private string ReadText(int offset, int count)
		{
			int end = offset;
			while (end < offset + count && data[end] != 0)
				end++;
			return Encoding.Default.GetString(data, offset, end - offset);
		}
	}
}
