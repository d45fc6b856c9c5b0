/*
 * Loads the ID3v2 tag of a WAV, AIFF or MP3 file into memory, along with any ID3v1 tag an MP3 file
 * has. It exposes library-style fields such as CD title, library, category and description as
 * string properties mapped onto tag frames, then writes the tag back. Each property setter
 * compares the new value with the current one, and only on a change updates the ID3v2 frames,
 * mirrors the value into the ID3v1 tag when one is loaded, and raises the shared dirty flag.
 * setNewValue applies one value and writes at once, while the Fill methods only stage changes that
 * a later Save call writes. Both write paths skip the file unless dirty is set, using the RIFF
 * writer for WAV/AIFF and the tag's own save for MP3.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using AHD.ID3;
using AHD.ID3.Frames;
using AHD.ID3.Types;
using Xceed.Wpf.DataGrid;
using DataRow = System.Data.DataRow;

namespace ElveZo.Chunks.Writers
{
    public class ID3ChunkWriter : IDisposable
    {
        /// <summary>
        /// Full path of the target file, used for every reopen and write and for the default
        /// description.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Lower-cased extension, such as ".mp3" or ".wav"; all per-format branches in the
        /// properties and in Save compare against it, so "Song.MP3" is treated as ".mp3".
        /// </summary>
        private string fileExt;
        /// <summary>
        /// Set by any property setter that changes a value, and by cover-art copying; Save and
        /// setNewValue write nothing unless it is true.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Stays null unless the file is an MP3 that already carries a version 1 tag; setters
        /// mirror values into it only when it is present.
        /// </summary>
        private ID3v1 id3v1;
        /// <summary>
        /// The tag all properties read and write; it is null only if loading failed or the
        /// extension is unsupported, which HaveID3v2 reports.
        /// </summary>
        private ID3v2 id3v2;
        /// <summary>
        /// Opens the file by its extension and keeps its tags; if the file cannot be opened or the
        /// type is unsupported, it returns early and id3v2 stays null.
        /// </summary>
        public ID3ChunkWriter(string filename)
        {
            fileName = filename;
            fileExt = Path.GetExtension(fileName).ToLower();
            id3v1 = null;
            id3v2 = null;

            // Only this constructor turns the three chunk-writeable flags on; the tag-chunk
            // constructor leaves them at their default false.
            isIxmlWriteable = isAxmlWriteable = isBextWriteable = true;

            if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff")
            {

                // The RIFF reader is disposed at the end of this block, so only the ID3v2 object
                // taken from it is kept, and Save opens the file again later.
                using (ID3RiffWriter tagRW = new ID3RiffWriter())
                {
                    if (!tagRW.Open(fileName))
                    {
                        Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Cannot open file " + Path.GetFileName(fileName));
                        return;
                    }
                    id3v2 = tagRW.ID3v2;
                }
            }
            else if (fileExt == ".mp3")
            {
                // For MP3 both tag versions are read; either can be missing, which leaves the
                // matching field null.
                ID3TagWrapper tf = new ID3TagWrapper(fileName, true);
                {

                    if (tf.HasID3V1)
                    {
                        id3v1 = tf.ID3v1;
                    }

                    if (tf.HasID3V2)
                    {
                        id3v2 = tf.ID3v2;
                    }

                }
            }
            else
            {
                // Returning here skips the empty-tag fallback below, so an unsupported file ends
                // with id3v2 null.
                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Unsupported file [type]!!" + Path.GetFileName(fileName));
                return;
            }

            dirty = false;

            // A supported file that opened but had no ID3v2 tag gets a new, empty tag marked
            // version 3.0, so setters can add frames and Save can write a fresh tag.
            if (id3v2 == null)
            {
                id3v2 = new ID3v2();
                ID3Version idv = new ID3Version((byte)3, (byte)0);
                id3v2.TagVersion = idv;
            }
        }
        /// <summary>
        /// Builds the tag from an already read chunk's bytes instead of opening the file; only
        /// WAV/AIFF names are accepted, and no empty-tag fallback runs, so a failed parse leaves
        /// id3v2 null.
        /// </summary>
        public ID3ChunkWriter(string filename, Chunk tagID3v2)
        {
            fileName = filename;
            fileExt = Path.GetExtension(fileName).ToLower();
            id3v1 = null;
            id3v2 = null;

            if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff")
            {
                // The chunk's data array is wrapped directly, and the file name is passed only as
                // context for the load call.
                MemoryStream s = new MemoryStream(tagID3v2.data);
                id3v2 = new ID3v2();
                Result res = id3v2.LoadFromMemoryStream(fileName, s);
                if (res != Result.OK)
                {
                    id3v2 = null;
                }
            }
            else
            {
                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter with ID3v2 tag: Unsupported file [type]" + Path.GetFileName(fileName));
                return;
            }

            dirty = false;

        }
        /// <summary>
        /// Stored in the ID3v2 album field; like most setters, it also copies the value into the
        /// ID3v1 album when that tag exists.
        /// </summary>
        public string CD_Title
        {
            get
            {
                // The wrapper is built anew on every access over the shared id3v2 object, so no
                // per-property state is kept in this class.
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                return id3w.Album;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (id3w.Album != value)
                {
                    id3w.Album = value;
                    dirty = true;
                    if (id3v1 != null)
                    {
                        id3v1.Album = value;
                    }
                }
            }
        }
        public string Artist
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                return id3w.Artist;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (id3w.Artist != value)
                {
                    id3w.Artist = value;
                    dirty = true;
                    if (id3v1 != null)
                    {
                        id3v1.Artist = value;
                    }
                }
            }
        }
        /// <summary>
        /// Holds a value only for MP3 files; for WAV/AIFF the getter returns "" and the setter does
        /// nothing, because Description already uses the comment field there.
        /// </summary>
        public string Comments
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt != ".mp3") { return ""; }
                return id3w.Comment;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt == ".mp3")
                {
                    if (id3w.Comment != value)
                    {
                        id3w.Comment = value;
                        dirty = true;
                        if (id3v1 != null)
                        {
                            id3v1.Comment = value;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Kept only in ID3v2; the version 1 tag gets no copy of this value.
        /// </summary>
        public string Publisher
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                return id3w.Publisher;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (id3w.Publisher != value)
                {
                    id3w.Publisher = value;
                    dirty = true;
                }
            }
        }
        /// <summary>
        /// Mapped by file type: for MP3 it is the title, so it shares a field with Track_Title, and
        /// for WAV/AIFF it is the comment. Setting it on an MP3 also updates the ID3v1 title.
        /// </summary>
        public string Description
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt == ".mp3") { return id3w.Title; } else { return id3w.Comment; }
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt != ".mp3")
                {
                    if (id3w.Comment != value)
                    {
                        id3w.Comment = value;
                        dirty = true;
                    }
                }
                else
                {
                    if (id3w.Title != value)
                    {
                        id3w.Title = value;
                        dirty = true;
                        if (id3v1 != null)
                        {
                            id3v1.Title = value;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Stored as the ID3v2 track text and, for MP3 files with a version 1 tag, as its one-byte
        /// track number.
        /// </summary>
        public string Index
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                return id3w.Track;
            }
            set
            {
                int newValue = 0;
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);

                // A value that fails to parse leaves newValue at 0, so "abc" or "" is stored as
                // track "0".
                Int32.TryParse(value, out newValue);

                // The comparison uses the normalised text, so " 7" and "7" both become "7", and
                // setting either when the track is already "7" does not raise dirty.
                if (id3w.Track != newValue.ToString())
                {
                    id3w.Track = newValue.ToString();
                    dirty = true;
                    if (id3v1 != null)
                    {
                        // The version 1 track holds one byte, so only the low 8 bits survive: 12
                        // stays 12, but 300 & 0xFF gives 44.
                        id3v1.Track = (byte)(newValue & 0xFF);
                    }

                }
            }
        }
        /// <summary>
        /// Uses the same title field as Description does for MP3, so for those files whichever of
        /// the two is set last wins.
        /// </summary>
        public string Track_Title
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                return id3w.Title;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (id3w.Title != value)
                {
                    id3w.Title = value;
                    dirty = true;
                    if (id3v1 != null)
                    {
                        id3v1.Title = value;
                    }
                }
            }
        }
        /// <summary>
        /// Kept only in ID3v2, with no version 1 copy.
        /// </summary>
        public string Composer
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                return id3w.Composer;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (id3w.Composer != value)
                {
                    id3w.Composer = value;
                    dirty = true;
                }
            }
        }
        /// <summary>
        /// Passed as text to both tags; any conversion for the version 1 genre happens inside its
        /// setter.
        /// </summary>
        public string Genre
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                return id3w.Genre;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (id3w.Genre != value)
                {
                    id3w.Genre = value;
                    dirty = true;
                    if (id3v1 != null)
                    {
                        id3v1.Genre = value;
                    }
                }
            }
        }
        /// <summary>
        /// MP3 only: returns "" and ignores writes for WAV/AIFF files.
        /// </summary>
        public string BPM
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt != ".mp3") { return ""; }
                return id3w.BPM;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt == ".mp3")
                {
                    if (id3w.BPM != value)
                    {
                        id3w.BPM = value;
                        dirty = true;
                    }
                }
            }
        }
        /// <summary>
        /// MP3 only, like BPM; no version 1 copy is made.
        /// </summary>
        public string Mood
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt != ".mp3") { return ""; }
                return id3w.Mood;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt == ".mp3")
                {
                    if (id3w.Mood != value)
                    {
                        id3w.Mood = value;
                        dirty = true;
                    }
                }
            }
        }
        /// <summary>
        /// MP3 only; no other method in this class sets it.
        /// </summary>
        public string Ufid
        {
            get
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt != ".mp3") { return ""; }
                return id3w.Ufid;
            }
            set
            {
                ID3v2QuickWrapper id3w = new ID3v2QuickWrapper(id3v2);
                if (fileExt == ".mp3")
                {
                    if (id3w.Ufid != value)
                    {
                        id3w.Ufid = value;
                        dirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// These three flags are handed to the RIFF writer in Save, and only Save uses them.
        /// </summary>
        public bool isBextWriteable { get; set; }
        public bool isIxmlWriteable { get; set; }
        public bool isAxmlWriteable { get; set; }
        /// <summary>
        /// False when the tag could not be loaded or the file type is unsupported; callers can
        /// check it before using the properties.
        /// </summary>
        public bool HaveID3v2
        {
            get { return id3v2 != null; }
        }
        /// <summary>
        /// Reports whether setNewValue would apply a column for the given file kind, using the same
        /// names and the same wave conditions. For example, "Cue Number" becomes "cue_number" and
        /// gives true only when isWave is false.
        /// </summary>
        public static bool CheckFieldInList(string fieldName, bool isWave)
        {
            bool ret = false;

            // Lower-casing and turning spaces into underscores lets display names such as "Track
            // Title" match the cases.
            switch (fieldName.ToLower().Replace(" ", "_"))
            {
                case "artist":
                    ret = isWave ? false : true;
                    break;
                case "cd_title":
                    ret = true;
                    break;
                case "genre":
                    ret = isWave ? false : true;
                    break;
                case "library":
                    ret = isWave ? true : false;
                    break;
                case "description":
                    ret = true;
                    break;
                case "track_title":
                    ret = true;
                    break;
                case "index":
                    ret = isWave ? true : false;
                    break;
                case "composer":
                    ret = true;
                    break;
                case "category":
                    ret = isWave ? true : false;
                    break;
                case "comments":
                    ret = true;
                    break;
                case "publisher":
                    ret = true;
                    break;
                case "cue_number":
                    ret = isWave ? false : true;
                    break;
                case "bpm":
                    ret = isWave ? false : true;
                    break;
                case "mood":
                    ret = isWave ? false : true;
                    break;
                default:
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Applies one column value and, if it changed anything, writes the tag straight to the
        /// file. It returns true only when a write happened.
        /// </summary>
        public bool setNewValue(string dbColumnName, string newValue, bool wave)
        {
            try
            {
                // An empty value is rejected outright, so this method can never clear a field.
                if (newValue == string.Empty)
                {
                    return false;
                }
                bool res = false;
                // The wave flag picks the mapping, as in CheckFieldInList: WAV "library" and
                // "category" go to Artist and Genre, while MP3 "artist" and "genre" go straight
                // there and "cue_number" goes to Index.
                switch (dbColumnName.ToLower().Replace(" ", "_"))
                {
                    case "artist":
                        if (!wave)
                        {
                            Artist = newValue;
                            res = true;
                        }
                        break;
                    case "cd_title":
                        CD_Title = newValue;
                        res = true;
                        break;
                    case "genre":
                        if (!wave)
                        {
                            Genre = newValue;
                            res = true;
                        }
                        break;
                    case "library":
                        if (wave)
                        {
                            Artist = newValue;
                            res = true;
                        }
                        break;
                    case "description":
                        Description = newValue;
                        res = true;
                        break;
                    case "track_title":
                        Track_Title = newValue;
                        res = true;
                        break;
                    case "index":
                        if (wave)
                        {
                            Index = newValue;
                            res = true;
                        }
                        break;
                    case "composer":
                        Composer = newValue;
                        res = true;
                        break;
                    case "category":
                        if (wave)
                        {
                            Genre = newValue;
                            res = true;
                        }
                        break;
                    case "comments":
                        Comments = newValue;
                        res = true;
                        break;
                    case "publisher":
                        Publisher = newValue;
                        res = true;
                        break;
                    case "cue_number":
                        if (!wave)
                        {
                            Index = newValue;
                            res = true;
                        }
                        break;
                    case "bpm":
                        if (!wave)
                        {
                            BPM = newValue;
                            res = true;
                        }
                        break;
                    case "mood":
                        if (!wave)
                        {
                            Mood = newValue;
                            res = true;
                        }
                        break;
                    default:
                        break;
                }

                // Even when res is true, an unchanged value leaves dirty false, so nothing is
                // written and the method returns false.
                if (res && id3v2 != null)
                {
                    // A WAV whose description is still empty gets the file name without extension,
                    // so "C:\a\Rain.wav" gets "Rain"; this also forces a write.
                    if (wave && Description.Length == 0)
                    {
                        Description = Path.GetFileNameWithoutExtension(fileName);
                        dirty = true;
                    }
                    if (dirty)
                    {
                        // The caller's wave flag picks the writer, not fileExt. Unlike Save, this
                        // path does not pass the chunk-writeable flags to the RIFF writer.
                        if (wave)
                        {
                            using (ID3RiffWriter tagRW = new ID3RiffWriter())
                            {
                                if (!tagRW.Open(fileName))
                                {
                                    WindowMain.self.SetMark("ID3 Error 1:");
                                    Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter Error 1 : Cannot open file " + Path.GetFileName(fileName));
                                    return false;
                                }

                                if (!tagRW.Write(id3v2))
                                {
                                    WindowMain.self.SetMark("ID3 Error 2:");
                                    Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter Error 2: Cannot write file " + Path.GetFileName(fileName));
                                    return false;
                                }
                            }

                        }
                        else
                        {
                            // When an ID3v1 tag was loaded it is saved together with the ID3v2
                            // tag, so the values mirrored by the setters reach both.
                            Result r = (id3v1 == null) ? id3v2.Save(fileName) : id3v2.Save(fileName, id3v1);

                            if (r != Result.OK)
                            {
                                WindowMain.self.SetMark("ID3 Error 3:");
                                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter Error 3: Cannot write file " + Path.GetFileName(fileName));
                                return false;
                            }
                        }

                        return true;
                    }
                }
                // Reached when the column did not apply, when the tag is missing, or when nothing
                // changed.
                return false;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Couldn't set new ID3 value for file" + Path.GetFileName(fileName) + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Stages every non-empty value from a two-column Field/Value table into the tag without
        /// saving. It returns false only if an exception was caught.
        /// </summary>
        public bool FillFromDetails(DataTable detailsTable)
        {
            try
            {
                // The table is locked for both passes so other code that locks it cannot change
                // its rows between the two passes.
                lock (detailsTable)
                {
                    bool isWave = false;
                    bool isAiff = false;
                    bool isMP3 = false;

                    // The first pass only finds the "filename" row to learn the file kind. Without
                    // that row all three flags stay false, and only the unconditional fields are
                    // applied.
                    foreach (DataRow row in detailsTable.Rows)
                    {
                        string field = row["Field"].ToString();
                        string value = row["Value"].ToString();
                        if (field.ToLower() == "filename")
                        {
                            string fileName = value;
                            isWave = Utils.isWaveFile(fileName);
                            isAiff = Utils.isAiffFile(fileName);
                            isMP3 = Utils.isMP3File(fileName);
                            break;
                        }
                    }

                    // The second pass maps fields as setNewValue does, but uses the file kind
                    // found in the table rather than the wave flag.
                    foreach (DataRow row in detailsTable.Rows)
                    {
                        string field = row["Field"].ToString();
                        string value = row["Value"].ToString();
                        // Empty values are skipped, so this method cannot clear a field either.
                        if (value != string.Empty)
                        {
                            switch (field.ToLower().Replace(" ", "_"))
                            {
                                case "artist":
                                    if (isMP3) { Artist = value; }
                                    break;
                                case "cd_title":
                                    CD_Title = value;
                                    break;
                                case "genre":
                                    if (isMP3) { Genre = value; }
                                    break;
                                case "library":
                                    if (isWave || isAiff) { Artist = value; }
                                    break;
                                case "description":
                                    Description = value;
                                    break;
                                case "track_title":
                                    Track_Title = value;
                                    break;
                                case "index":
                                    if (isWave || isAiff) { Index = value; }
                                    break;
                                case "composer":
                                    Composer = value;
                                    break;
                                case "category":
                                    if (isWave || isAiff) { Genre = value; }
                                    break;
                                case "comments":
                                    Comments = value;
                                    break;
                                case "publisher":
                                    Publisher = value;
                                    break;
                                case "cue_number":
                                    if (isMP3) { Index = value; }
                                    break;
                                case "bpm":
                                    if (isMP3) { BPM = value; }
                                    break;
                                case "mood":
                                    if (isMP3) { Mood = value; }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Couldn't fill ID3 from details for file" + Path.GetFileName(fileName) + ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the selected result-grid row whose "id" equals the given id into the tag, without
        /// saving. It returns false if an exception was caught.
        /// </summary>
        public bool FillFromResults(int id)
        {
            // The work runs on the UI dispatcher because it reads the WPF grid's selection and
            // columns; Invoke blocks the calling thread until it finishes and hands back the
            // lambda's result.
            return Application.Current.Dispatcher.Invoke(new Func<bool>(() =>
            {
                {
                    try
                    {
                        for (int i = 0; i < WindowMain.self.dataGridResults.SelectedItems.Count; i++)
                        {
                            DataRowView rowFromResult = WindowMain.self.dataGridResults.SelectedItems[i] as DataRowView;
                            // Each selected item is cast to a row view and its "id" text parsed. A
                            // failure here is caught below and ends the whole loop with false.
                            int iid = Convert.ToInt32(rowFromResult["id"].ToString());
                            if (iid == id)
                            {
                                string fileName = rowFromResult["filename"].ToString();
                                bool isWave = Utils.isWaveFile(fileName);
                                bool isAiff = Utils.isAiffFile(fileName);
                                bool isMP3 = Utils.isMP3File(fileName);

                                // Each grid column's title is used as the row's column name, so
                                // the titles must match the data columns or the lookup throws and
                                // the method returns false.
                                foreach (ColumnBase column in WindowMain.self.dataGridResults.Columns)
                                {
                                    string columnName = column.Title.ToString();
                                    string value = rowFromResult[columnName].ToString();

                                    if (value != "")
                                    {
                                        switch (columnName.ToLower().Replace(" ", "_"))
                                        {
                                            case "cd_title":
                                                CD_Title = value;
                                                break;
                                            case "genre":
                                                if (isMP3) { Genre = value; }
                                                break;
                                            case "library":
                                                if (isWave || isAiff) { Artist = value; }
                                                break;
                                            case "description":
                                                Description = value;
                                                break;
                                            case "track_title":
                                                Track_Title = value;
                                                break;
                                            // Here Index is set for every file kind, while the
                                            // details and record paths set it from "index" only
                                            // for WAV/AIFF or from "cue_number" for MP3.
                                            case "index":
                                                Index = value;
                                                break;
                                            case "composer":
                                                Composer = value;
                                                break;
                                            case "category":
                                                if (isWave || isAiff) { Genre = value; }
                                                break;
                                            case "comments":
                                                Comments = value;
                                                break;
                                            case "publisher":
                                                Publisher = value;
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter:Couldn't fill ID3 from results for id = " + id.ToString() + ex.ToString());
                        return false;
                    }
                }
                return true;
            }));
        }

        /// <summary>
        /// Stages a database record into the tag without saving. It returns true when at least one
        /// field got a different value, and false when none did or an exception was caught.
        /// </summary>
        public bool FillFromRecord(Dictionary<string, string> record)
        {
            bool res = false;

            try
            {
                // The "filename" key is required; if it is missing, the lookup throws and the
                // method returns false through the catch.
                string fileName = record["filename"];
                bool isWave = Utils.isWaveFile(fileName);
                bool isAiff = Utils.isAiffFile(fileName);
                bool isMP3 = Utils.isMP3File(fileName);

                foreach (string fieldName in record.Keys)
                {
                    // Unlike the other Fill methods, empty values are not skipped, so an empty
                    // string clears a field that currently has text.
                    string value = record[fieldName];

                    switch (fieldName.ToLower().Replace(" ", "_"))
                    {
                        case "cd_title":
                            if (CD_Title != value)
                            {
                                CD_Title = value; res = true;
                            }
                            break;
                        case "genre":
                            if (isMP3)
                            {
                                if (Genre != value) { Genre = value; res = true; }
                            }
                            break;
                        case "library":
                            if (isWave || isAiff)
                            {
                                if (Artist != value) { Artist = value; res = true; }
                            }
                            break;
                        case "description":
                            if (Description != value)
                            {
                                Description = value; res = true;
                            }
                            break;
                        case "track_title":
                            if (Track_Title != value)
                            {
                                Track_Title = value; res = true;
                            }
                            break;
                        // Index is compared as text, so an empty value against "0" counts as a
                        // change and sets res, even though the setter then stores "0" again and
                        // leaves dirty unchanged.
                        case "index":
                            if (Index != value)
                            {
                                Index = value; res = true;
                            }
                            break;
                        case "composer":
                            if (Composer != value)
                            {
                                Composer = value; res = true;
                            }
                            break;
                        case "category":
                            if (isWave || isAiff)
                            {
                                if (Genre != value)
                                {
                                    Genre = value; res = true;
                                }
                            }
                            break;
                        case "comments":
                            if (Comments != value)
                            {
                                Comments = value; res = true;
                            }
                            break;
                        case "publisher":
                            if (Publisher != value)
                            {
                                Publisher = value; res = true;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter:Couldn't fill ID3 from database for id = " + record["id"].ToString() + ex.ToString());
                return false;
            }
            return res;
        }

        /// <summary>
        /// Copies a cover picture from another file's ID3v2 tag into this writer's tag. It returns
        /// false if the source cannot be read, has no tag or has no picture of the wanted type.
        /// </summary>
        public bool FillCoverArtFromSource(string fileSource)
        {
            bool res = false;

            string ext = Path.GetExtension(fileSource).ToLower();
            ID3v2 id3;
            // The source's kind comes from its own extension, so a picture can come from an MP3
            // into a WAV writer or the other way round.
            if (ext == ".wav" || ext == ".aif" || ext == ".aiff")
            {
                using (ID3RiffWriter rw = new ID3RiffWriter())
                {
                    if (!rw.Open(fileSource))
                    {
                        return false;
                    }
                    id3 = rw.ID3v2;
                }
            }
            else if (ext == ".mp3")
            {
                ID3TagWrapper tfs = new ID3TagWrapper(fileSource, true);
                if (!tfs.HasID3V2)
                {
                    return false;
                }

                id3 = tfs.ID3v2;
            }
            else
            {
                return false;
            }

            if (id3 == null)
            {
                return false;
            }

            byte[] cover = null;
            string mime = "";
            // The loop does not stop at a match, so if several frames have picture type index 3,
            // the last one's data and MIME type are used.
            foreach (ID3TagFrame frame in id3.Frames)
            {
                if (frame is AttachedPictureFrame)
                {
                    try
                    {
                        if (((AttachedPictureFrame)frame).PictureType == ID3FrameConsts.PictureTypes[3])
                        {
                            mime = ((AttachedPictureFrame)frame).MIME;
                            cover = ((AttachedPictureFrame)frame).PictureData;
                        }
                    }
                    catch (Exception)
                    {
                        // An exception while reading a frame ends the copy with false, and nothing
                        // is added to this tag.
                        return false;
                    }
                }
            }

            if (cover == null)
            {
                return false;
            }

            string ids = "Attached picture frame";
            string ida = "APIC";
            // A new APIC frame is built rather than reused from the source, so this tag gets its
            // own frame with the copied bytes and MIME type.
            AttachedPictureFrame afp = new AttachedPictureFrame(ida, ids, null, 0);
            afp.MIME = mime;
            afp.PictureType = ID3FrameConsts.PictureTypes[3];
            afp.PictureData = cover;

            // The frame is added without removing existing picture frames, so calling this twice
            // adds two cover frames. Only dirty is set, and Save must follow for the file to
            // change.
            id3v2.Frames.Add(afp);
            dirty = true;

            res = true;

            return res;
        }


        /// <summary>
        /// Writes the staged tag to the file with the writer that matches its extension. It returns
        /// true only when a write succeeded, and false when nothing was dirty.
        /// </summary>
        public bool Save()
        {
            try
            {
                if (id3v2 != null)
                {
                    // Any non-MP3 file with an empty description gets its base file name, which
                    // also forces a write even if no other field changed.
                    if (fileExt != ".mp3" && Description.Length == 0)
                    {
                        Description = Path.GetFileNameWithoutExtension(fileName);
                        dirty = true;
                    }
                    if (dirty)
                    {
                        if (fileExt == ".wav" || fileExt == ".aif" || fileExt == ".aiff")
                        {
                            using (ID3RiffWriter tagRW = new ID3RiffWriter())
                            {
                                if (!tagRW.Open(fileName))
                                {
                                    Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter 1 : Cannot open file " + Path.GetFileName(fileName));
                                    return false;
                                }
                                // The writeable flags are copied onto the RIFF writer before
                                // Write, so the writer can handle those chunks as the caller set
                                // them.
                                tagRW.isBextWriteable = isBextWriteable;
                                tagRW.isIxmlWriteable = isIxmlWriteable;
                                tagRW.isAxmlWriteable = isAxmlWriteable;
                                if (!tagRW.Write(id3v2))
                                {
                                    Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter 1: Cannot write file " + Path.GetFileName(fileName));
                                    return false;
                                }
                            }
                        }
                        else if (fileExt == ".mp3")
                        {
                            // Same MP3 path as setNewValue: both tags are saved when a version 1
                            // tag was loaded.
                            Result r = (id3v1 == null) ? id3v2.Save(fileName) : id3v2.Save(fileName, id3v1);

                            if (r != Result.OK)
                            {
                                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter: Cannot write file " + Path.GetFileName(fileName));
                                return false;
                            }
                        }
                        else
                        {
                            Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter : Not supported file type" + Path.GetFileName(fileName));
                            return false;
                        }
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // Any exception while writing is only logged with the file name, and the method
                // reports failure.
                Utils.LogWrite(LogEventType.Error, "ID3ChunkWriter :  Couldn't save ID3 to file " + Path.GetFileName(fileName));
                return false;
            }
        }

        /// <summary>
        /// The finalizer just calls Dispose, which releases nothing, because the RIFF readers this
        /// class opens are disposed in their own using blocks.
        /// </summary>
        ~ID3ChunkWriter()
        {
            Dispose();
        }

        public void Dispose()
        {
        }
    }
}
