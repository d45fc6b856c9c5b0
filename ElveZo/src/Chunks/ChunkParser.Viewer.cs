using System;
using System.Collections.Generic;
using AHD.ID3;

namespace ElveZo.Chunks
{
	public partial class ChunkParser
	{
		///<summary>
		///Shows every metadata value of a WAV, AIFF or MP3 file in the metadata viewer
		///(WindowMetaDataViewer.AddTagsInTree), grouped by chunk: fmt, bext, id3 (ID3v1),
		///id32 (ID3v2), ixml, axml, list, cue, nmix, nmen, smed, sndm.
		///</summary>
		public void ReadAllTagsFromFile(string file)
		{
			List<Tag> entries = new List<Tag>();
			try
			{
				if (Utils.isWaveFile(file))
					ReadAllWave(file, entries);
				else if (Utils.isAiffFile(file))
					ReadAllAiff(file, entries);
				else if (Utils.isMP3File(file))
					ReadAllMp3(file, entries);
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "ReadAllTagsFromFile: " + file + " - " + ex.Message);
			}

			foreach (Tag entry in entries)
				WindowMain.self.windowMetadataViewer.AddTagsInTree(entry.Chunk, entry.Name, entry.Value);
		}

		private void ReadAllWave(string file, List<Tag> entries)
		{
			using (WaveStreamReader ws = new WaveStreamReader(file))
			{
				foreach (Chunk chunk in ws.chunkList)
				{
					if (chunk.signature.ToLower() == "fmt ")
					{
						entries.Add(new Tag("fmt", "FormatTag", ws.FormatTag.ToString()));
						entries.Add(new Tag("fmt", "Channels", ws.Channels.ToString()));
						entries.Add(new Tag("fmt", "SampleRate", ws.SamplingFrequency.ToString()));
						entries.Add(new Tag("fmt", "BitsPerSample", ws.BitsPerSample.ToString()));
						entries.Add(new Tag("fmt", "BlockAlign", ws.BlockAlign.ToString()));
					}
					else
					{
						AddViewerEntries(file, chunk, entries);
					}
				}
			}
		}

		private void ReadAllAiff(string file, List<Tag> entries)
		{
			List<Chunk> chunks = ReadAiffChunks(file);
			if (chunks == null)
				return;
			foreach (Chunk chunk in chunks)
			{
				if (chunk.signature.ToUpper() == "COMM" && chunk.len >= 18)
				{
					CommChunk comm = new CommChunk(chunk);
					entries.Add(new Tag("fmt", "Channels", ((chunk.data[0] << 8) | chunk.data[1]).ToString()));
					entries.Add(new Tag("fmt", "SampleFrames", ((uint)((chunk.data[2] << 24) | (chunk.data[3] << 16) | (chunk.data[4] << 8) | chunk.data[5])).ToString()));
					entries.Add(new Tag("fmt", "BitsPerSample", ((chunk.data[6] << 8) | chunk.data[7]).ToString()));
					entries.Add(new Tag("fmt", "SampleRate", comm.sampleRate.ToString()));
				}
				else
				{
					AddViewerEntries(file, chunk, entries);
				}
			}
		}

		private void ReadAllMp3(string file, List<Tag> entries)
		{
			ID3TagWrapper wrapper = new ID3TagWrapper(file, true);
			if (wrapper.HasID3V1)
			{
				ID3v1 v1 = wrapper.ID3v1;
				entries.Add(new Tag("id3", "Title", v1.Title));
				entries.Add(new Tag("id3", "Artist", v1.Artist));
				entries.Add(new Tag("id3", "Album", v1.Album));
				entries.Add(new Tag("id3", "Comment", v1.Comment));
				entries.Add(new Tag("id3", "Track", v1.Track.ToString()));
				entries.Add(new Tag("id3", "Genre", v1.Genre));
			}
			if (wrapper.HasID3V2)
				AddID3v2Entries(wrapper.ID3v2, entries);
		}

		private void AddID3v2Entries(ID3v2 id3, List<Tag> entries)
		{
			ID3v2QuickWrapper w = new ID3v2QuickWrapper(id3);
			entries.Add(new Tag("id32", "Title", w.Title));
			entries.Add(new Tag("id32", "Artist", w.Artist));
			entries.Add(new Tag("id32", "Album", w.Album));
			entries.Add(new Tag("id32", "Comment", w.Comment));
			entries.Add(new Tag("id32", "Track", w.Track));
			entries.Add(new Tag("id32", "Genre", w.Genre));
			entries.Add(new Tag("id32", "Composer", w.Composer));
			entries.Add(new Tag("id32", "Publisher", w.Publisher));
		}

		private void AddViewerEntries(string file, Chunk chunk, List<Tag> entries)
		{
			switch (chunk.signature.ToLower().Trim())
			{
				case "bext":
					BextChunk bext = new BextChunk(chunk);
					entries.Add(new Tag("bext", "Description", bext.Description));
					entries.Add(new Tag("bext", "Originator", bext.Originator));
					entries.Add(new Tag("bext", "OriginatorReference", bext.OriginatorReference));
					entries.Add(new Tag("bext", "OriginationDate", bext.OriginationDate));
					entries.Add(new Tag("bext", "OriginationTime", bext.OriginationTime));
					entries.Add(new Tag("bext", "TimeReferenceLow", bext.TimeReferenceLow.ToString()));
					entries.Add(new Tag("bext", "TimeReferenceHigh", bext.TimeReferenceHigh.ToString()));
					entries.Add(new Tag("bext", "UMID", bext.UMID));
					entries.Add(new Tag("bext", "CodingHistory", bext.CodingHistory));
					break;
				case "id3":
					ID3v2 id3 = new ID3v2();
					if (id3.LoadFromMemoryStream(file, new System.IO.MemoryStream(chunk.data, 0, Math.Min(chunk.len, chunk.data.Length))) == Result.OK)
						AddID3v2Entries(id3, entries);
					break;
				case "ixml":
					foreach (KeyValuePair<string, string> kv in IXmlValues(new iXmlChunk(chunk)))
						entries.Add(new Tag("ixml", kv.Key, kv.Value));
					break;
				case "axml":
					foreach (KeyValuePair<string, string> kv in AxmlValues(chunk))
						entries.Add(new Tag("axml", kv.Key, kv.Value));
					break;
				case "list":
					LISTChunk list = ParseListChunk(file, chunk);
					foreach (KeyValuePair<string, string> kv in list.tags)
						entries.Add(new Tag("list", kv.Key, kv.Value));
					foreach (KeyValuePair<int, int> kv in list.loops)
						entries.Add(new Tag("list", "ltxt:" + kv.Key, kv.Value.ToString()));
					break;
				case "cue":
					foreach (CuePoint cp in ParseCueChunk(file, chunk))
						entries.Add(new Tag("cue", "Cue " + cp.dwIdentifier, cp.dwPosition.ToString()));
					break;
				case "nmix":
				case "nmen":
				case "smed":
				case "sndm":
					entries.Add(new Tag(chunk.signature.ToLower().Trim(), "Size", chunk.len.ToString()));
					break;
			}
		}
	}
}
