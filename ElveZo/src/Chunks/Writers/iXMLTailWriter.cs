/*
 * Reads a WAV or AIFF file's chunk list and its iXML chunk, and keeps a bitmask of which metadata
 * fields are present. Callers change iXML values directly or fill them from a details table, the
 * results grid, a database row or a name-value record, and then write the iXML back into the file.
 * Open must succeed first: it sets the open flag that Get, Set and Write check, and records
 * whether an iXML chunk exists and whether it is the last chunk. Write uses those two facts to
 * append a new chunk, overwrite the file's tail in place, or rebuild the whole file in a temporary
 * copy that then replaces the original. Column and field names reach iXML types through one
 * normalised name map, and each accepted value ORs its type into the bitmask.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows;
using System.Data;

namespace ElveZo.Chunks.Writers
{
    /// <summary>
    /// Holds one audio file's chunk list and iXML chunk between Open and Write. Every file access
    /// happens inside Open, Write, Append or Replace, and each of these opens and closes its own
    /// streams, so no handle stays open between calls. Close and Dispose therefore only reset state
    /// through Clear.
    /// </summary>
    public class iXMLTailWriter : IDisposable
    {
        /// <summary>
        /// Path given to Open. Write, Append and Replace reopen the file by this name, and the
        /// Utils type checks on it pick the WAV or AIFF branch everywhere.
        /// </summary>
        private string fName;
        /// <summary>
        /// The iXML chunk being edited. Open sets it to a parsed copy of the file's iXML chunk, or
        /// to a new empty chunk when there is none. Every Get and Set goes through it, and Write
        /// serialises it.
        /// </summary>
        private iXmlChunk ixml;
        /// <summary>
        /// Bitmask of fields marked present. Open sets bits for non-empty iXML values plus a fixed
        /// base set. The Fill methods OR in the value returned by GetiXMLParameterType, so
        /// iXMLParameterType values are used directly as bits here.
        /// </summary>
        private ulong fields;
        /// <summary>
        /// Position of the iXML chunk in chunkList, or -1 when none was found. If the file has
        /// several iXML chunks, the later one overwrites the earlier one, so this holds the last
        /// position.
        /// </summary>
        private int index;
        /// <summary>
        /// True when Open found an iXML chunk. When it is false, Write appends a new chunk instead
        /// of replacing one.
        /// </summary>
        private bool exists;
        /// <summary>
        /// True when the iXML chunk is the final chunk, which lets Write cut the file at that chunk
        /// and write the new one in its place.
        /// </summary>
        private bool last;
        /// <summary>
        /// Set only at the end of a successful Open and reset by Clear. Get, Set and Write refuse
        /// to work while it is false.
        /// </summary>
        private bool open;
        /// <summary>
        /// Writeable switches, set true by the constructor and left untouched by Clear, so they
        /// survive reopening. When one is false and its chunk exists, Write cannot use Append or
        /// Replace. It falls through to the full rewrite, which leaves that chunk out.
        /// </summary>
        private bool _isBextWriteable;
        private bool _isId3Writeable;
        private bool _isAxmlWriteable;


        /// <summary>
        /// WAV format header filled in Open. Append reads wBlockAlign from it and frequency reads
        /// dwSampleRate. Clear does not reset it.
        /// </summary>
        private WAVHDR wav;
        /// <summary>
        /// COMM chunk of an AIFF file, filled in Open. frequency reads its sample rate.
        /// </summary>
        private CommChunk comm;

        /// <summary>
        /// Every chunk read by Open, in file order; AIFF chunks of size 0 are left out. Append and
        /// Replace use its last element to find where the file's tail begins.
        /// </summary>
        private List<Chunk> chunkList;

        private const string className = "iXMLTailWriter";

        /// <summary>
        /// Largest number of bytes read per pass when Write copies sample data, both for the WAV
        /// data chunk and for the AIFF SSND chunk.
        /// </summary>
        private const int READ_SIZE = 196608;

        /// <summary>
        /// Flag values scanned by isRootField. Each entry is tested as a whole against a mask.
        /// </summary>
        private static ulong[] rootfields = { WindowMain.HEAD_BIT_FILENAME, WindowMain.HEAD_BIT_PROJECT, WindowMain.HEAD_BIT_TAPE, WindowMain.HEAD_BIT_SCENE,
                                            64UL, WindowMain.HEAD_BIT_IXML_TIMECODE_FLAG, WindowMain.HEAD_BIT_IXML_TIMECODE_RATE
                                          };

        private static ulong[] bwffields = { WindowMain.HEAD_BIT_BWF_CODING_HISTORY, WindowMain.HEAD_BIT_BWF_DESCRIPTION, WindowMain.HEAD_BIT_BWF_ORIG_DATE,
                                             WindowMain.HEAD_BIT_BWF_TIME_ORIGIN, WindowMain.HEAD_BIT_BWF_ORIGINATOR_REF, WindowMain.HEAD_BIT_BWF_ORIGINATOR,
                                             WindowMain.HEAD_BIT_BWF_TIMECODE_LOW, WindowMain.HEAD_BIT_BWF_TIMECODE_HIGH, 2199023255552UL
                                           };

        private static ulong[] stffields = { WindowMain.HEAD_BIT_IXML_MEDIA_ALBUM, WindowMain.HEAD_BIT_IXML_MEDIA_ACTOR, WindowMain.HEAD_BIT_IXML_MEDIA_CATEGORYPOST,
                                             WindowMain.HEAD_BIT_IXML_MEDIA_MUSICALCATEGORY, WindowMain.HEAD_BIT_IXML_MEDIA_TRACKNUMBER, WindowMain.HEAD_BIT_IXML_MEDIA_COMPANY,
                                             WindowMain.HEAD_BIT_IXML_MEDIA_LIBRARYNAME, WindowMain.HEAD_BIT_IXML_MEDIA_LIBRARYLOCATION, WindowMain.HEAD_BIT_IXML_MEDIA_TRACKTITLE,
		                                     WindowMain.HEAD_BIT_IXML_MEDIA_ARTIST, WindowMain.HEAD_BIT_IXML_MEDIA_SOUNDEDITOR, WindowMain.HEAD_BIT_IXML_MEDIA_GENRE,
                                             WindowMain.HEAD_BIT_IXML_MEDIA_EPISODE, WindowMain.HEAD_BIT_IXML_MEDIA_RATING, WindowMain.HEAD_BIT_IXML_MEDIA_SYNCPOINT,
                                             WindowMain.HEAD_BIT_IXML_MEDIA_CDNAME, WindowMain.HEAD_BIT_IXML_MEDIA_COMMENT, WindowMain.HEAD_BIT_IXML_MEDIA_MANUFACTURER,
                                             WindowMain.HEAD_BIT_IXML_MEDIA_COPYRIGHT, WindowMain.HEAD_BIT_IXML_MEDIA_MIXER, WindowMain.HEAD_BIT_IXML_MEDIA_INSTRUMENT,
                                             WindowMain.HEAD_BIT_IXML_MEDIA_METHOD, WindowMain.HEAD_BIT_IXML_MEDIA_MUSICAL_CHARACTER, WindowMain.HEAD_BIT_IXML_MEDIA_MUSICAL_TEMPO,
                                             WindowMain.HEAD_BIT_IXML_MEDIA_UNIQ_ID, WindowMain.HEAD_BIT_IXML_MEDIA_MUSICAL_STYLE
                                            };

        /// <summary>
        /// Maps lowercase, underscore-separated names to iXML parameter types. GetiXMLParameterType
        /// normalises incoming names to this form before lookup. FillFromResults and
        /// FillFromDatabase read every key as a column of their row, so each key must exist there.
        /// The pairs are used exactly as written; for example 'keywords' fills STMusicalInstrument
        /// and 'unique_id' maps to BWFUmid.
        /// </summary>
        private static Dictionary<string, iXMLParameterType> db2ixmlcolumns = new Dictionary<string, iXMLParameterType>()
        {
            { "notes", iXMLParameterType.NOTE },
            { "project_name", iXMLParameterType.PROJECT },
            { "tape", iXMLParameterType.TAPE },
            { "scene", iXMLParameterType.SCENE },
            { "take", iXMLParameterType.TAKE },
            { "coding_history", iXMLParameterType.BWFCodingHistory },
            { "description", iXMLParameterType.BWFDescription },
            { "original_date", iXMLParameterType.BWFOrigDate },
            { "origination_time", iXMLParameterType.BWFOrigTime },
            { "originator_ref", iXMLParameterType.BWFOriginatorRef },
            { "originator", iXMLParameterType.BWFOriginator },
            { "timecode", iXMLParameterType.BWFTimeReferenceLow },

            { "cd_title", iXMLParameterType.STMediaAlbum },
            { "comments", iXMLParameterType.STMediaComment },
            { "composer", iXMLParameterType.STAudioActor },
            { "subcategory", iXMLParameterType.STMusicalCategory },
            { "category", iXMLParameterType.STMediaCategoryPost },
            { "keywords", iXMLParameterType.STMusicalInstrument },
            { "cue_number", iXMLParameterType.STMediaTrackNumber },
            { "publisher", iXMLParameterType.STMediaCompany },
            { "library", iXMLParameterType.STMediaLibraryName },
            { "location", iXMLParameterType.STMediaRecordingLocation },
            { "track_title", iXMLParameterType.STMediaTrackTitle },
            { "artist", iXMLParameterType.STMediaArtist },
            { "designer", iXMLParameterType.STAudioSoundEditor },
            { "genre", iXMLParameterType.STMediaGenre },
            { "episode", iXMLParameterType.STAudioEpisode },
            { "rating", iXMLParameterType.STMediaRating },
            { "sync_point", iXMLParameterType.STAudioSyncpoint },
            { "manufacturer", iXMLParameterType.STMediaLibraryManufacturerName },
            { "copyright", iXMLParameterType.STSmfCopyRight },
            { "recordist", iXMLParameterType.STAudioSoundMixer },
            { "microphone", iXMLParameterType.STMediaRecordingMethod },
            { "mood", iXMLParameterType.STMusicalCharacter },
            { "bpm", iXMLParameterType.STMusicalTempo },
            { "short_id", iXMLParameterType.STMediaTemplateCategory },
            { "style", iXMLParameterType.STMusicalStyle },
            { "unique_id", iXMLParameterType.BWFUmid }
         };

        public bool isBextWriteable
        {
            get { return _isBextWriteable; } 
            set { _isBextWriteable = value; }
        }

        public bool isId3Writeable
        {
            get { return _isId3Writeable; }
            set { _isId3Writeable = value; }
        }

        public bool isAxmlWriteable
        {
            get { return _isAxmlWriteable; }
            set { _isAxmlWriteable = value; }
        }

        /// <summary>
        /// Existence tests over the chunk list loaded by Open. They match signatures
        /// case-insensitively; the ID3 code has four characters including a trailing space. After
        /// Clear they return false because the list is empty.
        /// </summary>
        public bool isBextExists
        {
            get { return chunkList.Exists(x => x.signature.ToLower() == "bext"); }
        }

        public bool isId3Exists
        {
            get { return chunkList.Exists(x => x.signature.ToLower() == "id3 "); }
        }

        public bool isAxmlExists
        {
            get { return chunkList.Exists(x => x.signature.ToLower() == "axml"); }
        }

        /// <summary>
        /// Returns true as soon as one entry of rootfields has all its bits set in the given mask,
        /// and false if none has. For example, a mask that holds HEAD_BIT_SCENE stops the scan at
        /// the fourth entry and returns true.
        /// </summary>
        bool isRootField(ulong fields)
        {
            bool ret = false;
            for (int i = 0; i < rootfields.Length; i++)
            {
                if ( ( (fields & rootfields[i]) == rootfields[i] ) )
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same scan as isRootField, but over the bwffields group.
        /// </summary>
        bool isBWFField(ulong fields)
        {
            bool ret = false;
            for (int i = 0; i < bwffields.Length; i++)
            {
                if (((fields & bwffields[i]) == bwffields[i]))
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same scan over the stffields group. iXMLSteinbergExists applies it to the current mask.
        /// </summary>
        bool isSteinbergField(ulong fields)
        {
            bool ret = false;
            for (int i = 0; i < stffields.Length; i++)
            {
                if (((fields & stffields[i]) == stffields[i]))
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        public string FileName { get { return fName; } }

        /// <summary>
        /// After a successful Open this always contains the base set of bits added there, so it is
        /// non-zero even for a file whose iXML is empty.
        /// </summary>
        public ulong Fields { get { return fields; } }
        public bool iXMLSteinbergExists { get { return isSteinbergField(fields); } }

        /// <summary>
        /// Returns the live list rather than a copy, so a later Open or Clear changes what callers
        /// hold.
        /// </summary>
        public List<Chunk> ChunkList { get { return chunkList; } }

        /// <summary>
        /// The list must exist before Clear runs, because Clear empties it. The three writeable
        /// switches start enabled.
        /// </summary>
        public iXMLTailWriter()
        {
            chunkList = new List<Chunk>();
            isBextWriteable = isId3Writeable = isAxmlWriteable = true;
            Clear();
        }


        /// <summary>
        /// Resets the per-file state so the object can be reused by the next Open. ixml, wav, comm
        /// and the writeable switches keep their previous values. open=false blocks Get, Set and
        /// Write until Open succeeds again.
        /// </summary>
        public void Clear()
        {
            fName = "";
            fields = 0;
            index = -1;
            last = false;
            exists = false;
            open = false;

            chunkList.Clear();
        }

        /// <summary>
        /// Reads a WAV or AIFF file's chunk layout and iXML content and prepares the field mask. It
        /// returns false for names starting with 'http', for other file types, for files with at
        /// most one chunk, and on read errors, which are logged and shown as a status mark. Only a
        /// true return sets open.
        /// </summary>
        public bool Open(string fileName)
        {
            Clear();
            fName = fileName;
            // Names beginning with 'http' are refused before the file type checks. The object is
            // left cleared except for fName.
            if (fName.StartsWith("http"))
            {
                return false;
            }
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
            {
                return false;
            }

            // Bext part
            bool isBext = false;
            // Set when the iXML already holds any BWF value; in that case the bext chunk is not
            // merged into it.
            bool havebWFDescription = false;
            // Parsed bext chunk of the file. It stays null when the file has none, and later code
            // reads it only when isBext is true.
            BextChunk bwfbext = null;
            // Counts stored chunks so that index gets the iXML chunk's position in chunkList.
            int k = 0;
            // An empty chunk by default, so that code after the read can use ixml properties even
            // when the file has no iXML chunk.
            ixml = new iXmlChunk();
            int chunkCount;
            if (Utils.isWaveFile(fName))
            {
                WaveStreamReader reader = null;
                try
                {
                    using (reader = new WaveStreamReader(fName))
                    {
                        chunkCount = reader.chunkList.Count;
                        wav = Utils.WaveHeaderFill(reader);

                        // Every chunk from the reader is added to chunkList in order. iXML and
                        // bext chunks are also parsed, and a later iXML chunk replaces an earlier
                        // one.
                        foreach (Chunk chunk in reader.chunkList)
                        {
                            if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                            {
                                ixml = new iXmlChunk(chunk);
                                index = k;
                                exists = true;
                            }
                            else if (chunk.signature.ToLower().CompareTo("bext") == 0)
                            {
                                isBext = true;
                                // checking bext
                                bwfbext = new BextChunk(chunk);
                            }
                            else if (chunk.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The data chunk's len is replaced with the reader's Length before
                                // the chunk is stored. Append computes the end of the last chunk
                                // from position, header and this len.
                                chunk.len = (int)reader.Length;
                            }
                            chunkList.Add(chunk);
                            k++;
                        }
                        // A file with no more than one chunk is rejected. The using block and the
                        // finally block still close the reader.
                        if (chunkCount <= 1)
                        {
                            return false;
                        }
                        // With no iXML chunk index is -1, so this test holds only when the iXML
                        // chunk is the final one. For example, 5 chunks with iXML at index 4 sets
                        // last.
                        if (index + 1 == chunkCount)
                        {
                            last = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any read failure is logged with the full exception and shown as a short
                    // mark. open stays false, so the object cannot be written.
                    Utils.LogWrite(LogEventType.Error, "iXMLTailWriter iXML: Read Error #2: " + ex.ToString());
                    WindowMain.self.SetMark("iXML: Read Error #2");
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            else if (Utils.isAiffFile(fName))
            {

                BinaryReader reader = null;
                long inOutFileSize = 0;
                try
                {
                    // AIFF is parsed here by hand. The file starts with a FORM ID, a big-endian
                    // size and a form type, followed by chunks that each hold an ID, a big-endian
                    // size and data.
                    using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {
                        inOutFileSize = reader.BaseStream.Length;
                        // An ID is built from up to four bytes and stops at the first zero byte,
                        // so an ID that contains a NUL comes out shorter.
                        byte[] ChunkIDInBE = reader.ReadBytes(4);
                        StringBuilder chunkID = new StringBuilder();
                        for (int i = 0; i < ChunkIDInBE.Length; i++)
                        {
                            if (ChunkIDInBE[i] == 0x00)
                            {
                                break;
                            }
                            chunkID.Append(Convert.ToChar(ChunkIDInBE[i]).ToString());
                        }
                        string id = chunkID.ToString();
                        if (id.ToUpper().CompareTo("FORM") != 0)
                        {
                            WindowMain.ShowError("iXMLTailWriter: File have wrong structure or corrupted", Path.GetFileName(fName));
                            return false;
                        }
                        UInt32 fileSizeInBE32L = reader.ReadUInt32();
                        // BinaryReader reads little-endian, so each AIFF size is byte-swapped to
                        // get its big-endian value.
                        UInt32 fileSize = Endian.SwapUInt32(fileSizeInBE32L);
                        ChunkIDInBE = reader.ReadBytes(4);
                        chunkID = new StringBuilder();
                        for (int i = 0; i < ChunkIDInBE.Length; i++)
                        {
                            if (ChunkIDInBE[i] == 0x00)
                            {
                                break;
                            }
                            chunkID.Append(Convert.ToChar(ChunkIDInBE[i]).ToString());
                        }
                        id = chunkID.ToString();
                        // Both the AIFF and the AIFC form types are accepted.
                        if ((id.ToUpper().CompareTo("AIFF") != 0) && (id.ToUpper().CompareTo("AIFC") != 0))
                        {
                            WindowMain.ShowError("iXMLTailWriter: Not found AIFx chunk", Path.GetFileName(fName));
                            return false;
                        }
                        bool collect = true;
                        UInt32 size = 0;
                        do
                        {
                            // Each pass reads one chunk header at the current position. ChunkStart
                            // is the offset of the chunk ID and becomes the Chunk's position.
                            long ChunkStart = reader.BaseStream.Seek(0, SeekOrigin.Current);
                            long ActualChunkPos = ChunkStart;
                            if (ActualChunkPos >= inOutFileSize)
                            {
                                break;
                            }
                            ChunkIDInBE = reader.ReadBytes(4);
                            ActualChunkPos += ChunkIDInBE.Length;

                            if (ActualChunkPos >= inOutFileSize)
                            {
                                break;
                            }

                            chunkID = new StringBuilder();
                            for (int i = 0; i < ChunkIDInBE.Length; i++)
                            {
                                if (ChunkIDInBE[i] == 0x00)
                                {
                                    break;
                                }
                                chunkID.Append(Convert.ToChar(ChunkIDInBE[i]).ToString());
                            }
                            id = chunkID.ToString();

                            UInt32 chunkSizeInBE32L = reader.ReadUInt32();
                            size = Endian.SwapUInt32(chunkSizeInBE32L);
                            ActualChunkPos += 4;

                            // A chunk whose declared size runs past the end of the file ends the
                            // scan without error, and the chunks read so far are kept. For
                            // example, in a 1000-byte file, a header ending at 992 that declares
                            // 16 bytes stops here.
                            if (ActualChunkPos >= inOutFileSize || ActualChunkPos + size > inOutFileSize)
                            {
                                break;
                            }
                            byte[] data = reader.ReadBytes((int)size);
                            // A zero-size chunk is stepped over but not stored, so it counts
                            // toward neither k nor chunkCount.
                            if (size != 0)
                            {
                                Chunk chunk = new Chunk(ChunkStart, id, data);
                                if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                                {
                                    ixml = new iXmlChunk(chunk);
                                    index = k;
                                    exists = true;
                                }
                                else if (chunk.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    isBext = true;
                                    bwfbext = new BextChunk(chunk);
                                }
                                else if (chunk.signature.ToLower().CompareTo("comm") == 0)
                                {
                                    // The COMM chunk is kept so that frequency can read the sample
                                    // rate.
                                    comm = new CommChunk(chunk);
                                }
                                chunkList.Add(chunk);
                                k++;
                            }
                            // An odd size is followed by a pad byte, which is stepped over.
                            ActualChunkPos += size + size % 2;
                            // Seeking to the absolute next offset skips the pad byte. For example,
                            // a chunk at offset 12 with size 23 has its header end at 20 and its
                            // data end at 43; the pad byte makes the next chunk start at 44.
                            reader.BaseStream.Seek(ActualChunkPos, SeekOrigin.Begin);
                            if (ActualChunkPos >= inOutFileSize)
                            {
                                collect = false;
                                break;
                            }

                        } while (collect);
                        // For AIFF, chunkCount counts only the stored, non-empty chunks. The WAV
                        // branch instead takes the reader's chunk count.
                        chunkCount = chunkList.Count;
                        if (chunkCount <= 1)
                        {
                            return false;
                        }
                        if (index + 1 == chunkCount)
                        {
                            last = true;
                        }

                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "iXMLTailWriteriXML: Read Error #1: " + ex.ToString());
                    WindowMain.self.SetMark("iXML: Read Error #1");
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            else
            {
                throw new Exception(className + string.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}",fName));
            }

            // Each non-empty iXML value sets its flag bit. Some pairings differ from the property
            // names: NOTE sets HEAD_BIT_FILENAME, MediaRecordingLocation sets
            // HEAD_BIT_IXML_MEDIA_LIBRARYLOCATION, and MediaTemplateCategory sets
            // HEAD_BIT_IXML_MEDIA_UNIQ_ID. When the file had no iXML chunk, this whole block is
            // skipped.
            if (exists)
            {
                if (ixml.NOTE != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_FILENAME;
                }
                if (ixml.TIMECODE_RATE != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_TIMECODE_RATE;
                }
                if (ixml.TIMECODE_FLAG != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_TIMECODE_FLAG;
                }
                if (ixml.PROJECT != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_PROJECT;
                }
                if (ixml.TAPE != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_TAPE;
                }
                if (ixml.TAPE != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_TAPE;
                }
                if (ixml.SCENE != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_SCENE;
                }
                // Any non-empty BWF value also sets havebWFDescription, which suppresses the bext
                // merge below.
                if (ixml.BWF_Coding_History != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_BWF_CODING_HISTORY;
                    havebWFDescription = true;
                }
                if (ixml.BWF_Description != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_BWF_DESCRIPTION;
                    havebWFDescription = true;
                }
                if (ixml.BWF_Orig_Date != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_BWF_ORIG_DATE;
                    havebWFDescription = true;
                }
                if (ixml.BWF_Orig_Time != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_BWF_TIME_ORIGIN;
                    havebWFDescription = true;
                }
                if (ixml.BWF_Originator_Ref != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_BWF_ORIGINATOR_REF;
                    havebWFDescription = true;
                }                
                if (ixml.BWF_Originator != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_BWF_ORIGINATOR;
                    havebWFDescription = true;
                }
                if (ixml.BWF_TimeReferenceLow != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_BWF_TIMECODE_LOW;
                    havebWFDescription = true;
                }
                if (ixml.BWF_TimeReferenceHigh != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_BWF_TIMECODE_HIGH;
                    havebWFDescription = true;
                }
                // A non-empty file-set total also counts as BWF content, and the literal bit given
                // here is set.
                if (ixml.BWF_File_Set_Total_Files != string.Empty)
                {
                    fields |= 4398046511104UL;
                    havebWFDescription = true;
                }
                if (ixml.MediaAlbum != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_ALBUM;
                }
                if (ixml.AudioCDName != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_CDNAME;
                }
                if (ixml.MediaComment != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_COMMENT;
                }
                if (ixml.AudioActor != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_ACTOR;
                }
                if (ixml.MediaCategoryPost != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_CATEGORYPOST;
                }
                if (ixml.MusicalCategory != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_MUSICALCATEGORY;
                }
                if (ixml.MediaTrackNumber != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_TRACKNUMBER;
                }
                if (ixml.MediaCompany != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_COMPANY;
                }
                if (ixml.MediaLibraryName != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_LIBRARYNAME;
                }
                if (ixml.MediaRecordingLocation != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_LIBRARYLOCATION;
                }
                if (ixml.MediaTrackTitle != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_TRACKTITLE;
                }
                if (ixml.MediaArtist != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_ARTIST;
                }
                if (ixml.AudioSoundEditor != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_SOUNDEDITOR;
                }
                if (ixml.MediaGenre != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_GENRE;
                }
                if (ixml.AudioEpisode != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_EPISODE;
                }
                if (ixml.MediaRating != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_RATING;
                }
                if (ixml.AudioSyncpoint != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_SYNCPOINT;
                }
                if (ixml.MediaLibraryManufacturerName != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_MANUFACTURER;
                }
                if (ixml.SmfCopyRight != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_COPYRIGHT;
                }
                if (ixml.AudioSoundMixer != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_MIXER;
                }
                if (ixml.MusicalInstrument != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_INSTRUMENT;
                }
                if (ixml.MediaRecordingMethod != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_METHOD;
                }
                if (ixml.MusicalCharacter != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_MUSICAL_CHARACTER;
                }
                if (ixml.MusicalTempo != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_MUSICAL_TEMPO;
                }
                if (ixml.MediaTemplateCategory != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_UNIQ_ID;
                }
                if (ixml.MusicalStyle != string.Empty)
                {
                    fields |= WindowMain.HEAD_BIT_IXML_MEDIA_MUSICAL_STYLE;
                }
            }
            // The bext content is passed to the iXML only when the iXML holds no BWF value of its
            // own, so existing BWF entries in the iXML are kept. This also runs when the file had
            // no iXML chunk, and then it fills the empty chunk created above.
            if (isBext && !havebWFDescription)
            {
                // add bext description to iXML
                ixml.BWF_Add(bwfbext);
            }
            // add basic fields
            fields |= WindowMain.HEAD_BIT_FILENAME;
            // These bits are set whatever the file holds, so Fields and isRootField and isBWFField
            // are true after every successful Open. HEAD_BIT_IXML_TIMECODE_FLAG,
            // HEAD_BIT_BWF_TIME_ORIGIN and the stffields bits are not part of this base set.
            fields |= WindowMain.HEAD_BIT_IXML_TIMECODE_RATE;
            fields |= WindowMain.HEAD_BIT_PROJECT;
            fields |= WindowMain.HEAD_BIT_TAPE;
            fields |= WindowMain.HEAD_BIT_TAPE;
            fields |= WindowMain.HEAD_BIT_SCENE;
            fields |= WindowMain.HEAD_BIT_BWF_CODING_HISTORY;
            fields |= WindowMain.HEAD_BIT_BWF_DESCRIPTION;
            fields |= WindowMain.HEAD_BIT_BWF_ORIG_DATE;
            fields |= WindowMain.HEAD_BIT_BWF_ORIGINATOR_REF;
            fields |= WindowMain.HEAD_BIT_BWF_ORIGINATOR;
            fields |= WindowMain.HEAD_BIT_BWF_TIMECODE_LOW;
            fields |= WindowMain.HEAD_BIT_BWF_TIMECODE_HIGH;

            // Tweaks
            string tmp = ixml.BWF_Coding_History.Trim();
            // The trimmed iXML coding history was saved in tmp just above and is written back
            // after this block, so only the bext object's coding history changes here. Which
            // marker text is used depends on isLocalCloud. The marker is added on a new line when
            // the history is non-empty and lacks it, or becomes the whole history when it is
            // empty, so repeated opens never add it twice.
            if (WindowMain.self.isLocalCloud)
            {
                if (isBext)
                {
                    if (bwfbext.CodingHistory.Length > 0)
                    {
                        if (!bwfbext.CodingHistory.Contains("ElveZo CloudPack"))
                        {
                            bwfbext.CodingHistory += "\r\nElveZo CloudPack";
                        }
                    }
                    else
                    {
                        bwfbext.CodingHistory = "ElveZo CloudPack";
                    }
                }
            }
            else
            {
                if (isBext)
                {
                    if (bwfbext.CodingHistory.Length > 0)
                    {
                        if (!bwfbext.CodingHistory.Contains("ElveZo Injected"))
                        {
                            bwfbext.CodingHistory += "\r\nElveZo Injected";
                        }
                    }
                    else
                    {
                        bwfbext.CodingHistory = "ElveZo Injected";
                    }
                }
            }
            // Writing back the trimmed copy removes leading and trailing whitespace from the iXML
            // coding history.
            ixml.BWF_Coding_History = tmp;
            // The object becomes usable for Get, Set, Fill and Write only after every step above
            // has succeeded.
            open = true;
            return true;
        }

        /// <summary>
        /// Returns the sample rate read by Open: wav.dwSampleRate for WAV, the COMM sample rate
        /// truncated to a whole number for AIFF, and -1 while no file is open.
        /// </summary>
        public long frequency()
        {
            long freq = -1;
            if (!open)
            {
                return freq;
            }
            
            if (Utils.isWaveFile(fName))
            {
                freq = wav.dwSampleRate;
            }
            else if (Utils.isAiffFile(fName))
            {
                freq = (long)comm.sampleRate;
            }

            return freq;
        }

        /// <summary>
        /// Copies the Field and Value rows of a details table into the iXML. Rows with empty values
        /// or unknown field names are skipped, and each accepted name ORs its type into fields
        /// before the value is set. It returns false, after showing an error, at the first failed
        /// set or on an exception such as a missing column. Rows already applied stay applied.
        /// </summary>
        public bool FillFromDetails(DataTable detailsTable)
        {
            try
            {
                // Holding the table's lock keeps other code that locks the same table from
                // changing it while the rows are read.
                lock (detailsTable)
                {
                    foreach (DataRow row in detailsTable.Rows)
                    {
                        string field = row["Field"].ToString();
                        string value = row["Value"].ToString();
                        if (value == string.Empty)
                        {
                            continue;
                        }

                        // Names are normalised like database columns, so a row named 'Track Title'
                        // matches 'track_title'.
                        var rtrn = GetiXMLParameterType(field);
                        if (rtrn == 0)
                        {
                            continue;
                        }
                        fields |= rtrn;

                        if (!SetiXMLParameter((iXMLParameterType)rtrn, value))
                        {
                            WindowMain.ShowError(className + string.Format(": Couldn't set iXML parameter {0} for file", field), Path.GetFileName(fName));
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WindowMain.ShowError("iXMLTailWriter: Couldn't fill iXML from details for file", Path.GetFileName(fName), ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills from the rows selected in the main window's results grid whose id column equals
        /// id. For each such row, every mapped column with a non-empty value is set, and then the
        /// originator is set to a fixed string. If no selected row matches, nothing changes and the
        /// method returns true.
        /// </summary>
        public bool FillFromResults(int id)
        {
            try
            { 
                for (int i = 0; i < WindowMain.self.dataGridResults.SelectedItems.Count; i++)
                {
                    DataRowView row = WindowMain.self.dataGridResults.SelectedItems[i] as System.Data.DataRowView;
                    // Each selected row needs an id that converts to Int32; otherwise the
                    // exception is caught below and the method returns false.
                    int resId = Convert.ToInt32(row["id"].ToString());
                    if (resId != id)
                    {
                        continue;
                    }
                    foreach (string column in db2ixmlcolumns.Keys)
                    {
                        var field = column;
                        // Every key of db2ixmlcolumns is read as a column of the row. A missing
                        // column throws, which ends the fill with false.
                        string value = row[field].ToString();
                        if (value != "")
                        {
                            // The keys are already in normalised form, so this lookup never
                            // returns 0.
                            var rtrn = GetiXMLParameterType(column);
                            fields |= rtrn;

                            if (!SetiXMLParameter((iXMLParameterType)rtrn, value))
                            {
                                WindowMain.ShowError(className + string.Format(": Couldn't set iXML parameter {0} for file", field), Path.GetFileName(fName));
                                return false;
                            }
                        }                        
                    }

                    // Add fields to iXML if it not exist
                    if (!SetiXMLParameter(iXMLParameterType.BWFOriginator, "ElveZo"))
                    {
                        WindowMain.ShowError(className + string.Format(": Couldn't set iXML parameter {0} for file", "originator"), Path.GetFileName(fName));
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                WindowMain.ShowError(className, "Couldn't fill iXML from database for id = " + id.ToString(), ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works like FillFromResults, but the row comes from the database, looked up by the file's
        /// name without its directory. It returns false when no record exists, before fields or the
        /// iXML are changed.
        /// </summary>
        public bool FillFromDatabase(string fileName)
        {
            // Only the name and extension are used for the lookup, so files with the same name in
            // different folders get the same record.
            fileName = Path.GetFileName(fileName);

            try
            {
                System.Data.DataRow row = WindowMain.self.dbc.getResultRecordByFileName(fileName);
                if (row == null)
                {
                    return false;
                }
                foreach (string column in db2ixmlcolumns.Keys)
                {
                    var field = column;
                    string value = row[field].ToString();

                    if (value != "")
                    {
                        var rtrn = GetiXMLParameterType(column);
                        fields |= rtrn;

                        if (!SetiXMLParameter((iXMLParameterType)rtrn, value))
                        {
                            WindowMain.ShowError(className + string.Format(": Couldn't set iXML parameter {0} for file", field), Path.GetFileName(fName));
                            return false;
                        }
                    }
                }

                // Add fields to iXML if it not exist
                if (!SetiXMLParameter(iXMLParameterType.BWFOriginator, "ElveZo"))
                {
                    WindowMain.ShowError(className + string.Format(": Couldn't set iXML parameter {0} for file", "originator"), Path.GetFileName(fName));
                    return false;
                }
            }
            catch (Exception ex)
            {
                WindowMain.ShowError(className, "Couldn't fill iXML from database for filename = " + fileName, ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies a name-to-value record and reports whether anything changed. Keys that map to no
        /// iXML type, and values equal to the current ones, are skipped, so the result is true only
        /// if at least one value differed. For example, {scene: '12', id: '7'} with scene already
        /// '12' returns false, because 'id' is not in the map. The originator set after the loop
        /// does not count as a change, and failures also return false.
        /// </summary>
        public bool FillFromRecord(Dictionary<string, string> record)
        { 
            bool newField = false;
            try
            {
                foreach (string column in record.Keys)
                {
                    var rtrn = GetiXMLParameterType(column);

                    if (rtrn == 0)
                    {
                        continue;
                    }

                    string value = record[column].ToString();
                    // The comparison is exact and case-sensitive against the value currently
                    // stored in the iXML.
                    if (value == GetiXMLParameter((iXMLParameterType)rtrn))
                    {
                        continue;
                    }

                    fields |= rtrn;
                    newField = true;
                    if (!SetiXMLParameter((iXMLParameterType)rtrn, value))
                    {
                        WindowMain.ShowError(className + string.Format(": Couldn't set iXML parameter {0} for file", column), Path.GetFileName(fName));
                        return false;
                    }                                                            
                }
                // Add fields to iXML if it not exist
                if (!SetiXMLParameter(iXMLParameterType.BWFOriginator, "ElveZo"))
                {
                    WindowMain.ShowError(className + string.Format(": Couldn't set iXML parameter {0} for file", "originator"), Path.GetFileName(fName));
                    return false;
                }
            }
            catch (Exception ex)
            {
                WindowMain.ShowError("iXMLTailWriterCouldn't fill iXML from database for id = " + record["id"], ex.ToString());
                return false;
            }
            return newField;
        }

        /// <summary>
        /// Sets the sync point through SetiXMLParameter, whose sync-point case may store 0 or a
        /// rescaled value instead of the input. The flag bit is added before the set, so it stays
        /// set even when the set fails.
        /// </summary>
        public bool SetSnapPoint(string sync_point)
        {
            try
            {
                fields |= WindowMain.HEAD_BIT_IXML_MEDIA_SYNCPOINT;
                if (!SetiXMLParameter(iXMLParameterType.STAudioSyncpoint, sync_point))
                {
                    WindowMain.ShowError("iXMLTailWriter: Couldn't set iXML Steinberg parameter sync_point for file ", Path.GetFileName(fName));
                    return false;
                }
            }
            catch (Exception ex)
            {
                WindowMain.ShowError("iXMLTailWriter: Couldn't fill iXML Steinberg part for file ", Path.GetFileName(fName), ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns spaces into underscores and lowercases the name, then looks it up in
        /// db2ixmlcolumns. For example, 'Cue Number' becomes 'cue_number' and yields
        /// STMediaTrackNumber. An unknown name yields 0, which callers treat as 'skip'. The value
        /// is returned as ulong so it can be ORed into fields.
        /// </summary>
        public static ulong GetiXMLParameterType(string columnName)
        {
            iXMLParameterType ret = 0;
            string column = columnName.Replace(" ", "_").ToLower();
            if (!db2ixmlcolumns.ContainsKey(column))
            {
                return (ulong)ret;
            }
            ret = db2ixmlcolumns[column];

            return (ulong)ret;
        }

        /// <summary>
        /// Reads one iXML value by type. It returns an empty string, after logging, when no file is
        /// open. It also returns an empty string for types that have no case here, such as BWFUmid,
        /// which the column map uses for unique_id.
        /// </summary>
        public string GetiXMLParameter(iXMLParameterType type)
        {
            string value = "";
            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, className + ": try to get iXML field for not opened file");
                return value;
            }

            var flagCheck = fields & (ulong)type;

            switch(type)
            {
                case iXMLParameterType.NOTE:
                    value = ixml.NOTE; break;
                case iXMLParameterType.TIMECODE_RATE:
                    value = ixml.TIMECODE_RATE; break;
                case iXMLParameterType.TIMECODE_FLAG:
                    value = ixml.TIMECODE_FLAG; break;
                case iXMLParameterType.PROJECT:
                    value = ixml.PROJECT; break;
                case iXMLParameterType.TAPE:
                    value = ixml.TAPE; break;
                case iXMLParameterType.SCENE:
                    value = ixml.SCENE; break;
                case iXMLParameterType.TAKE:
                    value = ixml.TAKE; break;
                case iXMLParameterType.BWFCodingHistory:
                    value = ixml.BWF_Coding_History; break;
                case iXMLParameterType.BWFDescription:
                    value = ixml.BWF_Description; break;
                case iXMLParameterType.BWFOrigDate:
                    value = ixml.BWF_Orig_Date; break;
                case iXMLParameterType.BWFOrigTime:
                    value = ixml.BWF_Orig_Time; break;
                case iXMLParameterType.BWFTimeReferenceHigh:
                    value = ixml.BWF_TimeReferenceHigh; break;
                case iXMLParameterType.BWFTimeReferenceLow:
                    value = ixml.BWF_TimeReferenceLow; break;
                case iXMLParameterType.BWFOriginatorRef:
                    value = ixml.BWF_Originator_Ref; break;
                case iXMLParameterType.BWFOriginator:
                    value = ixml.BWF_Originator; break;
                case iXMLParameterType.STMediaAlbum:
                    value = ixml.MediaAlbum; break;
                case iXMLParameterType.STAudioCDName:
                    value = ixml.AudioCDName; break;
                case iXMLParameterType.STMediaComment:
                    value = ixml.MediaComment; break;
                case iXMLParameterType.STAudioActor:
                    value = ixml.AudioActor; break;
                case iXMLParameterType.STMediaCategoryPost:
                    value = ixml.MediaCategoryPost; break;
                case iXMLParameterType.STMusicalCategory:
                    value = ixml.MusicalCategory; break;
                case iXMLParameterType.STMediaTrackNumber:
                    value = ixml.MediaTrackNumber; break;
                case iXMLParameterType.STMediaCompany:
                    value = ixml.MediaCompany; break;
                case iXMLParameterType.STMediaLibraryName:
                    value = ixml.MediaLibraryName; break;
                case iXMLParameterType.STMediaRecordingLocation:
                    value = ixml.MediaRecordingLocation; break;
                case iXMLParameterType.STMediaTrackTitle:
                    value = ixml.MediaTrackTitle; break;
                case iXMLParameterType.STMediaArtist:
                    value = ixml.MediaArtist; break;
                case iXMLParameterType.STAudioSoundEditor:
                    value = ixml.AudioSoundEditor; break;
                case iXMLParameterType.STMediaGenre:
                    value = ixml.MediaGenre; break;
                case iXMLParameterType.STAudioEpisode:
                    value = ixml.AudioEpisode; break;
                case iXMLParameterType.STMediaRating:
                    value = ixml.MediaRating; break;
                case iXMLParameterType.STAudioSyncpoint:
                    value = ixml.AudioSyncpoint; break;
                case iXMLParameterType.STMediaLibraryManufacturerName:
                    value = ixml.MediaLibraryManufacturerName; break;
                case iXMLParameterType.STSmfCopyRight:
                    value = ixml.SmfCopyRight; break;
                case iXMLParameterType.STAudioSoundMixer:
                    value = ixml.AudioSoundMixer; break;
                case iXMLParameterType.STMusicalInstrument:
                    value = ixml.MusicalInstrument; break;
                case iXMLParameterType.STMediaRecordingMethod:
                    value = ixml.MediaRecordingMethod; break;
                case iXMLParameterType.STMusicalCharacter:
                    value = ixml.MusicalCharacter; break;
                case iXMLParameterType.STMusicalTempo:
                    value = ixml.MusicalTempo; break;
                case iXMLParameterType.STMediaTemplateCategory:
                    value = ixml.MediaTemplateCategory; break;
                case iXMLParameterType.STMusicalStyle:
                    value = ixml.MusicalStyle; break;
                case iXMLParameterType.BWFFileSetTotalFiles:
                    value = ixml.BWF_File_Set_Total_Files; break;
                default:
                    break;
            }
            return value;
        }

        /// <summary>
        /// Stores one value in the iXML chunk by type and returns true; it returns false only when
        /// no file is open. Types with no case are ignored but still return true. fields is not
        /// changed here, so callers add the flag bit themselves.
        /// </summary>
        public bool SetiXMLParameter(iXMLParameterType type, string value)
        {
            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, className + ": try to set iXML field for not opened file");
                return false;
            }

            var flagCheck = fields & (ulong)type;

            switch (type)
            {
                case iXMLParameterType.NOTE:
                    ixml.NOTE = value; break;
                case iXMLParameterType.TIMECODE_RATE:
                    ixml.TIMECODE_RATE = value; break;
                case iXMLParameterType.TIMECODE_FLAG:
                    ixml.TIMECODE_FLAG = value; break;
                case iXMLParameterType.PROJECT:
                    ixml.PROJECT = value; break;
                case iXMLParameterType.TAPE:
                    ixml.TAPE = value; break;
                case iXMLParameterType.SCENE:
                    ixml.SCENE = value; break;
                case iXMLParameterType.TAKE:
                    ixml.TAKE = value; break;
                case iXMLParameterType.BWFCodingHistory:
                    ixml.BWF_Coding_History = value; break;
                case iXMLParameterType.BWFDescription:
                    ixml.BWF_Description = value; break;
                case iXMLParameterType.BWFOrigDate:
                    ixml.BWF_Orig_Date = value; break;
                case iXMLParameterType.BWFOrigTime:
                    ixml.BWF_Orig_Time = value; break;
                case iXMLParameterType.BWFTimeReferenceHigh:
                    ixml.BWF_TimeReferenceHigh = value; break;
                case iXMLParameterType.BWFTimeReferenceLow:
                    ixml.BWF_TimeReferenceLow = value; break;
                case iXMLParameterType.BWFOriginatorRef:
                    ixml.BWF_Originator_Ref = value; break;
                case iXMLParameterType.BWFOriginator:
                    ixml.BWF_Originator = value; break;
                case iXMLParameterType.STMediaAlbum:
                    ixml.MediaAlbum = value; break;
                case iXMLParameterType.STAudioCDName:
                    ixml.AudioCDName = value; break;
                case iXMLParameterType.STMediaComment:
                    ixml.MediaComment = value; break;
                case iXMLParameterType.STAudioActor:
                    ixml.AudioActor = value; break;
                case iXMLParameterType.STMediaCategoryPost:
                    ixml.MediaCategoryPost = value; break;
                case iXMLParameterType.STMusicalCategory:
                    ixml.MusicalCategory = value; break;
                case iXMLParameterType.STMediaTrackNumber:
                    ixml.MediaTrackNumber = value; break;
                case iXMLParameterType.STMediaCompany:
                    ixml.MediaCompany = value; break;
                case iXMLParameterType.STMediaLibraryName:
                    ixml.MediaLibraryName = value; break;
                case iXMLParameterType.STMediaRecordingLocation:
                    ixml.MediaRecordingLocation = value; break;
                case iXMLParameterType.STMediaTrackTitle:
                    ixml.MediaTrackTitle = value; break;
                case iXMLParameterType.STMediaArtist:
                    ixml.MediaArtist = value; break;
                case iXMLParameterType.STAudioSoundEditor:
                    ixml.AudioSoundEditor = value; break;
                case iXMLParameterType.STMediaGenre:
                    ixml.MediaGenre = value; break;
                case iXMLParameterType.STAudioEpisode:
                    ixml.AudioEpisode = value; break;
                case iXMLParameterType.STMediaRating:
                    ixml.MediaRating = value; break;
                case iXMLParameterType.STAudioSyncpoint:
                    {
                    // The sync point is computed inside the application dispatcher's synchronous
                    // Invoke. The main window state is therefore read on its thread, and the value
                    // is stored before this method returns. An exception inside, such as a value
                    // that does not parse as Int32, propagates to the caller's catch.
                    System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate
                    {
                        // For a region or a reversed selection, the sync point is stored as 0 and
                        // the given value is ignored.
                        if (WindowMain.self.isRegion() || WindowMain.self.IsReversed)
                        {
                            ixml.AudioSyncpoint = 0.ToString();
                        } else { 
                            // Outside processing, the value is stored unchanged.
                            if (WindowMain.self.IsProcessing)
                            {
                                double iXMLsyncPoit = Convert.ToInt32(value);
                                int projectSampleRate = WindowMain.self.GetTransferSampleRate();
                                // Dequeue followed by Enqueue of the same value reads the front
                                // rate and moves it to the back, so successive calls cycle through
                                // the queued rates. An empty queue throws.
                                long origSampleRate = WindowMain.self.sampleRateToSpot.Dequeue();
                                // Example: a value of 22050, a project rate of 48000 and an
                                // original rate of 44100 give sr of about 1.088, and 24000 after
                                // this step.
                                double sr = (double)projectSampleRate / origSampleRate;
                                WindowMain.self.sampleRateToSpot.Enqueue(origSampleRate);
                                iXMLsyncPoit *= sr;
                                float currPitch = WindowMain.self.calcRealFreqFromPitchSliderValue(origSampleRate, (float)WindowMain.self.sliderPitch.Value);
                                // 'origSampleRate' can be different for different format of file, and different from 44100Hz! Actually can be any value!
                                double pitch = (double)origSampleRate / currPitch;
                                // Continuing the example, if calcRealFreqFromPitchSliderValue
                                // returns 88200 the factor is 0.5 and the rounded result is 12000.
                                // A return equal to the original rate leaves 24000.
                                iXMLsyncPoit *= pitch;
                                iXMLsyncPoit = Math.Round(iXMLsyncPoit);
                                value = iXMLsyncPoit.ToString();
                            }                        
                            ixml.AudioSyncpoint = value;
                        }
                    });
                        } 
                    break;
                case iXMLParameterType.STMediaLibraryManufacturerName:
                    ixml.MediaLibraryManufacturerName = value; break;
                case iXMLParameterType.STSmfCopyRight:
                    ixml.SmfCopyRight = value; break;
                case iXMLParameterType.STAudioSoundMixer:
                    ixml.AudioSoundMixer = value; break;
                case iXMLParameterType.STMusicalInstrument:
                    ixml.MusicalInstrument = value; break;
                case iXMLParameterType.STMediaRecordingMethod:
                    ixml.MediaRecordingMethod = value; break;
                case iXMLParameterType.STMusicalCharacter:
                    ixml.MusicalCharacter = value; break;
                case iXMLParameterType.STMusicalTempo:
                    ixml.MusicalTempo = value; break;
                case iXMLParameterType.STMediaTemplateCategory:
                    ixml.MediaTemplateCategory = value; break;
                case iXMLParameterType.STMusicalStyle:
                    ixml.MusicalStyle = value; break;
                case iXMLParameterType.BWFFileSetTotalFiles:
                    ixml.BWF_File_Set_Total_Files = value; break;
                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// Mirrors an album or company change into a companion field. STMediaAlbum writes the value
        /// to STAudioCDName, and STMediaCompany writes it to STMediaLibraryManufacturerName. The
        /// named field itself is not set here. It returns false for files that are neither WAV nor
        /// AIFF and for any other field type.
        /// </summary>
        public bool SetiXMLSTMediaAlbumOrCompany(iXMLParameterType iXMLField, string newValue)
        {
            bool ret = false;
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
            {
                return ret;
            }
            if (iXMLField == iXMLParameterType.STMediaAlbum)
            {
                ret = SetiXMLParameter(iXMLParameterType.STAudioCDName, newValue);
            }
            if (iXMLField == iXMLParameterType.STMediaCompany)
            {
                ret = SetiXMLParameter(iXMLParameterType.STMediaLibraryManufacturerName , newValue);
            }
            return ret;
        }
        /// <summary>
        /// Adds the iXML chunk after the last chunk of a file that has none. Any exception ends it
        /// with false, a beep and a status mark.
        /// </summary>
        private bool Append()
        {
            int chunkCount = chunkList.Count;
            // The last chunk in the list marks where valid content ends. Its position and len
            // decide where the file is cut and whether padding is added.
            Chunk chunk = chunkList[chunkCount - 1];

            int align = 2;   //FLV file specification v.10 Chapter 5.2
            if (Utils.isWaveFile(fName))
            {
                // For WAV, the alignment is the block align rounded up to an even number: 3
                // becomes 4, and 4 stays 4. AIFF keeps 2.
                align = (int)(wav.wBlockAlign % 2 == 0 ? wav.wBlockAlign : wav.wBlockAlign + 1);
            }
            bool isAIFF = Utils.isAiffFile(fName);

            FileStream stream = null;
            BinaryWriter writer = null;
            try
            {
                long fSize = 0;
                // End of the last chunk's payload: the position of its ID plus the 8-byte header
                // plus its length.
                long iPos = chunk.position + 8 + chunk.len;

                using (stream = new FileStream(fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    fSize = stream.Seek(0, SeekOrigin.End);
                    // Any bytes past that point are cut off before writing. The stream is then at
                    // offset 0, so it has to seek to the new end.
                    if (iPos < fSize)
                    {
                        stream.SetLength(iPos);
                    }
                    stream.Seek(0, SeekOrigin.End);
                    using (writer = new BinaryWriter(stream))
                    {
                        // When the last chunk's length is not a multiple of align, zero bytes are
                        // added after it and its size field is rewritten to include them. For
                        // example, len 1001 with align 4 gives pad 3 and a new size of 1004.
                        if ((chunk.len % align) > 0)
                        {
                            int pad = align - (chunk.len % align);
                            byte[] padded = new byte[pad];
                            for (int i = 0; i < pad; i++)
                            {
                                padded[i] = 0;
                            }
                            int len = chunk.len + pad;
                            // The size field sits 4 bytes after the chunk start. The integer is
                            // written little-endian as in RIFF, or big-endian in AIFF.
                            writer.Seek((int)chunk.position + 4, SeekOrigin.Begin);
                            writer.Write(isAIFF ? (int)Endian.SwapUInt32((uint)len) : len);
                            writer.Seek(0, SeekOrigin.End);
                            writer.Write(padded);
                        }
                        // The same alignment is given to the iXML chunk, and Align is called
                        // before the chunk is written.
                        ixml.aligment = align;
                        ixml.Align(0);
                        // For AIFF the chunk header is written by hand with a big-endian size. For
                        // WAV, the chunk's own Save writes it.
                        if (isAIFF)
                        {
                            byte[] chunkID = new byte[4];
                            chunkID[0] = (byte)'i';
                            chunkID[1] = (byte)'X';
                            chunkID[2] = (byte)'M';
                            chunkID[3] = (byte)'L';
                            uint size32BE = Endian.SwapUInt32((uint)ixml.len);
                            writer.Write(chunkID);
                            writer.Write(size32BE);
                            writer.Write(ixml.data);
                        }
                        else
                        {
                            ixml.Save(writer);
                        }
                        // The RIFF or FORM size at offset 4 is the final file length minus the
                        // 8-byte outer header, big-endian for AIFF. For example, a 1,000,000-byte
                        // file stores 999,992.
                        fSize = writer.Seek(0, SeekOrigin.End);
                        writer.Seek(4, SeekOrigin.Begin);
                        if (isAIFF)
                        {
                            writer.Write(Endian.SwapUInt32((uint)(fSize - 8)));
                        }
                        else
                        {
                            writer.Write((uint)(fSize - 8));
                        }
                    }
                }
            }
            catch (Exception)
            {
                System.Media.SystemSounds.Beep.Play();
                WindowMain.self.SetMark("iXML: Couldn't Append!");
                return false;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
                if (writer != null)
                {
                    writer.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Used when the existing iXML chunk is the final chunk. The file is cut at the start of
        /// that chunk, the new iXML is written in its place, and the outer size is updated. No
        /// chunk before it is padded, and a failure returns false without any message.
        /// </summary>
        private bool Replace()
        {
            int chunkCount = chunkList.Count;
            // Because last is true, this element is the iXML chunk itself, so its position is
            // where it begins.
            Chunk chunk = chunkList[chunkCount - 1];

            int align = 2;   //FLV file specification v.10 Chapter 5.2
            if (Utils.isWaveFile(fName))
            {
                align = (int)(wav.wBlockAlign % 2 == 0 ? wav.wBlockAlign : wav.wBlockAlign + 1);
            }

            bool isAIFF = Utils.isAiffFile(fName);

            FileStream stream = null;
            BinaryWriter writer = null;
            try
            {
                long fSize = 0;

                using (stream = new FileStream(fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Cutting here removes the old iXML chunk and anything after it.
                    stream.SetLength(chunk.position);
                    using (writer = new BinaryWriter(stream))
                    {
                        ixml.aligment = align;
                        ixml.Align(0);
                        // The stream starts at offset 0, so it must move to the new end before
                        // writing.
                        writer.Seek(0, SeekOrigin.End);
                        if (isAIFF)
                        {
                            byte[] chunkID = new byte[4];
                            chunkID[0] = (byte)'i';
                            chunkID[1] = (byte)'X';
                            chunkID[2] = (byte)'M';
                            chunkID[3] = (byte)'L';
                            uint size32BE = Endian.SwapUInt32((uint)ixml.len);
                            writer.Write(chunkID);
                            writer.Write(size32BE);
                            writer.Write(ixml.data);
                        }
                        else
                        {
                            ixml.Save(writer);
                        }
                        // The outer size is updated as in Append.
                        fSize = writer.Seek(0, SeekOrigin.End);
                        writer.Seek(4, SeekOrigin.Begin);
                        if (isAIFF)
                        {
                            writer.Write(Endian.SwapUInt32((uint)(fSize - 8)));
                        }
                        else
                        {
                            writer.Write((uint)(fSize - 8));
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
                if (writer != null)
                {
                    writer.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the edited iXML back into the file. Files that are neither WAV nor AIFF are left
        /// alone and count as success. It picks one of three paths: Append when the file has no
        /// iXML, Replace when its iXML is the final chunk, or a full rewrite into a temporary file
        /// that then replaces the original.
        /// </summary>
        public bool Write()
        {
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
            {
                return true;
            }

            if (!open)
            {
                WindowMain.ShowError("iXMLTailWriter: try to write chunk in not opened file", Path.GetFileName(fName));
                return false;
            }
            try
            {
                FileInfo fInfo = new FileInfo(fName);
                // A read-only attribute is removed from the file for good. If that fails, the
                // write stops with false.
                if (fInfo.IsReadOnly)
                {
                    fInfo.IsReadOnly = false;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, className + String.Format(": Couldn't set writable attribute for file", Path.GetFileName(fName), ex.ToString()));
                return false;
            }            

            if (!exists)
            {
                // Each term allows in-place writing for one chunk type: the chunk is either
                // writeable or absent. For example, with isId3Writeable false and an ID3 chunk
                // present, the test fails and control falls through to the rewrite, which is the
                // only path that drops chunks.
                if (((isBextWriteable || !isBextExists)) && ((isId3Writeable || !isId3Exists)) && ((isAxmlWriteable || !isAxmlExists)))
                {
                    return Append();
                }
            }
            else if (last)
            {
                // The same writeability test as above. When it fails, or when the iXML exists but
                // is not the final chunk, the rewrite below runs.
                if (((isBextWriteable || !isBextExists)) && ((isId3Writeable || !isId3Exists)) && ((isAxmlWriteable || !isAxmlExists)))
                {
                    return Replace();
                }
            }

            bool isAIFFF = Utils.isAiffFile(fName);

            BinaryWriter writer = null;
            // The temporary file gets the extension that matches the source format.
            string fNameOut = isAIFFF ? Path.ChangeExtension(Utils.GetTempFileName(), ".aif") : Path.ChangeExtension(Utils.GetTempFileName(), ".wav");
            // Set once the original is deleted. From then on the temporary file is the only copy,
            // so the finally block keeps it.
            bool originalDeleted = false;

            if (!isAIFFF)
            {
                DateTime time = DateTime.Now;
                // dataLen is what DataHeaderdWrite returns for the data header. addChunksLen sums
                // the length plus the 8-byte header of every chunk written other than fmt and
                // data, for the RIFF size below.
                int dataLen = 0;
                int addChunksLen = 0;
                WaveStreamReader reader = null;
                try
                {
                    using (writer = new BinaryWriter(File.Open(fNameOut, FileMode.Create)))
                    {
                        using (reader = new WaveStreamReader(fName))
                        {
                            BextChunk bext = null;
                            AxmlChunk axml = null;
                            // This first pass only locates bext and axml, and stops once both are
                            // found.
                            foreach (Chunk chunk in reader.chunkList)
                            {
                                if (chunk.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    bext = new BextChunk(chunk);
                                }
                                else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    axml = new AxmlChunk(chunk);
                                }
                                if (axml != null && bext != null)
                                {
                                    break;
                                }
                            }

                            // if not bext, then new Bext
                            if (bext == null)
                            {
                                // A file without bext gets a new one, which is written out when
                                // isBextWriteable is true.
                                bext = new BextChunk();
                            }
                            else
                            {
                                // An existing coding history is trimmed and gets the marker for
                                // the current mode once, following the same rule as in Open, here
                                // applied to the chunk that is written out.
                                bext.CodingHistory = bext.CodingHistory.Trim();
                                if (WindowMain.self.isLocalCloud)
                                {
                                    if (bext.CodingHistory.Length > 0)
                                    {
                                        if (!bext.CodingHistory.Contains("ElveZo CloudPack"))
                                        {
                                            bext.CodingHistory += "\r\nElveZo CloudPack";
                                        }
                                    }
                                    else
                                    {
                                        bext.CodingHistory = "ElveZo CloudPack";
                                    }
                                }
                                else
                                { 
                                    if (bext.CodingHistory.Length > 0)
                                    {
                                        if (!bext.CodingHistory.Contains("ElveZo Injected"))
                                        {
                                            bext.CodingHistory += "\r\nElveZo Injected";
                                        }
                                    }
                                    else
                                    {
                                        bext.CodingHistory = "ElveZo Injected";
                                    }
                                }
                            }

                            WAVHDR whdr = Utils.WaveHeaderFill(reader);
                            // The same even alignment as in Append, applied to every chunk written
                            // below except the data chunk.
                            int align = (int)(whdr.wBlockAlign % 2 == 0 ? whdr.wBlockAlign : whdr.wBlockAlign + 1); // FLV file specification v.10 Chapter 5.2

                            bext.aligment = align;
                            bext.Align(0);
                            if (axml != null)
                            {
                                axml.aligment = align;
                                axml.Align(0);
                            }
                            
                            // write file's header
                            Utils.WaveHeaderdWrite(writer, whdr);
                            
                            // BEXT
                            if (isBextWriteable)
                            {
                                // Counted with its 8-byte header so that the RIFF size includes
                                // it.
                                bext.Save(writer);
                                addChunksLen += bext.len + 8;
                            }

                            // AXML
                            if (axml != null && isAxmlWriteable)
                            { 
                                // The axml size is added later in the loop, taken from the source
                                // chunk.
                                axml.Save(writer); // << some programs can't read correctly the file like LogicPro, Wave Agent or other
                            }

                            // Totals the sample bytes copied, including the pad byte added when
                            // that total is odd.
                            UInt32 readed = 0;
                            foreach (Chunk chunk in reader.chunkList)
                            {  
                                if (chunk.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    // bext was written (and counted) before this loop when it
                                    // is writeable.
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    if (isAxmlWriteable)
                                    {
                                        addChunksLen += chunk.len + 8;
                                    }
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("fmt ") == 0)
                                {
                                    // The fmt chunk is not copied, because the header written from
                                    // whdr above takes its place.
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("data") == 0)
                                {
                                    // The data header is written first. The sample bytes are then
                                    // streamed in blocks of READ_SIZE until reader.Read returns 0.
                                    dataLen = Utils.DataHeaderdWrite(writer, whdr);
                                    byte[] data = new byte[READ_SIZE];
                                    int count;

                                    while ((count = reader.Read(data, 0, READ_SIZE)) > 0)
                                    {
                                        writer.Write(data, 0, count);
                                        readed += Convert.ToUInt32(count);
                                    }
                                    
                                    // An odd sample count gets one zero pad byte, counted in
                                    // readed; 1001 bytes become 1002.
                                    if ((readed % 2) != 0)
                                    {
                                        byte b = 0;
                                        writer.Write(b);
                                        readed++;
                                    }
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                                {
                                    // The old iXML is dropped, and the edited one is written after
                                    // the loop.
                                    continue;
                                }
                                else if (chunk.signature.ToLower().CompareTo("id3 ") == 0 && !isId3Writeable)
                                {
                                    continue;
                                }                            

                                // Every remaining chunk, including ID3 when it is writeable, is
                                // aligned and copied, and its size is counted.
                                chunk.Align(align);
                                chunk.Save(writer);
                                addChunksLen += chunk.len + 8;
                            };
                            reader.Close();
                            reader = null;

                            // The edited iXML always goes last, so when the file is opened again
                            // its iXML is the final chunk and Write can take the Replace path.
                            ixml.Align(align);
                            ixml.Save(writer); // << some programs can't read "iXML" correctly (for example Wave Agent)
                            addChunksLen += ixml.len + 8;

                            // The extra format bytes count toward the RIFF size: cbSize plus 2
                            // when cbSize is non-zero, and nothing otherwise. For example, cbSize
                            // 22 adds 24.
                            int extendtionLen = whdr.cbSize;
                            if (extendtionLen > 0)
                            {
                                extendtionLen += 2;
                            }

                            // Example: 1002 data bytes, 900 bytes of other chunks and cbSize 0
                            // give 1002 + 44 - 8 + 900 = 1938.
                            Utils.WaveDataHeaderLengthdWrite(writer, readed + 44 - 8 + (uint)addChunksLen + (uint)extendtionLen, readed, dataLen);
                        }
                        // The writer is closed and set to null before the swap, so the temporary
                        // file is released and the finally block does not close it again.
                        writer.Close();
                        writer = null;
                    }
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    // Delete followed by move replaces the original. originalDeleted is set
                    // between the two, so if the move fails the finally block keeps the temporary
                    // file.
                    File.Delete(fName);
                    originalDeleted = true;
                    File.Move(fNameOut, fName); // remove and rename
                }
                catch (Exception ex)
                {
                    // This branch only logs the failure, while the AIFF branch shows an error.
                    Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Couldn't add iXML to file" + Path.GetFileName(fName) + "\n" + ex.ToString());
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (writer != null)
                    {    
                        writer.Close();
                    }

                    // A temporary file that is still present here was not moved over the original.
                    // It is kept once the original is deleted, as it is then the only copy;
                    // otherwise it is removed. A failed delete is only logged.
                    if (File.Exists(fNameOut) && originalDeleted)
                    {
                        Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Updated file kept as " + fNameOut);
                    }
                    else if (File.Exists(fNameOut))
                    {
                        try
                        {
                            File.Delete(fNameOut);
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Couldn't delete temp. file " + fNameOut + "\n" + ex.ToString());
                        }
                    }
                }
            }
            else
            {
                // The AIFF rewrite copies the FORM header and form type as read, then each chunk
                // in order, and finally appends the new iXML and fixes the FORM size.
                BinaryReader reader = null;
                long inOutFileSize = 0;
                BextChunk bext = null;
                try
                {
                    // The writer is opened outside the using block and closed explicitly below or
                    // in the finally block.
                    writer = new BinaryWriter(File.Open(fNameOut, FileMode.Create));

                    using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {
                        inOutFileSize = reader.BaseStream.Length;
                        byte[] ChunkIDInBE = reader.ReadBytes(4);
                        StringBuilder chunkID = new StringBuilder();
                        for (int i = 0; i < ChunkIDInBE.Length; i++)
                        {
                            if (ChunkIDInBE[i] == 0x00)
                            {
                                break;
                            }
                            chunkID.Append(Convert.ToChar(ChunkIDInBE[i]).ToString());
                        }
                        string id = chunkID.ToString();
                        if (id.ToUpper().CompareTo("FORM") != 0)
                        {
                            WindowMain.ShowError("iXMLTailWriter: File has wrong structure or corrupted!", fName);
                            return false;
                        }
                        UInt32 fileSizeInBE32L = reader.ReadUInt32();
                        UInt32 filesize = Endian.SwapUInt32(fileSizeInBE32L);

                        // The original FORM size is copied as a placeholder and is overwritten at
                        // the end.
                        writer.Write(ChunkIDInBE);
                        writer.Write(fileSizeInBE32L);
                        ChunkIDInBE = reader.ReadBytes(4);
                        chunkID = new StringBuilder();
                        for (int i = 0; i < ChunkIDInBE.Length; i++)
                        {
                            if (ChunkIDInBE[i] == 0x00)
                            {
                                break;
                            }
                            chunkID.Append(Convert.ToChar(ChunkIDInBE[i]).ToString());
                        }
                        id = chunkID.ToString();
                        if ((id.ToUpper().CompareTo("AIFF") != 0) && (id.ToUpper().CompareTo("AIFC") != 0))
                        {
                            WindowMain.ShowError("iXMLTailWriter: Not found AIFx chunk", fName);
                            return false;
                        }
                        writer.Write(ChunkIDInBE);
                        bool collect = true;
                        UInt32 size = 0;
                        do
                        {
                            long ChunkStart = reader.BaseStream.Seek(0, SeekOrigin.Current);
                            long ActualChunkPos = ChunkStart;
                            if (ActualChunkPos >= inOutFileSize)
                            {
                                break;
                            }
                            ChunkIDInBE = reader.ReadBytes(4);
                            ActualChunkPos += ChunkIDInBE.Length;

                            if (ActualChunkPos >= inOutFileSize)
                            {
                                break;
                            }

                            chunkID = new StringBuilder();
                            for (int i = 0; i < ChunkIDInBE.Length; i++)
                            {
                                if (ChunkIDInBE[i] == 0x00)
                                {
                                    break;
                                }
                                chunkID.Append(Convert.ToChar(ChunkIDInBE[i]).ToString());
                            }
                            id = chunkID.ToString();

                            UInt32 fileSizeInp = reader.ReadUInt32();
                            size = Endian.SwapUInt32(fileSizeInp);
                            ActualChunkPos += 4;

                            if (ActualChunkPos >= inOutFileSize || (ActualChunkPos + size) > inOutFileSize)
                            {
                                break;
                            }
                            // SSND sample data is copied with its original header in blocks of
                            // READ_SIZE. Each pass reads at most the bytes left in the chunk, and
                            // the copy stops once size bytes are done or Read returns 0.
                            if (id.ToUpper().CompareTo("SSND") == 0)
                            {
                                writer.Write(ChunkIDInBE);
                                writer.Write(fileSizeInp);

                                int bytesReaded;
                                int readed = READ_SIZE;
                                uint totalReaded = 0;
                                byte[] data = new byte[READ_SIZE];
                                readed = (int)(((size - readed) > 0) ? readed : (int)size);
                                while ((bytesReaded = reader.Read(data, 0, readed)) > 0)
                                {
                                    writer.Write(data, 0, bytesReaded);
                                    totalReaded += (uint)bytesReaded;
                                    if (totalReaded >= size)
                                    {
                                        break;
                                    }
                                    readed = ((size - totalReaded) >= readed) ? readed : (int)(size - totalReaded);
                                }
                            }
                            else
                            if (size > 4194304) // 4Mb limit
                            {// other chunk memory limit
                                // A chunk over the limit is skipped rather than copied, so the
                                // rewritten file does not contain it.
                                reader.BaseStream.Seek((long)size, SeekOrigin.Current);
                            }
                            else
                            {
                                // Smaller chunks are read whole. The old iXML, and any bext, ID3
                                // or axml chunk not marked writeable, are dropped; the rest are
                                // copied with their original header.
                                byte[] data = reader.ReadBytes((int)size);
                                if (id.ToUpper().CompareTo("IXML") == 0)
                                {
                                }
                                else if (id.ToUpper().CompareTo("BEXT") == 0 && !isBextWriteable)
                                {
                                }
                                else if (id.ToUpper().CompareTo("ID3 ") == 0 && !isId3Writeable)
                                {
                                }
                                else if (id.ToUpper().CompareTo("AXML") == 0 && !isAxmlWriteable)
                                {
                                }
                                else
                                {
                                    writer.Write(ChunkIDInBE);
                                    writer.Write(fileSizeInp);
                                    writer.Write(data);
                                }
                            }
                            // A copied chunk of odd size keeps its pad byte, and the read steps
                            // over the source's.
                            if (writer.BaseStream.Position % 2 != 0)
                            {
                                writer.Write((byte)0);
                            }
                            ActualChunkPos += size + size % 2;
                            reader.BaseStream.Seek(ActualChunkPos, SeekOrigin.Begin);
                            if (ActualChunkPos >= inOutFileSize)
                            {
                                collect = false;
                                break;
                            }
                        } while (collect);
                        // The new iXML's size field counts the pad byte. For example, len 101
                        // writes 102 as the size, followed by 101 data bytes and one zero byte.
                        int iXMLSize = ixml.len;
                        int pad = iXMLSize % 2;
                        if (pad != 0)
                        {
                            iXMLSize++;
                        }
                        // The first four characters of the signature are written as one byte each,
                        // so the signature must have at least four characters.
                        StringBuilder signature = new StringBuilder(ixml.signature);
                        for (int i = 0; i < 4; i++)
                        {
                            writer.Write(Convert.ToByte(signature[i]));
                        }
                        writer.Write(Endian.SwapUInt32((uint)iXMLSize));
                        writer.Write(ixml.data);
                        if (pad != 0)
                        {
                            byte b = 0x00;
                            writer.Write(b);
                        }

                        // The FORM size is the final length minus 8, written big-endian; for
                        // example, 50,000 bytes gives 49,992.
                        uint fileLenPos = (uint)writer.Seek(0, SeekOrigin.End);
                        fileLenPos -= (uint)(8);
                        writer.Seek(4, SeekOrigin.Begin);

                        writer.Write(Endian.SwapUInt32(fileLenPos));
                        writer.Close();
                        writer = null;
                        if (reader != null)
                        {
                            reader.Close();
                        }
                        // The same delete-then-move swap as in the WAV branch, with the same
                        // originalDeleted rule.
                        File.Delete(fName);
                        originalDeleted = true;
                        File.Move(fNameOut, fName); // remove and rename
                    }
                }
                catch (Exception ex)
                {
                    WindowMain.ShowError("iXMLTailWriter: Couldn't add chunk to file", Path.GetFileName(fName), ex.ToString());
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (writer != null)
                    {
                        writer.Close();
                    }
                    if (File.Exists(fNameOut) && originalDeleted)
                    {
                        Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Updated file kept as " + fNameOut);
                    }
                    else if (File.Exists(fNameOut))
                    {
                        try
                        {
                            File.Delete(fNameOut);
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.Warning, "iXMLTailWriter: Couldn't delete temporary file " + fNameOut + "\n" + ex.Message);
                        }
                    }
                }

            }
            return true;
        }

        /// <summary>
        /// Only resets the state through Clear. No file stays open between calls, so there is
        /// nothing else to release.
        /// </summary>
        public void Close()
        {
            Clear();
        }

        /// <summary>
        /// Explicit interface implementation, reachable only through IDisposable, for example from
        /// a using statement. It does the same as Close.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }

    }
}
