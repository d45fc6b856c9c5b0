using System;
using System.Text;

namespace ElveZo.Chunks
{
	///<summary>
	///The "iXML" chunk: a BWFXML document held by the iXML helper (Common.cs). Root values
	///(NOTE, PROJECT, SCENE, TAPE, TAKE), SPEED values, the BEXT mirror and the Steinberg ATTR_LIST
	///are exposed as strings, never null. data and len follow every change.
	///</summary>
	public class iXmlChunk : Chunk
	{
		private const string ROOT = "BWFXML";
		private const string SPEED = "BWFXML/SPEED";
		private const string BEXT = "BWFXML/BEXT";
		private const string FILE_SET = "BWFXML/FILE_SET";

		private iXML xml = new iXML();

		///<summary>
		///A new, empty BWFXML document.
		///</summary>
		public iXmlChunk()
		{
			signature = "iXML";
			LoadEmpty();
			Update();
		}

		public iXmlChunk(Chunk source) : base(source)
		{
			// The body may carry zero padding after the document.
			int n = Math.Min(len, data.Length);
			while (n > 0 && data[n - 1] == 0)
				n--;
			byte[] body = new byte[n];
			Buffer.BlockCopy(data, 0, body, 0, n);

			xml.loadFromMemory(body);
			if (!xml.SubkeyExists("/", ROOT))
			{
				// Not a BWFXML document: start from an empty one.
				LoadEmpty();
				Update();
			}
		}

		private void LoadEmpty()
		{
			xml.loadFromMemory(Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><BWFXML><IXML_VERSION>1.61</IXML_VERSION></BWFXML>"));
		}

		private void Update()
		{
			data = Encoding.UTF8.GetBytes(xml.saveToString());
			len = data.Length;
		}

		private string Get(string path, string key)
		{
			return xml.GetValue(key, path);
		}

		private void Set(string path, string key, string value)
		{
			value = value ?? "";
			if (path != ROOT)
			{
				// Creates BWFXML/<section> when it is missing.
				xml.AddKey(path.Substring(ROOT.Length + 1), "");
			}
			xml.SetValue(key, path, value);
			Update();
		}

		private string GetSt(string name)
		{
			return xml.GetSteinbergValue(name);
		}

		private void SetSt(string name, string value)
		{
			// Creates BWFXML/STEINBERG/ATTR_LIST when it is missing.
			xml.AddSubkey("STEINBERG", "ATTR_LIST", "");
			xml.SetSteinbergValue(name, value ?? "");
			Update();
		}

		///<summary>
		///Copies the bext values into the BEXT section.
		///</summary>
		public void BWF_Add(BextChunk bext)
		{
			if (bext == null)
				return;
			BWF_Description = bext.Description;
			BWF_Originator = bext.Originator;
			BWF_Originator_Ref = bext.OriginatorReference;
			BWF_Orig_Date = bext.OriginationDate;
			BWF_Orig_Time = bext.OriginationTime;
			BWF_TimeReferenceLow = bext.TimeReferenceLow.ToString();
			BWF_TimeReferenceHigh = bext.TimeReferenceHigh.ToString();
			BWF_Coding_History = bext.CodingHistory;
		}

		public string NOTE { get { return Get(ROOT, "NOTE"); } set { Set(ROOT, "NOTE", value); } }
		public string PROJECT { get { return Get(ROOT, "PROJECT"); } set { Set(ROOT, "PROJECT", value); } }
		public string SCENE { get { return Get(ROOT, "SCENE"); } set { Set(ROOT, "SCENE", value); } }
		public string TAPE { get { return Get(ROOT, "TAPE"); } set { Set(ROOT, "TAPE", value); } }
		public string TAKE { get { return Get(ROOT, "TAKE"); } set { Set(ROOT, "TAKE", value); } }
		public string TIMECODE_RATE { get { return Get(SPEED, "TIMECODE_RATE"); } set { Set(SPEED, "TIMECODE_RATE", value); } }
		public string TIMECODE_FLAG { get { return Get(SPEED, "TIMECODE_FLAG"); } set { Set(SPEED, "TIMECODE_FLAG", value); } }

		public string BWF_Description { get { return Get(BEXT, "BWF_DESCRIPTION"); } set { Set(BEXT, "BWF_DESCRIPTION", value); } }
		public string BWF_Originator { get { return Get(BEXT, "BWF_ORIGINATOR"); } set { Set(BEXT, "BWF_ORIGINATOR", value); } }
		public string BWF_Originator_Ref { get { return Get(BEXT, "BWF_ORIGINATOR_REFERENCE"); } set { Set(BEXT, "BWF_ORIGINATOR_REFERENCE", value); } }
		public string BWF_Orig_Date { get { return Get(BEXT, "BWF_ORIGINATION_DATE"); } set { Set(BEXT, "BWF_ORIGINATION_DATE", value); } }
		public string BWF_Orig_Time { get { return Get(BEXT, "BWF_ORIGINATION_TIME"); } set { Set(BEXT, "BWF_ORIGINATION_TIME", value); } }
		public string BWF_TimeReferenceLow { get { return Get(BEXT, "BWF_TIME_REFERENCE_LOW"); } set { Set(BEXT, "BWF_TIME_REFERENCE_LOW", value); } }
		public string BWF_TimeReferenceHigh { get { return Get(BEXT, "BWF_TIME_REFERENCE_HIGH"); } set { Set(BEXT, "BWF_TIME_REFERENCE_HIGH", value); } }
		public string BWF_Coding_History { get { return Get(BEXT, "BWF_CODING_HISTORY"); } set { Set(BEXT, "BWF_CODING_HISTORY", value); } }
		public string BWF_File_Set_Total_Files { get { return Get(FILE_SET, "TOTAL_FILES"); } set { Set(FILE_SET, "TOTAL_FILES", value); } }

		public string MediaAlbum { get { return GetSt("MediaAlbum"); } set { SetSt("MediaAlbum", value); } }
		public string MediaArtist { get { return GetSt("MediaArtist"); } set { SetSt("MediaArtist", value); } }
		public string MediaComment { get { return GetSt("MediaComment"); } set { SetSt("MediaComment", value); } }
		public string MediaCompany { get { return GetSt("MediaCompany"); } set { SetSt("MediaCompany", value); } }
		public string MediaGenre { get { return GetSt("MediaGenre"); } set { SetSt("MediaGenre", value); } }
		public string MediaLibraryName { get { return GetSt("MediaLibraryName"); } set { SetSt("MediaLibraryName", value); } }
		public string MediaLibraryManufacturerName { get { return GetSt("MediaLibraryManufacturerName"); } set { SetSt("MediaLibraryManufacturerName", value); } }
		public string MediaRating { get { return GetSt("MediaRating"); } set { SetSt("MediaRating", value); } }
		public string MediaRecordingLocation { get { return GetSt("MediaRecordingLocation"); } set { SetSt("MediaRecordingLocation", value); } }
		public string MediaRecordingMethod { get { return GetSt("MediaRecordingMethod"); } set { SetSt("MediaRecordingMethod", value); } }
		public string MediaTrackNumber { get { return GetSt("MediaTrackNumber"); } set { SetSt("MediaTrackNumber", value); } }
		public string MediaTrackTitle { get { return GetSt("MediaTrackTitle"); } set { SetSt("MediaTrackTitle", value); } }
		public string MediaCategoryPost { get { return GetSt("MediaCategoryPost"); } set { SetSt("MediaCategoryPost", value); } }
		public string MediaTemplateCategory { get { return GetSt("MediaTemplateCategory"); } set { SetSt("MediaTemplateCategory", value); } }
		public string AudioActor { get { return GetSt("AudioActor"); } set { SetSt("AudioActor", value); } }
		public string AudioCDName { get { return GetSt("AudioCDName"); } set { SetSt("AudioCDName", value); } }
		public string AudioEpisode { get { return GetSt("AudioEpisode"); } set { SetSt("AudioEpisode", value); } }
		public string AudioSoundEditor { get { return GetSt("AudioSoundEditor"); } set { SetSt("AudioSoundEditor", value); } }
		public string AudioSoundMixer { get { return GetSt("AudioSoundMixer"); } set { SetSt("AudioSoundMixer", value); } }
		public string AudioSyncpoint { get { return GetSt("AudioSyncpoint"); } set { SetSt("AudioSyncpoint", value); } }
		public string MusicalCategory { get { return GetSt("MusicalCategory"); } set { SetSt("MusicalCategory", value); } }
		public string MusicalCharacter { get { return GetSt("MusicalCharacter"); } set { SetSt("MusicalCharacter", value); } }
		public string MusicalInstrument { get { return GetSt("MusicalInstrument"); } set { SetSt("MusicalInstrument", value); } }
		public string MusicalStyle { get { return GetSt("MusicalStyle"); } set { SetSt("MusicalStyle", value); } }
		public string MusicalTempo { get { return GetSt("MusicalTempo"); } set { SetSt("MusicalTempo", value); } }
		public string SmfCopyRight { get { return GetSt("SmfCopyRight"); } set { SetSt("SmfCopyRight", value); } }
	}
}
