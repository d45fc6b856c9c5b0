/*
 * Collects the field/value details of one sound and manages the taglist, a DataTable of files the
 * user has gathered. For details, a path or URL is opened as a BASS decode stream for its sample
 * rate, bit depth, channels and length, and ChunkParser then reads the tags of its format.
 * loadDetailsGrid uses either a database record or, for files outside the database, that reading
 * run synchronously, and copies the chosen fields into detailsTable. The taglist shares
 * taglistFiles, whose "_" column marks checked rows, and startDragPoint, whose (0,0) value means
 * no drag is armed. The search combos store their field in settings and create SQLite indexes for
 * combined search fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Un4seen.Bass;
using ElveZo.Chunks;
using ElveZo.Chunks.Writers;
using System.Media;



namespace ElveZo
{
	public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window
	{
		/// <summary>
		/// Works as a DoWork handler and is also called directly by loadDetailsGrid with a built
		/// DoWorkEventArgs. e.Argument is the path or URL. Fields are added in a fixed order:
		/// location, audio format, then the tags of each chunk the parser found. Because AddDetail
		/// overwrites, a later source wins for the same key.
		/// </summary>
		public void FillDetailsWorker_FillDetails(object sender, DoWorkEventArgs e)
		{
			string Path = (string)e.Argument;

			int device = 0;
			Dictionary<string, string> dic = new Dictionary<string, string>();
			// The result is set before any work, so every early return below still hands the
			// caller a dictionary, empty or partly filled, and never null. loadDetailsGrid treats
			// an empty one as nothing to show.
			e.Result = dic;

			// Device 0 is BASS's no-sound device. That is enough here, because the stream is only
			// decoded and never played.
			if (Bass.BASS_Init(device, 48000, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
			{
				BASSError bassError = Bass.BASS_ErrorGetCode();
				if (bassError != BASSError.BASS_OK)
				{
					Utils.LogWrite(LogEventType.Error, "FillDetailsWorker_FillDetails: Couldn't initialise BASS " + bassError.ToString());
					return;
				}
			}

			int decodeChannel = 0;
			BASS_CHANNELINFO channelInfo = new BASS_CHANNELINFO();
			int chans = 0;
			double length = 0.0;
			bool bSuccess = false;
			try
			{

				// Any path starting with "http" is opened as a network stream, everything else as
				// a local file. BASS_STREAM_DECODE gives a channel that can be read but not
				// played.
				if (Path.StartsWith("http"))
				{
					decodeChannel = Bass.BASS_StreamCreateURL(Path, 0, BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero);
				}
				else
				{
					decodeChannel = Bass.BASS_StreamCreateFile(Path, 0, 0, BASSFlag.BASS_STREAM_DECODE);
				}
				// A zero handle means BASS could not open the source; dic stays empty.
				if (decodeChannel == 0)
				{
					Utils.LogWrite(LogEventType.Error, string.Format("FillDetails: Couldn't create BASS stream (error = {0})", Bass.BASS_ErrorGetCode()));
					return;
				}
				if (!Bass.BASS_ChannelGetInfo(decodeChannel, channelInfo))
				{
					Utils.LogWrite(LogEventType.Error, string.Format("FillDetails: Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
					return;
				}
				// The length is converted from decoded bytes to seconds. For a 48000 Hz,
				// 2-channel, 16-bit channel, 9,600,000 bytes is 2,400,000 frames, which is 50
				// seconds.
				length = Bass.BASS_ChannelBytes2Seconds(decodeChannel, Bass.BASS_ChannelGetLength(decodeChannel));
				chans = channelInfo.chans;
				bSuccess = true;
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, string.Format("FillDetailsWorker_FillDetails: {0}", Path, ex.Message));
			}
			finally
			{
				// The stream is freed on success, failure and exception alike. Only values already
				// copied out (channelInfo, length, chans) are used after this point.
				if (decodeChannel != 0)
				{
					Bass.BASS_StreamFree(decodeChannel);
				}
			}

			// bSuccess is set only after all three BASS calls succeed, so any earlier failure ends
			// here with dic still empty.
			if (!bSuccess)		return;

			string Folder, fName, fExtension;

            if (Path.StartsWith("http"))
            {
                Path = Path.Replace("\\", "/");

                int indexOfDotSearch = Path.LastIndexOf(".");

                if (indexOfDotSearch < 0)
                {
                    return;
                }
                fExtension = Path.Substring(indexOfDotSearch);
                int indexOfSlashSearch = Path.LastIndexOf("/");
                if (indexOfSlashSearch < 0)
                {
                    return;
                }
                Folder = Path.Substring(0, indexOfSlashSearch);
                fName = Path.Substring(indexOfSlashSearch + 1, indexOfDotSearch - indexOfSlashSearch - 1);
            }
            else
            {
                // System.IO.Path is written out in full because the local variable Path hides the
                // class name.
                Folder = System.IO.Path.GetDirectoryName(Path);
				fName = System.IO.Path.GetFileNameWithoutExtension(Path);
				fExtension = System.IO.Path.GetExtension(Path);
            }

			string[] arrFolder = Folder.Split('\\');

			// Extensions are compared in lower case, so ".WAV" and ".wav" match alike. The WMA,
			// MP4 and FLAC flags are used below to override the type name.
			bool isWav = fExtension.ToLower().CompareTo(".wav") == 0 || fExtension.ToLower().CompareTo(".bwf") == 0;
			bool isWMA = fExtension.ToLower().CompareTo(".wma") == 0 || fExtension.ToLower().CompareTo(".wmv") == 0;
			bool isMP4 = fExtension.ToLower().CompareTo(".m4a") == 0 || fExtension.ToLower().CompareTo(".mp4") == 0 || fExtension.ToLower().CompareTo(".aac") == 0;
			bool isFLAC = fExtension.ToLower().CompareTo(".flac") == 0;
			bool isAIF = fExtension.ToLower().CompareTo(".aif") == 0 || fExtension.ToLower().CompareTo(".aiff") == 0;


			// For a cloud preview, folder and path are stored encrypted and the file name becomes
			// "Preview" plus the extension. loadDetailsGrid decrypts the folder again when
			// Encryption.IsEncrypt recognises it; path stays encrypted.
			if (IsPreviewCloud)
			{
				AddDetail(ref dic, "folder", Encryption.EncryptWithEncryptedString(Folder));
				AddDetail(ref dic, "filename", "Preview" + fExtension);
				AddDetail(ref dic, "description", "Preview Wave File");
				AddDetail(ref dic, "path", Encryption.Encrypt(Path));
			}
            else
            {
                // A URL folder on one particular cloud storage host is encrypted only when it also
                // contains one of the two markers checked next. Any other folder, local or remote,
                // is stored as it is.
                if (Folder.StartsWith("http") && Folder.ToLower().Contains("wasabisys"))
                {
                    if(Folder.ToLower().Contains("cloudpacks") || Folder.ToLower().Contains("bbc"))
                    {
                        AddDetail(ref dic, "folder", Encryption.EncryptWithEncryptedString(Folder));
                    }
                    else
                    {
                        AddDetail(ref dic, "folder", Folder);
                    }
                    
                }
                else
                {
                    AddDetail(ref dic, "folder", Folder);
                }
                // The description starts as the bare file name. A tag comment or description found
                // below replaces it.
                AddDetail(ref dic, "filename", fName + fExtension);
                AddDetail(ref dic, "description", fName);
                AddDetail(ref dic, "path", Path);

            }
            
			
			// The length is rounded to whole seconds before formatting. Math.Round rounds halves
			// to even, so 49.6 s becomes 50 and 62.5 s becomes 62.
			AddDetail(ref dic, "sample_rate", channelInfo.freq.ToString());
			AddDetail(ref dic, "length", Utils.StringTime(Convert.ToInt32(Math.Round(length))));
			AddDetail(ref dic, "bit_depth", channelInfo.origres.ToString());
			AddDetail(ref dic, "channels", channelInfo.chans.ToString());

			// The type name comes from the BASS channel type. The extension flags then override
			// it, and at most one of them can be true for a given extension.
			string Type = DatabaseController.stringWithChannelType((int)channelInfo.ctype);

			Type = isWMA ? "WMA" : Type;
			Type = isMP4 ? "AAC" : Type;
			Type = isFLAC ? "FLAC" : Type;

			AddDetail(ref dic, "type", Type);			
        
			// result stays 0 for an unsupported extension or when the parser reports failure. In
			// both cases the method returns with only the location and format fields.
			int result = 0;
			insertParameters p = new insertParameters();

			// The parser sets the is… flags on p for each tag chunk it found and fills async.tags
			// with entries carrying Chunk, Name and Value. The blocks below read those.
			ChunkParser async = new ChunkParser();
			System.Collections.Specialized.StringCollection errors = new System.Collections.Specialized.StringCollection();
			// The parser is chosen by lower-cased extension, and several extensions share one
			// parser: .aif/.aiff, .wma/.wmv and .m4a/.mp4/.aac.
			if (fExtension.ToLower().CompareTo(".wav") == 0 || fExtension.ToLower().CompareTo(".bwf") == 0)
			{
				
				result = async.ParseWaveTagsLight(Path, p, errors);


			}
			else if (fExtension.ToLower().CompareTo(".mp3") == 0)
			{
				
				result = async.ParseMp3Tags(Path, p, errors);

			}
			else if (fExtension.ToLower().CompareTo(".ogg") == 0)
			{
				
				result = async.ParseOggTags(Path, p, errors);

			}
			else if (fExtension.ToLower().CompareTo(".aif") == 0)
            {

                result = async.ParseAifTags(Path, p, errors);

            }
            else if (fExtension.ToLower().CompareTo(".aiff") == 0)
            {

                result = async.ParseAifTags(Path, p, errors);

            }
            else if (fExtension.ToLower().CompareTo(".wma") == 0)
			{

                result = async.ParseWmaTags(Path, p, errors);

			}
			else if (fExtension.ToLower().CompareTo(".wmv") == 0)
			{

                result = async.ParseWmaTags(Path, p, errors);

			}
			else if (fExtension.ToLower().CompareTo(".m4a") == 0)
			{

                result = async.ParseMP4Tags(Path, p, errors);

			}
			else if (fExtension.ToLower().CompareTo(".mp4") == 0)
			{

                result = async.ParseMP4Tags(Path, p, errors);

			}
			else if (fExtension.ToLower().CompareTo(".aac") == 0)
			{

                result = async.ParseMP4Tags(Path, p, errors);

			}
			else if (fExtension.ToLower().CompareTo(".flac") == 0)
			{

                result = async.ParseFLACTags(Path, p, errors);

			}
			else
			{
				// An unsupported extension leaves result at 0, so the return below ends the
				// method.
				errors.Add(Path + " unsupported file extension");
			}


			if (result == 0)	return;
			

			// Each block runs only when its flag is set and takes only the tags whose Chunk label
			// matches. CompareTo is case-sensitive, so "Title" and "TITLE" are distinct, which is
			// why the Ogg block uses upper-case names. Blocks run in this order, so a WAV with
			// both ID3v2 and BEXT ends up with the BEXT Description in "description".
			if (p.isWAVId3)
			{
				for (int i = 0; i < async.tags.Count; i++)
				{
					if (async.tags[i].Chunk.CompareTo("WAV.ID3v2") == 0)
					{
						if (async.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref dic, "track_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref dic, "artist", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref dic, "cd_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Comment") == 0)
						{
							AddDetail(ref dic, "description", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref dic, "index", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref dic, "genre", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref dic, "original_date", async.tags[i].Value);
						}
					}
				}
			}

			// BEXT Description replaces any ID3v2 comment written above, and OriginationDate
			// replaces the ID3v2 Year in "original_date".
			if (p.isBext)
			{
				for (int i = 0; i < async.tags.Count; i++)
				{
					if (async.tags[i].Chunk.CompareTo("WAV.BEXT") == 0)
					{
						if (async.tags[i].Name.CompareTo("Description") == 0)
						{
							AddDetail(ref dic, "description", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("OriginationDate") == 0)
						{
							AddDetail(ref dic, "original_date", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("OriginationTime") == 0)
						{
							AddDetail(ref dic, "timecode", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Originator") == 0)
						{
							// The three originator fields are added only when the raw tag value is
							// non-empty.
							if (async.tags[i].Value.Length > 0)
							{
								AddDetail(ref dic, "originator", async.tags[i].Value);
							}
						}
						else if (async.tags[i].Name.CompareTo("OriginatorReference") == 0)
						{
							if (async.tags[i].Value.Length > 0)
							{
								AddDetail(ref dic, "originator_ref", async.tags[i].Value);
							}
						}
						else if (async.tags[i].Name.CompareTo("CodingHistory") == 0)
						{
							if (async.tags[i].Value.Length > 0)
							{
								AddDetail(ref dic, "coding_history", async.tags[i].Value);
							}
						}
					}
				}
			}
			if (p.isMP3IDv1)
			{
				for (int i = 0; i < async.tags.Count; i++)
				{
					if (async.tags[i].Chunk.CompareTo("MP3.ID3v1") == 0)
					{
						if (async.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref dic, "track_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref dic, "artist", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref dic, "cd_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Comment") == 0)
						{
							// This and the other comment assignments below store the value
							// directly rather than through AddDetail. The value is kept untrimmed
							// and stored even when empty, so an empty comment replaces the
							// file-name description.
							dic["description"] = async.tags[i].Value;
						}
						else if (async.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref dic, "index", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref dic, "genre", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref dic, "original_date", async.tags[i].Value);
						}

					}
				}
			}
			if (p.isMP3IDv2)
			{
				for (int i = 0; i < async.tags.Count; i++)
				{
					if (async.tags[i].Chunk.CompareTo("MP3.ID3v2") == 0)
					{
						if (async.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref dic, "track_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref dic, "artist", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref dic, "cd_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Comment") == 0)
						{
							// The ID3v2 comment passes through ChunkParser.ID3v2XMLComment before
							// it is stored.
							dic["description"] = global::ElveZo.Chunks.ChunkParser.ID3v2XMLComment(async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref dic, "index", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref dic, "genre", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref dic, "original_date", async.tags[i].Value);
						}

					}
				}
			}
			if (p.isOgg)
			{
				for (int i = 0; i < async.tags.Count; i++)
				{
					if (async.tags[i].Chunk.CompareTo("OGG.VORBIS") == 0)
					{
						if (async.tags[i].Name.CompareTo("TITLE") == 0)
						{
							AddDetail(ref dic, "track_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("ARTIST") == 0)
						{
							AddDetail(ref dic, "artist", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("ALBUM") == 0)
						{
							AddDetail(ref dic, "cd_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("VERSION") == 0)
						{
							// Ogg VERSION is shown as "take", a field the other formats do not
							// fill.
							AddDetail(ref dic, "take", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("TRACKNUMBER") == 0)
						{
							AddDetail(ref dic, "index", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("DESCRIPTION") == 0)
						{
                            dic["description"] = async.tags[i].Value;
                        }
						else if (async.tags[i].Name.CompareTo("GENRE") == 0)
						{
							AddDetail(ref dic, "genre", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("DATE") == 0)
						{
							AddDetail(ref dic, "original_date", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("LOCATION") == 0)
						{
							AddDetail(ref dic, "location", async.tags[i].Value);
						}
					}
				}
			}

			// Only tags labelled "AIF.ID3v2" are read for AIFF files.
			if (p.isAif)
			{
				for (int i = 0; i < async.tags.Count; i++)
				{
					if (async.tags[i].Chunk.CompareTo("AIF.ID3v2") == 0)
					{
						if (async.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref dic, "track_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref dic, "artist", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref dic, "cd_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Comment") == 0)
						{
							dic["description"] = async.tags[i].Value;
						}
						else if (async.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref dic, "index", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref dic, "genre", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref dic, "original_date", async.tags[i].Value);
						}

					}
				}
			}
			if (p.isWMA)
			{
				for (int i = 0; i < async.tags.Count; i++)
				{
					if (async.tags[i].Chunk.CompareTo("WMA") == 0)
					{
						if (async.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref dic, "track_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref dic, "artist", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref dic, "cd_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Comment") == 0)
						{
                            dic["description"] = async.tags[i].Value;
						}
						else if (async.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref dic, "index", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref dic, "genre", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref dic, "original_date", async.tags[i].Value);
						}
					}
				}
			}
			if (p.isMP4)
			{
				for (int i = 0; i < async.tags.Count; i++)
				{
					if (async.tags[i].Chunk.CompareTo("MP4") == 0)
					{
						if (async.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref dic, "track_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref dic, "artist", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref dic, "cd_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Comment") == 0)
						{
                            dic["description"] = async.tags[i].Value;
						}
						else if (async.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref dic, "index", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref dic, "genre", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Year") == 0)
						{
							AddDetail(ref dic, "original_date", async.tags[i].Value);
						}
					}
				}
			}
			// FLAC maps differently from the other formats. Comment goes to "comments" rather than
			// "description", Track goes to "cue_number" rather than "index", and Version goes to
			// "episode". Contact, Isrc, License and Organization fill originator, unique_id, notes
			// and manufacturer.
			if (p.isFLAC)
			{
				for (int i = 0; i < async.tags.Count; i++)
				{
					if (async.tags[i].Chunk.CompareTo("FLAC") == 0)
					{
						if (async.tags[i].Name.CompareTo("Album") == 0)
						{
							AddDetail(ref dic, "cd_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Artist") == 0)
						{
							AddDetail(ref dic, "artist", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Comment") == 0)
						{
							// "comments" is written directly, so an empty FLAC comment is stored
							// as an empty string.
							dic["comments"] = async.tags[i].Value;
						}
						else if (async.tags[i].Name.CompareTo("Composer") == 0)
						{
							AddDetail(ref dic, "composer", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Contact") == 0)
						{
							AddDetail(ref dic, "originator", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Copyright") == 0)
						{
							AddDetail(ref dic, "copyright", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Date") == 0)
						{
							AddDetail(ref dic, "original_date", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Description") == 0)
						{
							AddDetail(ref dic, "description", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Genre") == 0)
						{
							AddDetail(ref dic, "genre", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Isrc") == 0)
						{
							AddDetail(ref dic, "unique_id", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("License") == 0)
						{
							AddDetail(ref dic, "notes", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Location") == 0)
						{
							AddDetail(ref dic, "location", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Organization") == 0)
						{
							AddDetail(ref dic, "manufacturer", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Publisher") == 0)
						{
							AddDetail(ref dic, "publisher", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Title") == 0)
						{
							AddDetail(ref dic, "track_title", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Track") == 0)
						{
							AddDetail(ref dic, "cue_number", async.tags[i].Value);
						}
						else if (async.tags[i].Name.CompareTo("Version") == 0)
						{
							AddDetail(ref dic, "episode", async.tags[i].Value);
						}
					}
				}
			}

			// Tab state 1 is also the state in which SnapFocus focuses lstTaglist. Only then is
			// the iXML sync point read and added.
			if (self.TabState == 1)//Tag List
			{
				int nSyncSampleNo = 0;

				try
				{
					// The using block disposes the writer even when GetiXMLParameter or the
					// conversion throws.
					using (global::ElveZo.Chunks.Writers.iXMLTailWriter parser = new global::ElveZo.Chunks.Writers.iXMLTailWriter())
					{
						if (parser.Open(Path))
						{
							// nSyncSampleNo stays 0 when Open fails, so "sync_point" is then added
							// as "0". A conversion exception skips the AddDetail and is swallowed.
							nSyncSampleNo = Convert.ToInt32(parser.GetiXMLParameter(iXMLParameterType.STAudioSyncpoint));
						}
					}

					AddDetail(ref dic, "sync_point", nSyncSampleNo.ToString());
				}
				catch { }

				
			}

			
		}


		/// <summary>
		/// These overloads only adapt event-handler signatures to the parameterless SnapFocus.
		/// </summary>
		private void SnapFocus(object sender, SelectionChangedEventArgs e)
		{
			SnapFocus();
		}
		private void SnapFocus(object sender, RoutedEventArgs e)
		{
			SnapFocus();
		}
		public void SnapFocus()
		{
			// TabState selects the control that takes keyboard focus. States 2 and 5, and any
			// value not listed, leave the focus where it is.
			switch (TabState)
			{
				case 0:
					Keyboard.Focus(dataGridResults);
					break;

				case 1:
					Keyboard.Focus(lstTaglist);
					break;

				case 2:
                case 5:
					break;

				case 3:
					Keyboard.Focus(dgdBrowser);
					break;

                case 4:
                    Keyboard.Focus(treePeekTree);
                    break;
            }
		}


		private void SnapFocus(object sender, MouseEventArgs e)
		{
			SnapFocus();
		}
		//------------------------------------------------------------------------------
		private void lstTaglist_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A drag is armed only when the press lands on a list item and at least one taglist
			// row is checked. Otherwise the start point is reset to (0,0), which
			// lstTaglist_MouseMove reads as no drag.
			var item = UIHelpers.TryFindFromPoint<ListViewItem>((UIElement)sender, e.GetPosition(lstTaglist));
			if (item == null) {
                startDragPoint.X = startDragPoint.Y = 0;
                return;
            }

			bool Found = false;
			foreach (DataRow row in taglistFiles.Rows)
			{
				// The "_" column holds the check mark of each row; the loop stops at the first
				// checked one.
				bool selected = Convert.ToBoolean(row["_"]);

				if(selected)
				{
					Found = true;
					break;
				}
			}
			if (!Found)
			{
				startDragPoint.X = startDragPoint.Y = 0;
				return;
			}

			// GetPosition(null) measures from the window, the same reference lstTaglist_MouseMove
			// uses, so the difference between the two points is meaningful.
			startDragPoint = e.GetPosition(null);			
		}
		//------------------------------------------------------------------------------
		private void lstTaglist_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			TagListCount();
		}
		//------------------------------------------------------------------------------
		private void lstTaglist_MouseMove(object sender, MouseEventArgs e)
		{
			// (0,0) is the no-drag marker, so a press exactly at the window origin would also
			// never start a drag.
			if (startDragPoint.X == 0 && startDragPoint.Y == 0)		return;

			Point currentPosition = e.GetPosition(null);
			Vector diff = startDragPoint - currentPosition;

			// Both axes must pass their system drag thresholds, so a move along only one axis does
			// not start a drag.
			if (e.LeftButton == MouseButtonState.Pressed && Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
			{
				// Playback is paused before the files are handed to another application.
				_SoundPlayer.Pause();

				if (lstTaglist.SelectedItems.Count == 0)
				{
					return;
				}

				List<string> filenames = new List<string>();

				// Paths are trimmed and upper-cased before the existence check, so the drop target
				// receives upper-case paths. Each dragged row is unchecked, which keeps a second
				// drag from sending it again, and the count label is refreshed for each one.
				foreach (DataRow row in taglistFiles.Rows)
				{
					string FullPath = row["Name"].ToString().Trim().ToUpper();
					bool selected = Convert.ToBoolean(row["_"]);

					if (selected && File.Exists(FullPath))
					{
						row["_"] = false;
						filenames.Add(FullPath);
						TagListCount();
					}
				}

				// If no checked row pointed at an existing file, no drag starts.
				if(filenames.Count == 0)	return;

                string[] strfilenames = filenames.ToArray();
                string filetype = System.Windows.DataFormats.FileDrop;
                DataObject dataObj = new DataObject(filetype, strfilenames);
				// DoDragDrop returns only after the drop ends. Files are offered as a copy, never
				// a move.
				DragDrop.DoDragDrop(lstTaglist, dataObj, DragDropEffects.Copy);
				e.Handled = true;
			}
		}
		//------------------------------------------------------------------------------
		private void cboSearch1_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A null selection, which occurs while the combo's items are being replaced, is
			// ignored.
			if (cboSearch1.SelectedItem == null)		return;

			settings.strSearch1Field = cboSearch1.SelectedItem.ToString();
			rebuildIndexes();

			// With the thesaurus box checked, the second combo is moved to the same index. When
			// that changes its selection, cboSearch2_SelectionChanged stores field 2 and rebuilds
			// indexes again.
			if (chkThesaurus.IsChecked == true)
			{
				cboSearch2.SelectedIndex = cboSearch1.SelectedIndex;
			}
		}
		//------------------------------------------------------------------------------
		private void cboSearch2_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (cboSearch2.SelectedItem == null)		return;

			// Each combo stores its own settings field, then rebuildIndexes checks all four fields
			// together.
			settings.strSearch2Field = cboSearch2.SelectedItem.ToString();
			rebuildIndexes();
		}
		//------------------------------------------------------------------------------
		private void cboSearch3_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (cboSearch3.SelectedItem == null)		return;

			settings.strSearch3Field = cboSearch3.SelectedItem.ToString();
			rebuildIndexes();
		}
		//------------------------------------------------------------------------------
		private void cboSearch4_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (cboSearch4.SelectedItem == null)		return;

			settings.strSearch4Field = cboSearch4.SelectedItem.ToString();
			rebuildIndexes();
		}

        /// <summary>
        /// Builds the one schema every taglist table uses: "_" is the check mark and "Name" the
        /// full path. ImportRow copies values by column name, so tables built elsewhere need the
        /// same columns.
        /// </summary>
        private DataTable CreateTagListTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("_", typeof(Boolean));
            dt.Columns.Add("Name", typeof(String));
            dt.Columns.Add("Description", typeof(String));
            dt.Columns.Add("Length", typeof(String));
            dt.Columns.Add("Channels", typeof(String));

            return dt;
        }

        //------------------------------------------------------------------------------
        private void mnuTaglistDeleteFileFromList_Click(object sender, RoutedEventArgs e)
        {
            // Removes the files of GetFilesInfo from the taglist and then selects the entry that
            // came after the last removed one. The first loop keeps unmatched rows and records in
            // currentFile the last matched path in table order. Matching ignores case and
            // surrounding spaces.
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();

            List<SelectedRow> files = GetFilesInfo();

            DataTable newDataTable = CreateTagListTable();

            string currentFile = "";
            bool found = false;
            bool foundNew = false;

            foreach (DataRow tagListRow in taglistFiles.Rows)
            {
                found = false;
                foreach (SelectedRow file in files)
                {
                    if (tagListRow["Name"].ToString().Trim().ToUpper().CompareTo(file.sFullPath.Trim().ToUpper()) == 0)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    newDataTable.ImportRow(tagListRow);
                }
                else
                {
                    currentFile = tagListRow["Name"].ToString().Trim().ToUpper();
                }
            }

            found = foundNew = false;
            // lstTaglist.Items still shows the old rows here. With A, B, C listed and B removed,
            // the item after B is C, so foundNew is set and C is selected after the rebuild.
            // Removing the last item leaves foundNew false.
            foreach (DataRowView mynewrow in lstTaglist.Items)
            {
                DataRow tagListRow = mynewrow.Row;

                string FullPath = tagListRow["Name"].ToString().Trim().ToUpper();
                if (!found)
                {
                    if (FullPath.CompareTo(currentFile) == 0)
                    {
                        found = true;
                    }
                }
                else
                {
                    currentFile = FullPath;
                    foundNew = true;
                    break;
                }
            }

            newDataTable.AcceptChanges();

            // An unchanged row count means none of the selected files was in the taglist, so
            // nothing is touched.
            if (newDataTable.Rows.Count == taglistFiles.Rows.Count)
            {
                return;
            }

            // taglistFiles is emptied and refilled in place rather than replaced, so lstTaglist
            // stays bound to the same table object.
            taglistFiles.Clear();
            foreach (DataRow tagListRow in newDataTable.Rows)
            {
                taglistFiles.ImportRow(tagListRow);
            }
            taglistFiles.AcceptChanges();


            if (foundNew)
            {
                foreach (DataRowView newRow in lstTaglist.Items)
                {
                    DataRow tagListRow = newRow.Row;

                    if (tagListRow["Name"].ToString().Trim().ToUpper().CompareTo(currentFile) == 0)
                    {
                        lstTaglist.SelectedItem = newRow;
                        break;
                    }
                }
            }
            else
            {
                // Without a following entry, the first item of dataGridResults is assigned as the
                // selection and the loop stops.
                foreach(DataRowView newRow in (IEnumerable)dataGridResults.Items)
                {
                    lstTaglist.SelectedItem = newRow;
                    break;
                }
            }

            lstTaglist.Focus();
            
            TagListCount();
        }
		//------------------------------------------------------------------------------
		private void mnuTagListDeleteFileFromDisk_Click(object sender, RoutedEventArgs e)
        {
            // Follows the same steps as removing from the list. DeleteFiles is reached only after
            // at least one selected file was found in the taglist, and it runs before the table is
            // rebuilt.
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();

            List<SelectedRow> files = GetFilesInfo();

            DataTable newDataTable = CreateTagListTable();

            string currentFile = "";
            bool found = false;
            bool foundNew = false;

            foreach (DataRow tagListRow in taglistFiles.Rows)
            {
                found = false;
                foreach (SelectedRow file in files)
                {
                    if (tagListRow["Name"].ToString().Trim().ToUpper().CompareTo(file.sFullPath.Trim().ToUpper()) == 0)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    newDataTable.ImportRow(tagListRow);
                }
                else
                {
                    currentFile = tagListRow["Name"].ToString().Trim().ToUpper();
                }
            }

            found = foundNew = false;
            foreach (DataRowView mynewrow in lstTaglist.Items)
            {
                DataRow tagListRow = mynewrow.Row;

                string FullPath = tagListRow["Name"].ToString().Trim().ToUpper();
                if (!found)
                {
                    if (FullPath.CompareTo(currentFile) == 0)
                    {
                        found = true;
                    }
                }
                else
                {
                    currentFile = FullPath;
                    foundNew = true;
                    break;
                }
            }

            newDataTable.AcceptChanges();

            if (newDataTable.Rows.Count == taglistFiles.Rows.Count)
            {
                return;
            }
            DeleteFiles();

            taglistFiles.Clear();
            foreach (DataRow tagListRow in newDataTable.Rows)
            {
                taglistFiles.ImportRow(tagListRow);
            }
            taglistFiles.AcceptChanges();


            if (foundNew)
            {
                foreach (DataRowView newRow in lstTaglist.Items)
                {
                    DataRow tagListRow = newRow.Row;
                    if (tagListRow["Name"].ToString().Trim().ToUpper().CompareTo(currentFile) == 0)
                    {
                        lstTaglist.SelectedItem = newRow;
                        break;
                    }
                }
            }
            else
            {
                foreach (DataRowView newRow in (IEnumerable)dataGridResults.Items)
                {
                    lstTaglist.SelectedItem = newRow;
                    break;
                }
            }

            System.Windows.Input.Keyboard.Focus(lstTaglist);

            TagListCount();
        }

        #region Details pane

        /// <summary>
        /// True once the details grid shows a sound; editing is refused before that.
        /// </summary>
        public bool BIsDrawn = false;

        /// <summary>
        /// True while a cloud pack preview (not a database record) is shown.
        /// </summary>
        public bool IsPreviewCloud = false;

        /// <summary>
        /// Adds a field to the details being collected. Empty values are skipped, and a later
        /// non-empty value of a field overwrites an earlier one, as in the import.
        /// </summary>
        public void AddDetail(ref Dictionary<string, string> dic, string key, string value)
        {
            // Null or zero characters and spaces are trimmed from both ends, so a padded
            // fixed-width tag such as "Title\0\0 " is stored as "Title". A value of only padding,
            // such as "\0\0", becomes empty and leaves any earlier value in place.
            if (dic == null || string.IsNullOrEmpty(key) || value == null)
                return;
            value = value.Trim('\0', ' ');
            if (value.Length == 0)
                return;
            dic[key] = value;
        }

        /// <summary>
        /// Shows the details of row (null: the selected item): its database record, or for a
        /// file outside the database the tags read from the file. The fields shown are all
        /// detail fields, or the user's own list when the details view is "defined".
        /// </summary>
        public void loadDetailsGrid(SelectedRow row)
        {
            // A null row is replaced by the current selection. A positive id reads the database;
            // otherwise a row with a source file name is read from disk through
            // FillDetailsWorker_FillDetails, synchronously on the calling thread. When neither
            // applies, dic stays null and the pane is cleared.
            if (row == null)
                row = GetFileInfo();
            Dictionary<string, string> dic = null;
            string id = "";
            if (row != null && row.id > 0)
            {
                dic = dbc.getRecordFromDB(row.id);
                id = row.id.ToString();
            }
            else if (row != null && !string.IsNullOrEmpty(row.sSourceFilename))
            {
                DoWorkEventArgs args = new DoWorkEventArgs(row.sFullPath);
                FillDetailsWorker_FillDetails(this, args);
                dic = args.Result as Dictionary<string, string>;
            }
            if (dic == null || dic.Count == 0)
            {
                ClearDetails();
                return;
            }

            IEnumerable<string> fields = settings.detailsFieldsString;
            if (settings.detailsFieldsViewType.Equals("defined"))
            {
                // An empty user-defined list falls back to the default list. Splitting drops blank
                // entries and trims the rest, so "track_title, ,artist" yields track_title and
                // artist.
                string defined = settings.detailsUserDefinedFields != "" ? settings.detailsUserDefinedFields : settings.defaultDetailsFieldsForUserDefined;
                fields = defined.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim());
            }

            // This takes the same lock as ClearDetails. Rows follow the order of the field list,
            // and a field missing from dic shows as an empty value. The id column is empty for
            // files read from disk.
            lock (detailsTable)
            {
                detailsTable.Rows.Clear();
                foreach (string field in fields)
                {
                    string value;
                    if (!dic.TryGetValue(field, out value))
                        value = "";
                    // Only the folder field is decrypted, and only when Encryption.IsEncrypt
                    // recognises the value.
                    if (field == "folder" && Encryption.IsEncrypt(value))
                        value = Encryption.Decrypt(value);
                    // The readers of the Field column take the name with spaces, case ignored.
                    detailsTable.Rows.Add(field.Replace("_", " "), value, id);
                }
            }
            // row is non-null here, because a null row leaves dic null and returns above. A
            // failure while reading the cover image is logged as a warning and leaves the details
            // shown.
            BIsDrawn = true;
            try
            {
                imgID3.Source = null;
                ReadImageFromFile(row.sFullPath);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Warning, "loadDetailsGrid: cover " + ex.Message);
            }
        }

        /// <summary>
        /// Empties the details grid and the cover image.
        /// </summary>
        public void ClearDetails()
        {
            // Clearing takes the same lock as loadDetailsGrid and resets BIsDrawn, so editing is
            // refused until details are drawn again.
            lock (detailsTable)
            {
                detailsTable.Rows.Clear();
            }
            BIsDrawn = false;
            if (imgID3 != null)
                imgID3.Source = null;
        }

        #endregion Details pane

        #region iXML field bits

        /// <summary>
        /// The iXML fields iXMLTailWriter tracks, one bit each (the bits of iXMLParameterType).
        /// </summary>
        public const ulong HEAD_BIT_FILENAME = (ulong)iXMLParameterType.NOTE;
        /// <summary>
        /// Each constant is the enum value cast to ulong, and the value counts more than the name.
        /// HEAD_BIT_FILENAME is NOTE, HEAD_BIT_IXML_MEDIA_LIBRARYLOCATION is
        /// STMediaRecordingLocation, and HEAD_BIT_IXML_MEDIA_UNIQ_ID is STMediaTemplateCategory.
        /// </summary>
        public const ulong HEAD_BIT_PROJECT = (ulong)iXMLParameterType.PROJECT;
        public const ulong HEAD_BIT_TAPE = (ulong)iXMLParameterType.TAPE;
        public const ulong HEAD_BIT_SCENE = (ulong)iXMLParameterType.SCENE;
        public const ulong HEAD_BIT_IXML_TIMECODE_RATE = (ulong)iXMLParameterType.TIMECODE_RATE;
        public const ulong HEAD_BIT_IXML_TIMECODE_FLAG = (ulong)iXMLParameterType.TIMECODE_FLAG;
        public const ulong HEAD_BIT_BWF_CODING_HISTORY = (ulong)iXMLParameterType.BWFCodingHistory;
        public const ulong HEAD_BIT_BWF_DESCRIPTION = (ulong)iXMLParameterType.BWFDescription;
        public const ulong HEAD_BIT_BWF_ORIG_DATE = (ulong)iXMLParameterType.BWFOrigDate;
        public const ulong HEAD_BIT_BWF_TIME_ORIGIN = (ulong)iXMLParameterType.BWFOrigTime;
        public const ulong HEAD_BIT_BWF_ORIGINATOR_REF = (ulong)iXMLParameterType.BWFOriginatorRef;
        public const ulong HEAD_BIT_BWF_ORIGINATOR = (ulong)iXMLParameterType.BWFOriginator;
        public const ulong HEAD_BIT_BWF_TIMECODE_LOW = (ulong)iXMLParameterType.BWFTimeReferenceLow;
        public const ulong HEAD_BIT_BWF_TIMECODE_HIGH = (ulong)iXMLParameterType.BWFTimeReferenceHigh;
        public const ulong HEAD_BIT_IXML_MEDIA_ALBUM = (ulong)iXMLParameterType.STMediaAlbum;
        public const ulong HEAD_BIT_IXML_MEDIA_CDNAME = (ulong)iXMLParameterType.STAudioCDName;
        public const ulong HEAD_BIT_IXML_MEDIA_COMMENT = (ulong)iXMLParameterType.STMediaComment;
        public const ulong HEAD_BIT_IXML_MEDIA_ACTOR = (ulong)iXMLParameterType.STAudioActor;
        public const ulong HEAD_BIT_IXML_MEDIA_CATEGORYPOST = (ulong)iXMLParameterType.STMediaCategoryPost;
        public const ulong HEAD_BIT_IXML_MEDIA_MUSICALCATEGORY = (ulong)iXMLParameterType.STMusicalCategory;
        public const ulong HEAD_BIT_IXML_MEDIA_TRACKNUMBER = (ulong)iXMLParameterType.STMediaTrackNumber;
        public const ulong HEAD_BIT_IXML_MEDIA_COMPANY = (ulong)iXMLParameterType.STMediaCompany;
        public const ulong HEAD_BIT_IXML_MEDIA_LIBRARYNAME = (ulong)iXMLParameterType.STMediaLibraryName;
        public const ulong HEAD_BIT_IXML_MEDIA_LIBRARYLOCATION = (ulong)iXMLParameterType.STMediaRecordingLocation;
        public const ulong HEAD_BIT_IXML_MEDIA_TRACKTITLE = (ulong)iXMLParameterType.STMediaTrackTitle;
        public const ulong HEAD_BIT_IXML_MEDIA_ARTIST = (ulong)iXMLParameterType.STMediaArtist;
        public const ulong HEAD_BIT_IXML_MEDIA_SOUNDEDITOR = (ulong)iXMLParameterType.STAudioSoundEditor;
        public const ulong HEAD_BIT_IXML_MEDIA_GENRE = (ulong)iXMLParameterType.STMediaGenre;
        public const ulong HEAD_BIT_IXML_MEDIA_EPISODE = (ulong)iXMLParameterType.STAudioEpisode;
        public const ulong HEAD_BIT_IXML_MEDIA_RATING = (ulong)iXMLParameterType.STMediaRating;
        public const ulong HEAD_BIT_IXML_MEDIA_SYNCPOINT = (ulong)iXMLParameterType.STAudioSyncpoint;
        public const ulong HEAD_BIT_IXML_MEDIA_MANUFACTURER = (ulong)iXMLParameterType.STMediaLibraryManufacturerName;
        public const ulong HEAD_BIT_IXML_MEDIA_COPYRIGHT = (ulong)iXMLParameterType.STSmfCopyRight;
        public const ulong HEAD_BIT_IXML_MEDIA_MIXER = (ulong)iXMLParameterType.STAudioSoundMixer;
        public const ulong HEAD_BIT_IXML_MEDIA_INSTRUMENT = (ulong)iXMLParameterType.STMusicalInstrument;
        public const ulong HEAD_BIT_IXML_MEDIA_METHOD = (ulong)iXMLParameterType.STMediaRecordingMethod;
        public const ulong HEAD_BIT_IXML_MEDIA_MUSICAL_CHARACTER = (ulong)iXMLParameterType.STMusicalCharacter;
        public const ulong HEAD_BIT_IXML_MEDIA_MUSICAL_TEMPO = (ulong)iXMLParameterType.STMusicalTempo;
        public const ulong HEAD_BIT_IXML_MEDIA_UNIQ_ID = (ulong)iXMLParameterType.STMediaTemplateCategory;
        public const ulong HEAD_BIT_IXML_MEDIA_MUSICAL_STYLE = (ulong)iXMLParameterType.STMusicalStyle;

        #endregion iXML field bits


        #region Search indexes

        /// <summary>
        /// The index of the sound table that serves each combined search field.
        /// </summary>
        private static readonly Dictionary<string, string[]> searchFieldIndexes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Description+Filename", new[] { "index_sound_desc_fname", "description, filename" } },
            { "Desc+FName+Category", new[] { "index_sound_desc_fname_category", "description, filename, category" } },
            { "Desc+FName+Directory", new[] { "index_sound_desc_fname_dir", "description, filename, directory" } },
            { "Desc+FName+Folder", new[] { "index_sound_desc_fname_folder", "description, filename, folder" } },
            { "Description+Keywords", new[] { "index_sound_desc_keyword", "description, keywords" } },
            { "Filename+Folder", new[] { "index_sound_fname_folder", "filename, folder" } },
            { "FName+Desc+Kwrds", new[] { "index_sound_desc_fname_kwrds", "description, filename, keywords" } },
            { "FName+Desc+Cat+Kwrds", new[] { "index_sound_desc_fname_cat_kwrds", "description, filename, category, keywords" } },
        };

        /// <summary>
        /// After a search field was chosen: the index for each combined field in use is created
        /// on a local database when missing, and the index menu shows the indexes present.
        /// </summary>
        private void rebuildIndexes()
        {
            // Indexes are created only on an SQLite connection with an open database object;
            // otherwise nothing happens, not even the menu refresh.
            if (clsGetConnection.whichCon != "sqlite" || dbc == null || dbc.dbConnection == null)
                return;
            // Keys are matched case-insensitively; a field with no entry, such as a single column,
            // needs no index. "Filename+Folder" runs CREATE INDEX IF NOT EXISTS
            // index_sound_fname_folder ON sound (filename, folder). An index that already exists
            // is skipped before the query.
            foreach (string field in new[] { settings.strSearch1Field, settings.strSearch2Field, settings.strSearch3Field, settings.strSearch4Field })
            {
                string[] index;
                if (field == null || !searchFieldIndexes.TryGetValue(field, out index))
                    continue;
                if (dbc.ExistTable(index[0], "index"))
                    continue;
                // The wait cursor is shown only while a missing index is being built, then reset.
                Cursor = Cursors.Wait;
                dbc.ExecuteQuery("CREATE INDEX IF NOT EXISTS " + index[0] + " ON sound (" + index[1] + ")", null);
                Cursor = null;
                Utils.LogWrite(LogEventType.Information, "rebuildIndexes: " + index[0]);
            }
            // The index menu's check marks are refreshed after the loop, whether or not anything
            // was created.
            ResetSubIndexMenuCheckState();
        }

        #endregion Search indexes

        #region Taglist

        /// <summary>
        /// The window-relative point of the last press that armed a drag; (0,0) means no drag is
        /// armed.
        /// </summary>
        private Point startDragPoint;

        /// <summary>
        /// T adds the current sound, Ctrl+T every selected sound, to the taglist (checked, once
        /// each).
        /// </summary>
        private void AddToTaglist(bool allSelected)
        {
            // The table is created and bound to lstTaglist on first use. Later changes refill this
            // same object so the binding stays valid.
            if (taglistFiles == null)
            {
                taglistFiles = CreateTagListTable();
                lstTaglist.DataContext = taglistFiles;
            }
            // Without allSelected, only the current row is taken; a null result is skipped by the
            // loop.
            List<SelectedRow> rows = allSelected ? GetFilesInfo() : new List<SelectedRow> { GetFileInfo() };
            int added = 0;
            foreach (SelectedRow row in rows)
            {
                if (row == null || string.IsNullOrEmpty(row.sSourceFilename))
                    continue;
                string fullPath = row.sFullPath;
                // Duplicates are found by trimmed path, ignoring case, so "C:\a.wav" and "c:\A.WAV
                // " count as the same entry.
                bool exists = taglistFiles.Rows.Cast<DataRow>().Any(r => string.Compare(r["Name"].ToString().Trim(), fullPath.Trim(), StringComparison.OrdinalIgnoreCase) == 0);
                if (exists)
                    continue;
                DataRow newRow = taglistFiles.NewRow();
                newRow["_"] = true;
                newRow["Name"] = fullPath;
                newRow["Description"] = row.sDescription;
                // Length is looked up in the database only for rows with a positive id; files
                // outside the database show an empty length.
                newRow["Length"] = row.id > 0 ? dbc.getValueFromDB("length", row.id) : "";
                newRow["Channels"] = row.channels.ToString();
                taglistFiles.Rows.Add(newRow);
                added++;
            }
            // Accepting changes marks the new rows Unchanged, so later counts and imports see them
            // as ordinary rows.
            taglistFiles.AcceptChanges();
            TagListCount();
            // The message reports "Already in Taglist!" whenever nothing was added, including when
            // every row was skipped for lacking a file name.
            ShowInfoStripMessage(added > 0 ? "Added to Taglist!" : "Already in Taglist!");
        }

        /// <summary>
        /// Shows checked / total entries of the taglist.
        /// </summary>
        private void TagListCount()
        {
            int total = taglistFiles == null ? 0 : taglistFiles.Rows.Count;
            // Rows marked Deleted or with a null check value are not counted, so "2 / 5" means two
            // checked entries out of five.
            int tagged = taglistFiles == null ? 0 : taglistFiles.Rows.Cast<DataRow>().Count(r => r.RowState != DataRowState.Deleted && r["_"] != DBNull.Value && Convert.ToBoolean(r["_"]));
            lblTaglistCount.Content = string.Format("{0} / {1}", tagged, total);
            // The label is hidden while the taglist is empty or missing.
            lblTaglistCount.Visibility = total > 0 ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Prepares the taglist menu before it is shown: playback pauses, an entry is selected
        /// so the menu acts on something, and the count is current.
        /// </summary>
        private void btnTaglistActions_Click(object sender, RoutedEventArgs e)
        {
            _SoundPlayer.Pause();
            // When nothing is selected, the first entry is selected so the menu commands have a
            // target; an empty list stays unselected.
            if (lstTaglist.SelectedItems.Count == 0 && lstTaglist.Items.Count > 0)
                lstTaglist.SelectedIndex = 0;
            grdMenuTaglist.Visibility = Visibility.Visible;
            TagListCount();
        }

        /// <summary>
        /// The checked taglist entries whose file exists, as rows to transfer.
        /// </summary>
        private List<SelectedRow> TaglistCheckedRows()
        {
            var rows = new List<SelectedRow>();
            if (taglistFiles == null)
                return rows;
            foreach (DataRow row in taglistFiles.Rows)
            {
                // Unchecked rows, rows with a null check value and rows whose file no longer
                // exists are left out.
                if (row["_"] == DBNull.Value || !Convert.ToBoolean(row["_"]))
                    continue;
                string fullPath = row["Name"].ToString().Trim();
                if (!File.Exists(fullPath))
                    continue;
                var item = new SelectedRow();
                // The full path is split into folder and file name. Channels is kept only when the
                // text parses as an integer, and the sample rate is filled by getSampleRate on the
                // new row.
                item.sFolder = Path.GetDirectoryName(fullPath);
                item.sSourceFilename = Path.GetFileName(fullPath);
                item.sDescription = row["Description"].ToString();
                int channels;
                if (int.TryParse(row["Channels"].ToString(), out channels))
                    item.channels = channels;
                item.getSampleRate();
                rows.Add(item);
            }
            return rows;
        }

        /// <summary>
        /// Shift+S: spots the checked taglist entries.
        /// </summary>
        private void mnuTaglistSpotCheckedToTrack_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();
            List<SelectedRow> rows = TaglistCheckedRows();
            // With no checked, existing file, the user gets a mark message and a beep instead of
            // an empty spot.
            if (rows.Count == 0)
            {
                SetMark("Nothing Checked in Taglist!");
                SystemSounds.Beep.Play();
                return;
            }
            SpotToTrack(rows);
        }

        /// <summary>
        /// Shift+X: transfers the checked taglist entries to the pool / bin.
        /// </summary>
        private void mnuTaglistXferCheckedToPool_Click(object sender, RoutedEventArgs e)
        {
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();
            List<SelectedRow> rows = TaglistCheckedRows();
            // Same check as spotting: with no checked, existing file, nothing is transferred.
            if (rows.Count == 0)
            {
                SetMark("Nothing Checked in Taglist!");
                SystemSounds.Beep.Play();
                return;
            }
            XferToPool(rows);
        }

        #endregion


    }
}
