using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Xml;
using AHD.ID3;

namespace ElveZo.Chunks
{
	///<summary>
	///Reads the metadata of an audio file into tags. The Parse*Tags methods return 1 on success and
	///0 on failure; ParseWaveTags returns -1 when the file is not RIFF, so the caller can retry it
	///as AIFF. They also set the format flags of the insertParameters.
	///</summary>
	public partial class ChunkParser : IDisposable
	{
		public IList<Tag> tags = new List<Tag>();

		public ChunkParser()
		{
		}

		public void Dispose()
		{
			tags.Clear();
		}

		private void AddTag(string chunk, string name, string value)
		{
			if (!string.IsNullOrEmpty(value))
				tags.Add(new Tag(chunk, name, value));
		}

		#region WAVE

		public int ParseWaveTags(string file, insertParameters p, StringCollection errors)
		{
			return ParseWave(file, p, errors, false);
		}

		///<summary>
		///Like ParseWaveTags but reads only the bext and ID3 chunks.
		///</summary>
		public int ParseWaveTagsLight(string file, insertParameters p, StringCollection errors)
		{
			return ParseWave(file, p, errors, true);
		}

		private int ParseWave(string file, insertParameters p, StringCollection errors, bool light)
		{
			try
			{
				string id = ReadId(file);
				if (id != "RIFF")
					return -1;

				using (WaveStreamReader ws = new WaveStreamReader(file))
				{
					if (ws.chunkList.Count == 0)
					{
						errors.Add(file + " has a wrong RIFF structure or is corrupted");
						return 0;
					}

					foreach (Chunk chunk in ws.chunkList)
					{
						string sig = chunk.signature.ToLower();
						if (sig == "bext")
						{
							p.isBext = true;
							AddBextTags(new BextChunk(chunk));
						}
						else if (sig == "id3 " || sig == "id3")
						{
							p.isWAVId3 = true;
							AddID3v2Tags("WAV.ID3v2", file, chunk);
						}
						else if (light)
						{
							continue;
						}
						else if (sig == "ixml")
						{
							p.isIxml = true;
							foreach (KeyValuePair<string, string> kv in IXmlValues(new iXmlChunk(chunk)))
								AddTag("WAV.IXML", kv.Key, kv.Value);
						}
						else if (sig == "axml")
						{
							p.isAxml = true;
							ParseAxml(chunk, p);
						}
						else if (sig == "list")
						{
							p.isList = true;
							LISTChunk list = ParseListChunk(file, chunk);
							if (list.listType != "adtl")
							{
								foreach (KeyValuePair<string, string> kv in list.tags)
									AddTag("WAV.LIST", kv.Key, kv.Value);
							}
						}
						else if (sig == "cue ")
						{
							p.isCUE = true;
						}
						else if (sig == "nmix")
						{
							p.isNmix = true;
						}
						else if (sig == "sndm")
						{
							p.isSNDM = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				errors.Add(file + ": " + ex.Message);
				return 0;
			}
			return 1;
		}

		private void AddBextTags(BextChunk bext)
		{
			AddTag("WAV.BEXT", "Description", bext.Description);
			AddTag("WAV.BEXT", "Originator", bext.Originator);
			AddTag("WAV.BEXT", "OriginatorReference", bext.OriginatorReference);
			AddTag("WAV.BEXT", "OriginationDate", bext.OriginationDate);
			AddTag("WAV.BEXT", "OriginationTime", bext.OriginationTime);
			ulong timeReference = ((ulong)bext.TimeReferenceHigh << 32) | bext.TimeReferenceLow;
			AddTag("WAV.BEXT", "TimeReference", timeReference == 0 ? "" : timeReference.ToString());
			AddTag("WAV.BEXT", "UMID", bext.UMID);
			AddTag("WAV.BEXT", "CodingHistory", bext.CodingHistory.Trim('\0', '\r', '\n', ' '));
		}

		private void AddID3v2Tags(string label, string file, Chunk chunk)
		{
			ID3v2 id3 = new ID3v2();
			if (id3.LoadFromMemoryStream(file, new MemoryStream(chunk.data, 0, Math.Min(chunk.len, chunk.data.Length))) != Result.OK)
				return;
			AddID3v2Tags(label, id3);
		}

		private void AddID3v2Tags(string label, ID3v2 id3)
		{
			ID3v2QuickWrapper w = new ID3v2QuickWrapper(id3);
			AddTag(label, "Title", w.Title);
			AddTag(label, "Artist", w.Artist);
			AddTag(label, "Album", w.Album);
			AddTag(label, "Comment", w.Comment);
			AddTag(label, "Track", w.Track);
			AddTag(label, "Genre", w.Genre);
			AddTag(label, "Composer", w.Composer);
			AddTag(label, "Publisher", w.Publisher);
			// The year: TYER in ID3v2.3, TDRC in ID3v2.4.
			foreach (object frame in id3.Frames)
			{
				AHD.ID3.Frames.TextFrame text = frame as AHD.ID3.Frames.TextFrame;
				if (text != null && (text.ID == "TYER" || text.ID == "TDRC"))
				{
					AddTag(label, "Year", text.Text);
					break;
				}
			}
		}

		private static List<KeyValuePair<string, string>> IXmlValues(iXmlChunk x)
		{
			List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
			Action<string, string> add = (k, v) => { if (v.Length > 0) list.Add(new KeyValuePair<string, string>(k, v)); };
			add("NOTE", x.NOTE);
			add("PROJECT", x.PROJECT);
			add("SCENE", x.SCENE);
			add("TAPE", x.TAPE);
			add("TAKE", x.TAKE);
			add("TIMECODE_RATE", x.TIMECODE_RATE);
			add("TIMECODE_FLAG", x.TIMECODE_FLAG);
			add("BWF_Description", x.BWF_Description);
			add("BWF_Originator", x.BWF_Originator);
			add("BWF_Originator_Ref", x.BWF_Originator_Ref);
			add("BWF_Orig_Date", x.BWF_Orig_Date);
			add("BWF_Orig_Time", x.BWF_Orig_Time);
			add("BWF_TimeReferenceLow", x.BWF_TimeReferenceLow);
			add("BWF_TimeReferenceHigh", x.BWF_TimeReferenceHigh);
			add("BWF_Coding_History", x.BWF_Coding_History);
			add("BWF_File_Set_Total_Files", x.BWF_File_Set_Total_Files);
			add("MediaAlbum", x.MediaAlbum);
			add("MediaArtist", x.MediaArtist);
			add("MediaComment", x.MediaComment);
			add("MediaCompany", x.MediaCompany);
			add("MediaGenre", x.MediaGenre);
			add("MediaLibraryName", x.MediaLibraryName);
			add("MediaLibraryManufacturerName", x.MediaLibraryManufacturerName);
			add("MediaRating", x.MediaRating);
			add("MediaRecordingLocation", x.MediaRecordingLocation);
			add("MediaRecordingMethod", x.MediaRecordingMethod);
			add("MediaTrackNumber", x.MediaTrackNumber);
			add("MediaTrackTitle", x.MediaTrackTitle);
			add("MediaCategoryPost", x.MediaCategoryPost);
			add("MediaTemplateCategory", x.MediaTemplateCategory);
			add("AudioActor", x.AudioActor);
			add("AudioCDName", x.AudioCDName);
			add("AudioEpisode", x.AudioEpisode);
			add("AudioSoundEditor", x.AudioSoundEditor);
			add("AudioSoundMixer", x.AudioSoundMixer);
			add("AudioSyncpoint", x.AudioSyncpoint);
			add("MusicalCategory", x.MusicalCategory);
			add("MusicalCharacter", x.MusicalCharacter);
			add("MusicalInstrument", x.MusicalInstrument);
			add("MusicalStyle", x.MusicalStyle);
			add("MusicalTempo", x.MusicalTempo);
			add("SmfCopyRight", x.SmfCopyRight);
			return list;
		}

		///<summary>
		///Leaf elements of an axml document as (name, text), in document order; empty when the
		///body is not XML.
		///</summary>
		private static List<KeyValuePair<string, string>> AxmlValues(Chunk chunk)
		{
			List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
			string text = Encoding.UTF8.GetString(chunk.data, 0, Math.Min(chunk.len, chunk.data.Length)).TrimEnd('\0').Trim('\uFEFF', ' ', '\r', '\n');
			if (text.Length == 0)
				return list;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(text);
				foreach (XmlNode node in doc.SelectNodes("//*[not(*)]"))
				{
					if (node.InnerText.Trim().Length > 0)
						list.Add(new KeyValuePair<string, string>(node.LocalName, node.InnerText.Trim()));
				}
			}
			catch (XmlException)
			{
			}
			return list;
		}

		///<summary>
		///The region of a WAV file's axml chunk: start and time (length) in seconds, from the leaf
		///elements whose names hold "start" and "time", "length" or "duration" (seconds or
		///hh:mm:ss.fff), and the "description"; 0, 0 and "" when the file has none.
		///</summary>
		public static void ReadAxmlRegion(string file, out double start, out double time, out string description)
		{
			start = time = 0;
			description = "";
			if (!Utils.isWaveFile(file) || !File.Exists(file))
				return;
			using (WaveStreamReader ws = new WaveStreamReader(file))
			{
				foreach (Chunk chunk in ws.chunkList)
				{
					if (chunk.signature.ToLower() != "axml")
						continue;
					foreach (KeyValuePair<string, string> kv in AxmlValues(chunk))
					{
						string name = kv.Key.ToLower();
						if (name.Contains("start"))
							start = AxmlSeconds(kv.Value);
						else if (name.Contains("time") || name.Contains("length") || name.Contains("duration"))
							time = AxmlSeconds(kv.Value);
						else if (name.Contains("description"))
							description = kv.Value;
					}
				}
			}
		}

		private static double AxmlSeconds(string value)
		{
			double seconds;
			TimeSpan span;
			if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds))
				return seconds;
			return TimeSpan.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out span) ? span.TotalSeconds : 0;
		}

		private void ParseAxml(Chunk chunk, insertParameters p)
		{
			List<KeyValuePair<string, string>> values = AxmlValues(chunk);
			p.countAxmlIndexes = values.Count;
			if (p.IgnoreInjectorPlaybackRegions)
				return;
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, string> kv in values)
			{
				if (sb.Length > 0) sb.Append(' ');
				sb.Append(kv.Value);
			}
			p.AxmlFullDescription = sb.ToString();
		}

		#endregion

		#region AIFF

		public int ParseAifTags(string file, insertParameters p, StringCollection errors)
		{
			try
			{
				List<Chunk> chunks = ReadAiffChunks(file);
				if (chunks == null)
				{
					errors.Add(file + " is not an AIFF file or is corrupted");
					return 0;
				}
				p.isAif = true;
				foreach (Chunk chunk in chunks)
				{
					switch (chunk.signature.ToUpper().Trim())
					{
						case "SSND": p.isSSND = true; break;
						case "FVER": p.isFver = true; break;
						case "COMM": p.isComm = true; break;
						case "NAME": p.isName = true; AddTag("AIF.NAME", "Name", Text(chunk)); break;
						case "AUTH": p.isAuth = true; AddTag("AIF.AUTH", "Author", Text(chunk)); break;
						case "APPL": p.isAppl = true; break;
						case "ANNO": p.isAnno = true; AddTag("AIF.ANNO", "Annotation", Text(chunk)); break;
						case "SNDM": p.isSNDM = true; break;
						case "ID3":
							p.isAifID3 = true;
							AddID3v2Tags("AIF.ID3v2", file, chunk);
							break;
						case "IXML":
							p.isIxml = true;
							foreach (KeyValuePair<string, string> kv in IXmlValues(new iXmlChunk(chunk)))
								AddTag("WAV.IXML", kv.Key, kv.Value);
							break;
						case "BEXT":
							p.isBext = true;
							AddBextTags(new BextChunk(chunk));
							break;
						case "AXML":
							p.isAxml = true;
							ParseAxml(chunk, p);
							break;
						case "CUE":
							p.isCUE = true;
							break;
						case "LIST":
							p.isList = true;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				errors.Add(file + ": " + ex.Message);
				return 0;
			}
			return 1;
		}

		///<summary>
		///Lists the chunks of an AIFF/AIFC file (sizes are big-endian); the sound data is not read.
		///Returns null when the file is not FORM/AIFF or FORM/AIFC.
		///</summary>
		private static List<Chunk> ReadAiffChunks(string file)
		{
			List<Chunk> chunks = new List<Chunk>();
			using (BinaryReader reader = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				long size = reader.BaseStream.Length;
				if (size < 12 || Ascii(reader.ReadBytes(4)) != "FORM")
					return null;
				reader.ReadUInt32();
				string form = Ascii(reader.ReadBytes(4));
				if (form != "AIFF" && form != "AIFC")
					return null;

				while (reader.BaseStream.Position + 8 <= size)
				{
					long start = reader.BaseStream.Position;
					string id = Ascii(reader.ReadBytes(4));
					uint len = Endian.SwapUInt32(reader.ReadUInt32());
					if (start + 8 + len > size)
						break;
					if (id == "SSND" || len > WaveStreamReader.MAX_SUPPORTED_CHUNK_SIZE)
					{
						reader.BaseStream.Seek(len, SeekOrigin.Current);
						chunks.Add(new Chunk(start, id, new byte[0]));
					}
					else
					{
						chunks.Add(new Chunk(start, id, reader.ReadBytes((int)len)));
					}
					if (len % 2 == 1 && reader.BaseStream.Position < size)
						reader.BaseStream.Seek(1, SeekOrigin.Current);
				}
			}
			return chunks;
		}

		#endregion

		#region MP3

		public int ParseMp3Tags(string file, insertParameters p, StringCollection errors)
		{
			try
			{
				ID3TagWrapper wrapper = new ID3TagWrapper(file, true);
				if (wrapper.HasID3V1)
				{
					p.isMP3IDv1 = true;
					ID3v1 v1 = wrapper.ID3v1;
					AddTag("MP3.ID3v1", "Title", v1.Title);
					AddTag("MP3.ID3v1", "Artist", v1.Artist);
					AddTag("MP3.ID3v1", "Album", v1.Album);
					AddTag("MP3.ID3v1", "Comment", v1.Comment);
					AddTag("MP3.ID3v1", "Track", v1.Track == 0 ? "" : v1.Track.ToString());
					AddTag("MP3.ID3v1", "Genre", v1.Genre);
				}
				if (wrapper.HasID3V2)
				{
					p.isMP3IDv2 = true;
					AddID3v2Tags("MP3.ID3v2", wrapper.ID3v2);
				}
			}
			catch (Exception ex)
			{
				errors.Add(file + ": " + ex.Message);
				return 0;
			}
			return 1;
		}

		///<summary>
		///A comment that holds an XML document gives the text of its description (or comment)
		///element, or all of its text; any other comment is returned as it is.
		///</summary>
		public static string ID3v2XMLComment(string comment)
		{
			if (comment == null)
				return "";
			string text = comment.Trim();
			if (!text.StartsWith("<"))
				return comment;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(text);
				foreach (XmlNode node in doc.SelectNodes("//*"))
				{
					string name = node.LocalName.ToLower();
					if (name == "description" || name == "comment")
						return node.InnerText.Trim();
				}
				return doc.DocumentElement.InnerText.Trim();
			}
			catch (XmlException)
			{
				return comment;
			}
		}

		#endregion

		#region OGG

		///<summary>
		///Reads the Vorbis comment header (the second packet of the stream); names are kept in
		///upper case, e.g. TITLE, ARTIST.
		///</summary>
		public int ParseOggTags(string file, insertParameters p, StringCollection errors)
		{
			try
			{
				byte[] packet = ReadOggPacket(file, 1);
				if (packet == null)
				{
					errors.Add(file + " is not an Ogg file or is corrupted");
					return 0;
				}
				p.isOgg = true;
				if (packet.Length > 7 && packet[0] == 3 && Encoding.ASCII.GetString(packet, 1, 6) == "vorbis")
				{
					foreach (KeyValuePair<string, string> kv in ReadVorbisComments(packet, 7))
						AddTag("OGG.VORBIS", kv.Key, kv.Value);
				}
			}
			catch (Exception ex)
			{
				errors.Add(file + ": " + ex.Message);
				return 0;
			}
			return 1;
		}

		///<summary>
		///Returns packet number index of the first logical stream, or null when the file is not Ogg.
		///</summary>
		private static byte[] ReadOggPacket(string file, int index)
		{
			using (BinaryReader reader = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				MemoryStream packet = new MemoryStream();
				int number = 0;
				while (reader.BaseStream.Position + 27 <= reader.BaseStream.Length)
				{
					if (Ascii(reader.ReadBytes(4)) != "OggS")
						return null;
					reader.ReadBytes(22);
					int segments = reader.ReadByte();
					byte[] table = reader.ReadBytes(segments);
					foreach (byte lacing in table)
					{
						byte[] part = reader.ReadBytes(lacing);
						if (number == index)
							packet.Write(part, 0, part.Length);
						if (lacing < 255)
						{
							if (number == index)
								return packet.ToArray();
							number++;
						}
					}
				}
				return null;
			}
		}

		private static List<KeyValuePair<string, string>> ReadVorbisComments(byte[] b, int offset)
		{
			List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
			int vendor = BitConverter.ToInt32(b, offset);
			offset += 4 + vendor;
			int count = BitConverter.ToInt32(b, offset);
			offset += 4;
			for (int i = 0; i < count && offset + 4 <= b.Length; i++)
			{
				int len = BitConverter.ToInt32(b, offset);
				offset += 4;
				if (len < 0 || offset + len > b.Length)
					break;
				string entry = Encoding.UTF8.GetString(b, offset, len);
				offset += len;
				int eq = entry.IndexOf('=');
				if (eq > 0)
					list.Add(new KeyValuePair<string, string>(entry.Substring(0, eq).ToUpper(), entry.Substring(eq + 1)));
			}
			return list;
		}

		#endregion

		#region FLAC

		///<summary>
		///Reads the Vorbis comments of a FLAC file; names are given as Title, Artist, ..., and
		///TRACKNUMBER as Track.
		///</summary>
		public int ParseFLACTags(string file, insertParameters p, StringCollection errors)
		{
			try
			{
				using (FlacLibSharp.FlacFile flac = new FlacLibSharp.FlacFile(file))
				{
					p.isFLAC = true;
					FlacLibSharp.VorbisComment comments = flac.VorbisComment;
					if (comments == null)
						return 1;
					foreach (KeyValuePair<string, FlacLibSharp.VorbisCommentValues> kv in comments)
					{
						string key = kv.Key.ToUpper();
						string name = key == "TRACKNUMBER" ? "Track" : key.Substring(0, 1) + key.Substring(1).ToLower();
						AddTag("FLAC", name, kv.Value.Value);
					}
				}
			}
			catch (Exception ex)
			{
				errors.Add(file + ": " + ex.Message);
				return 0;
			}
			return 1;
		}

		#endregion

		#region WMA

		private static readonly Guid AsfHeader = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
		private static readonly Guid AsfContentDescription = new Guid("75B22633-668E-11CF-A6D9-00AA0062CE6C");
		private static readonly Guid AsfExtendedContentDescription = new Guid("D2D0A440-E307-11D2-97F0-00A0C95EA850");

		///<summary>
		///Reads the ASF content description (title, author, description) and the extended content
		///description (album, track, genre, year) of a WMA/WMV file.
		///</summary>
		public int ParseWmaTags(string file, insertParameters p, StringCollection errors)
		{
			try
			{
				using (BinaryReader reader = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)))
				{
					if (reader.BaseStream.Length < 30 || new Guid(reader.ReadBytes(16)) != AsfHeader)
					{
						errors.Add(file + " is not an ASF file");
						return 0;
					}
					p.isWMA = true;
					reader.ReadUInt64();
					uint objects = reader.ReadUInt32();
					reader.ReadBytes(2);
					for (uint i = 0; i < objects && reader.BaseStream.Position + 24 <= reader.BaseStream.Length; i++)
					{
						long start = reader.BaseStream.Position;
						Guid id = new Guid(reader.ReadBytes(16));
						long size = (long)reader.ReadUInt64();
						if (size < 24)
							break;
						if (id == AsfContentDescription)
						{
							int[] lengths = new int[5];
							for (int n = 0; n < 5; n++)
								lengths[n] = reader.ReadUInt16();
							string[] values = new string[5];
							for (int n = 0; n < 5; n++)
								values[n] = Utf16(reader.ReadBytes(lengths[n]));
							AddTag("WMA", "Title", values[0]);
							AddTag("WMA", "Artist", values[1]);
							AddTag("WMA", "Comment", values[3]);
						}
						else if (id == AsfExtendedContentDescription)
						{
							int count = reader.ReadUInt16();
							for (int n = 0; n < count; n++)
							{
								string name = Utf16(reader.ReadBytes(reader.ReadUInt16()));
								int type = reader.ReadUInt16();
								byte[] value = reader.ReadBytes(reader.ReadUInt16());
								string text = type == 0 ? Utf16(value)
									: type == 3 && value.Length >= 4 ? BitConverter.ToUInt32(value, 0).ToString()
									: type == 5 && value.Length >= 2 ? BitConverter.ToUInt16(value, 0).ToString()
									: "";
								switch (name)
								{
									case "WM/AlbumTitle": AddTag("WMA", "Album", text); break;
									case "WM/TrackNumber": AddTag("WMA", "Track", text); break;
									case "WM/Genre": AddTag("WMA", "Genre", text); break;
									case "WM/Year": AddTag("WMA", "Year", text); break;
								}
							}
						}
						reader.BaseStream.Position = start + size;
					}
				}
			}
			catch (Exception ex)
			{
				errors.Add(file + ": " + ex.Message);
				return 0;
			}
			return 1;
		}

		private static string Utf16(byte[] b)
		{
			return Encoding.Unicode.GetString(b).TrimEnd('\0');
		}

		#endregion

		#region MP4

		///<summary>
		///Reads the iTunes-style item list (moov/udta/meta/ilst) of an MP4/M4A file. A raw AAC
		///stream has no such list and gives no tags.
		///</summary>
		public int ParseMP4Tags(string file, insertParameters p, StringCollection errors)
		{
			try
			{
				byte[] ilst = null;
				using (BinaryReader reader = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)))
				{
					long end = reader.BaseStream.Length;
					p.isMP4 = true;
					byte[] moov = FindAtom(reader, 0, end, "moov");
					if (moov != null)
					{
						byte[] udta = FindAtom(moov, 0, "udta");
						byte[] meta = udta == null ? null : FindAtom(udta, 0, "meta");
						// meta is a full atom: 4 bytes of version and flags come first.
						ilst = meta == null ? null : FindAtom(meta, 4, "ilst");
					}
				}
				if (ilst == null)
					return 1;

				int i = 0;
				while (i + 8 <= ilst.Length)
				{
					int size = BigEndian(ilst, i);
					if (size < 8 || i + size > ilst.Length)
						break;
					string name = Encoding.GetEncoding(28591).GetString(ilst, i + 4, 4);
					byte[] item = new byte[size - 8];
					Buffer.BlockCopy(ilst, i + 8, item, 0, item.Length);
					byte[] data = FindAtom(item, 0, "data");
					if (data != null && data.Length >= 8)
					{
						int type = BigEndian(data, 0) & 0xFFFFFF;
						string text = type == 1 ? Encoding.UTF8.GetString(data, 8, data.Length - 8) : "";
						switch (name)
						{
							case "\u00A9nam": AddTag("MP4", "Title", text); break;
							case "\u00A9ART": AddTag("MP4", "Artist", text); break;
							case "\u00A9alb": AddTag("MP4", "Album", text); break;
							case "\u00A9cmt": AddTag("MP4", "Comment", text); break;
							case "\u00A9gen": AddTag("MP4", "Genre", text); break;
							case "\u00A9day": AddTag("MP4", "Year", text); break;
							case "trkn":
								if (data.Length >= 14)
									AddTag("MP4", "Track", ((data[10] << 8) | data[11]).ToString());
								break;
						}
					}
					i += size;
				}
			}
			catch (Exception ex)
			{
				errors.Add(file + ": " + ex.Message);
				return 0;
			}
			return 1;
		}

		private static byte[] FindAtom(BinaryReader reader, long start, long end, string type)
		{
			long pos = start;
			while (pos + 8 <= end)
			{
				reader.BaseStream.Position = pos;
				byte[] header = reader.ReadBytes(8);
				long size = (uint)BigEndian(header, 0);
				if (size == 1)
				{
					byte[] large = reader.ReadBytes(8);
					size = ((long)(uint)BigEndian(large, 0) << 32) | (uint)BigEndian(large, 4);
				}
				else if (size == 0)
				{
					size = end - pos;
				}
				if (size < 8 || pos + size > end)
					return null;
				if (Ascii(header, 4) == type)
				{
					long body = reader.BaseStream.Position;
					if (pos + size - body > WaveStreamReader.MAX_SUPPORTED_CHUNK_SIZE * 4)
						return null;
					return reader.ReadBytes((int)(pos + size - body));
				}
				pos += size;
			}
			return null;
		}

		private static byte[] FindAtom(byte[] b, int start, string type)
		{
			int pos = start;
			while (pos + 8 <= b.Length)
			{
				int size = BigEndian(b, pos);
				if (size < 8 || pos + size > b.Length)
					return null;
				if (Ascii(b, pos + 4) == type)
				{
					byte[] body = new byte[size - 8];
					Buffer.BlockCopy(b, pos + 8, body, 0, body.Length);
					return body;
				}
				pos += size;
			}
			return null;
		}

		private static int BigEndian(byte[] b, int offset)
		{
			return (b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3];
		}

		#endregion

		#region LIST / cue

		///<summary>
		///Parses a LIST chunk; a chunk that cannot be read gives an empty list.
		///</summary>
		public LISTChunk ParseListChunk(string file, Chunk chunk)
		{
			try
			{
				return new LISTChunk(chunk);
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, string.Format("ParseListChunk: {0} - {1}", Path.GetFileName(file), ex.Message));
				return new LISTChunk();
			}
		}

		///<summary>
		///Reads the cue points of a "cue " chunk: a count, then 24-byte records. Records cut off by
		///the chunk end are dropped.
		///</summary>
		public List<CuePoint> ParseCueChunk(string file, Chunk chunk)
		{
			List<CuePoint> points = new List<CuePoint>();
			int size = Math.Min(chunk.len, chunk.data.Length);
			if (size < 4)
			{
				Utils.LogWrite(LogEventType.Error, string.Format("ParseCueChunk: cue chunk too short ({0}) - {1}", size, Path.GetFileName(file)));
				return points;
			}
			int count = BitConverter.ToInt32(chunk.data, 0);
			for (int i = 0; i < count && 4 + (i + 1) * 24 <= size; i++)
			{
				int o = 4 + i * 24;
				CuePoint cp = new CuePoint();
				cp.dwIdentifier = BitConverter.ToInt32(chunk.data, o);
				cp.dwPosition = BitConverter.ToInt32(chunk.data, o + 4);
				cp.fccChunk = BitConverter.ToInt32(chunk.data, o + 8);
				cp.dwChunkStart = BitConverter.ToInt32(chunk.data, o + 12);
				cp.dwBlockStart = BitConverter.ToInt32(chunk.data, o + 16);
				cp.dwSampleOffset = BitConverter.ToInt32(chunk.data, o + 20);
				points.Add(cp);
			}
			return points;
		}

		#endregion

		#region helpers

		private static string ReadId(string file)
		{
			using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				byte[] id = new byte[4];
				int n = fs.Read(id, 0, 4);
				return n == 4 ? Ascii(id) : "";
			}
		}

		private static string Ascii(byte[] b, int offset = 0)
		{
			return b.Length < offset + 4 ? "" : Encoding.GetEncoding(28591).GetString(b, offset, 4);
		}

		private static string Text(Chunk chunk)
		{
			return Encoding.GetEncoding(28591).GetString(chunk.data, 0, Math.Min(chunk.len, chunk.data.Length)).TrimEnd('\0', ' ');
		}

		#endregion
	}
}
