/*
 * Keeps the FLAC Vorbis comment tags for one FLAC file in memory and writes them back into that
 * file's Vorbis comment block through FlacLibSharp. A caller first calls Create, which reads
 * nothing, or Open, which loads the existing tags; either one sets the open state that
 * SetFlacParameter, GetFlacParameter and Write require. Tags are then filled from a Field/Value
 * details table, from the selected rows of the main window's results grid, or directly with
 * SetFlacParameter. Write then edits a temporary copy of the file and swaps it in for the
 * original. Column names reach tag types through a static name-to-type table after spaces become
 * underscores and letters are lowered, and each tag read or set is also OR-ed into a ulong mask
 * exposed as Fields. Close, Dispose and the start of Create and Open reset the path, the open
 * state and the tag values, so one instance can be reused for several files.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;

using static ElveZo.WindowMain;

using FlacLibSharp;

namespace ElveZo.Chunks.Writers
{
    /// <summary>
    /// Writer for FLAC Vorbis format block of comments in FLAC
    /// </summary>
    public class FLACVorbisCommentWriter : IDisposable
    {
        /// <summary>
        /// Database columns to FLAC Vorbis comments columns mapping array
        /// </summary>
        private static Dictionary<String, FlacVorbisCommentParameterType> db2flaccolumns = new Dictionary<String, FlacVorbisCommentParameterType>()
        {
            {"cd_title", FlacVorbisCommentParameterType.ALBUM },
            {"artist", FlacVorbisCommentParameterType.ARTIST },
            {"description", FlacVorbisCommentParameterType.DESCRIPTION },
            {"original_date", FlacVorbisCommentParameterType.DATE },
            {"originator", FlacVorbisCommentParameterType.CONTACT },
            {"comments", FlacVorbisCommentParameterType.COMMENT },
            {"location", FlacVorbisCommentParameterType.LOCATION },
            {"publisher", FlacVorbisCommentParameterType.PUBLISHER },
            {"track_title", FlacVorbisCommentParameterType.TITLE },
            {"composer", FlacVorbisCommentParameterType.COMPOSER },
            {"genre", FlacVorbisCommentParameterType.GENRE },
            {"episode", FlacVorbisCommentParameterType.VERSION },
            {"copyright", FlacVorbisCommentParameterType.COPYRIGHT },
            {"manufacturer", FlacVorbisCommentParameterType.ORGANIZATION },
            {"notes", FlacVorbisCommentParameterType.LICENSE },
            {"unique_id", FlacVorbisCommentParameterType.ISRC },
            {"cue_number", FlacVorbisCommentParameterType.TRACKNUMBER }
        };
        /// <summary>
        /// Checking that Flac field is in the list of used field
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static bool CheckFieldInList(string fieldName)
        {
            // Returns true only for the 17 column names that are also keys of db2flaccolumns, so a
            // name that passes here also resolves to a real tag type in GetFlacParameterType. A
            // null fieldName throws at ToLower.
            bool bRes = false;
            // Uses the same normalisation as GetFlacParameterType, in the other order but with the
            // same result. "Track Title" becomes "track_title" and matches. "Track-Title" becomes
            // "track-title" and does not match, because only spaces are replaced.
            string fName = fieldName.ToLower().Replace(" ", "_");
            switch (fName)
            {
                // This case list must stay in step with the keys of db2flaccolumns. A column added
                // to only one of them makes this check and the type lookup disagree about which
                // names are usable.
                case "cd_title":
                case "artist":
                case "description":
                case "original_date":
                case "originator":
                case "comments":
                case "location":
                case "publisher":
                case "track_title":
                case "composer":
                case "genre":
                case "episode":
                case "copyright":
                case "manufacturer":
                case "notes":
                case "unique_id":
                case "cue_number":
                    bRes = true;
                    break;
            }
            return bRes;
        }
        /// <summary>
        /// Maps a database or details column name to its Vorbis comment type and returns it as a
        /// ulong, so the result can be OR-ed straight into the Fields mask. An unknown name gives
        /// NONE cast to ulong, which FillFromDetails compares against before using the value.
        /// </summary>
        public static ulong GetFlacParameterType(string columnName)
        {
            FlacVorbisCommentParameterType retval = FlacVorbisCommentParameterType.NONE;
            // Spaces are replaced before lowering, so "Original Date" becomes "original_date" and
            // maps to DATE, and "Cue Number" becomes "cue_number" and maps to TRACKNUMBER.
            String colName = columnName.Replace(" ", "_").ToLower();
            // The key is checked first, so an unknown name returns NONE instead of the dictionary
            // indexer throwing KeyNotFoundException.
            if (!db2flaccolumns.ContainsKey(colName))
                return (ulong)retval;

            retval = db2flaccolumns[colName];

            return (ulong)retval;
        }

        private const Int32 READ_SIZE = 0x30000;
        /// <summary>
        /// Holds the path given to the last successful Create or Open. It is empty after Clear and
        /// after a failed Create or Open, because both call Clear before they check the name.
        /// </summary>
        public String FileName
        {
            get
            {
                return fileName;
            }
        }

        private String fileName;

        /// <summary>
        /// Prefix used in several error and log messages from this class.
        /// </summary>
        private const String className = "FlacWriter";

        /// <summary>
        /// Mask of the fields what have been read or set in the file
        /// </summary>
        private ulong fields = 0;
        /// <summary>
        /// Read-only view of the tag mask. Clear does not reset it, so bits set while handling an
        /// earlier file stay set for the life of the instance.
        /// </summary>
        public ulong Fields
        {
            get
            {
                return fields;
            }
        }
        /// <summary>
        /// Flac Tags collection
        /// </summary>
        private Dictionary<FlacVorbisCommentParameterType, string> flacTags = new Dictionary<FlacVorbisCommentParameterType, string>();

        /// <summary>
        /// Set by Open when the file already has a Vorbis comment block, and reset by Clear.
        /// </summary>
        private bool exists;
        /// <summary>
        /// True only after a successful Create or Open. SetFlacParameter, GetFlacParameter and
        /// Write all refuse to work while it is false.
        /// </summary>
        private bool open;
        public FLACVorbisCommentWriter()
        {
            // Starts in the cleared, not-open state, so Create or Open must succeed before any tag
            // can be set.
            Clear();
        }
        /// <summary>
        /// Get value of the FLAC Vorbis comment field
        /// </summary>
        /// <param name="type">Flac Vorbis comment field type</param>
        /// <returns>Flac Vorbis comment field value</returns>
        public string GetFlacParameter(FlacVorbisCommentParameterType type)
        {
            // When no file is open, this logs an error and returns an empty string. That is the
            // same result as an absent tag, so a caller cannot tell the two cases apart from the
            // return value alone.
            string res = "";
            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, "FlacWriter: try to get Flac Vorbis comment field for not opened file");
                return res;
            }
            if (flacTags.ContainsKey(type))
                return flacTags[type];
            return "";
        }
        /// <summary>
        /// Set FLAC Vorbis comment field value and field type
        /// </summary>
        /// <param name="type">Flac Vorbis comment field type</param>
        /// <param name="value">Flac Vorbis comment field value</param>
        /// <returns>TRUE if OK or FALSE if something went wrong</returns>
        public bool SetFlacParameter(FlacVorbisCommentParameterType type, string value)
        {
            // Fails without touching the mask or the tags when no file is open. This is the
            // failure that FillFromDetails and FillFromResults report when they are called before
            // Create or Open.
            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, "FlacWriter: try to set FLAC field for not opened file");
                return false;
            }
            // The type is recorded in the mask even when the value is empty. Write later skips
            // empty values, so the bit can be set for a tag that never reaches the file.
            fields |= (ulong)type;
            // Acts as an upsert: a second call for the same type replaces the earlier value. For
            // example, a details row applied after a database fill overrides the database value
            // for that tag.
            if (flacTags.ContainsKey(type))
            {
                flacTags[type] = value;
            }
            else
            {
                flacTags.Add(type, value);
            }
            return true;
        }
        /// <summary>
        /// Clear the FLAC writer
        /// </summary>
        public void Clear()
        {
            // Resets the path, the existence flag and the open state, and drops all tag values.
            // The fields mask is left unchanged.
            fileName = "";
            exists = false;
            open = false;
            flacTags.Clear();
        }
        /// <summary>
        /// Close the FLAC writer
        /// </summary>
        public void Close()
        {
            // Open reads inside a using block, so there is no file handle left to release here.
            // Closing only resets the in-memory state.
            Clear();
        }
        /// <summary>
        /// Create the file in preparation for recording the FLAC Vorbis comments
        /// </summary>
        /// <param name="fName">Full path of the FLAC file name</param>
        /// <returns>TRUE if success or FALSE if failed</returns>
        public bool Create(string fName)
        {
            // Clear for new values
            Clear();
            // A name that Utils.isFlacFile rejects leaves the writer cleared and not open.
            if (!Utils.isFlacFile(fName))
                return false;
            // Nothing is read from the file here. Write will later add or replace only the tags
            // set after this call and leave every other field already in the file as it is.
            open = true;
            fileName = fName;
            return true;
        }
        /// <summary>
        /// Open file for reading the FLAC Vorbis comments
        /// </summary>
        /// <param name="fName">Full path of the file name</param>
        /// <returns>True if success or FALSE if failed</returns>
        public bool Open(string fName)
        {
            // Starts from an empty tag set, so tags from a previously opened file cannot carry
            // over into this one.
            Clear();
            if (!Utils.isFlacFile(fName))
                return false;
            try
            {
                // FlacLibSharp parses the file inside this using block and is disposed at its end,
                // so no handle stays open after Open returns.
                using (FlacFile flacFile = new FlacFile(fName))
                {
                    VorbisComment vorbisComment = flacFile.VorbisComment;
                    // A file without a Vorbis comment block still opens successfully, with no
                    // tags. Write will then append a new block for it.
                    if (vorbisComment != null)
                    {
                        exists = true;
                        // Each entry is a field name with its values. Names are compared in upper
                        // case, so "album" and "Album" both land on ALBUM, and names not listed
                        // below are ignored. The value is stored as the text its ToString gives.
                        foreach (KeyValuePair<String, VorbisCommentValues> kvp in vorbisComment)
                        {
                            switch (kvp.Key.ToUpper())
                            {
                                // String value type
                                case "ALBUM":
                                    // Every case has the same shape: upsert the tag, then set its
                                    // bit in the mask. ALBUM is the tag the cd_title column maps
                                    // to. A new tag needs its own case here and in Write.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ALBUM))
                                        flacTags[FlacVorbisCommentParameterType.ALBUM] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.ALBUM, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.ALBUM;
                                    break;
                                // String value type
                                case "ARTIST":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ARTIST))
                                        flacTags[FlacVorbisCommentParameterType.ARTIST] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.ARTIST, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.ARTIST;
                                    break;
                                // String value type
                                case "COMMENT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COMMENT))
                                        flacTags[FlacVorbisCommentParameterType.COMMENT] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.COMMENT, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.COMMENT;
                                    break;
                                // String value type
                                case "COMPOSER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COMPOSER))
                                        flacTags[FlacVorbisCommentParameterType.COMPOSER] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.COMPOSER, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.COMPOSER;
                                    break;
                                // String value type
                                case "CONTACT":
                                    // CONTACT is the tag the originator column maps to, so it is
                                    // read back into that type.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.CONTACT))
                                        flacTags[FlacVorbisCommentParameterType.CONTACT] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.CONTACT, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.CONTACT;
                                    break;
                                // String value type
                                case "COPYRIGHT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COPYRIGHT))
                                        flacTags[FlacVorbisCommentParameterType.COPYRIGHT] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.COPYRIGHT, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.COPYRIGHT;
                                    break;
                                // String value type
                                case "DATE":
                                    // DATE is the tag the original_date column maps to.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.DATE))
                                        flacTags[FlacVorbisCommentParameterType.DATE] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.DATE, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.DATE;
                                    break;
                                // String value type
                                case "DESCRIPTION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.DESCRIPTION))
                                        flacTags[FlacVorbisCommentParameterType.DESCRIPTION] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.DESCRIPTION, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.DESCRIPTION;
                                    break;
                                // String value type
                                case "GENRE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.GENRE))
                                        flacTags[FlacVorbisCommentParameterType.GENRE] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.GENRE, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.GENRE;
                                    break;
                                // String value type
                                case "ISRC":
                                    // ISRC is the tag the unique_id column maps to.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ISRC))
                                        flacTags[FlacVorbisCommentParameterType.ISRC] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.ISRC, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.ISRC;
                                    break;
                                // String value type
                                case "LICENSE":
                                    // LICENSE is the tag the notes column maps to.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.LICENSE))
                                        flacTags[FlacVorbisCommentParameterType.LICENSE] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.LICENSE, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.LICENSE;
                                    break;
                                // String value type
                                case "LOCATION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.LOCATION))
                                        flacTags[FlacVorbisCommentParameterType.LOCATION] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.LOCATION, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.LOCATION;
                                    break;
                                // String value type
                                case "ORGANIZATION":
                                    // ORGANIZATION is the tag the manufacturer column maps to.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ORGANIZATION))
                                        flacTags[FlacVorbisCommentParameterType.ORGANIZATION] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.ORGANIZATION, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.ORGANIZATION;
                                    break;
                                // String value type
                                case "PUBLISHER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.PUBLISHER))
                                        flacTags[FlacVorbisCommentParameterType.PUBLISHER] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.PUBLISHER, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.PUBLISHER;
                                    break;
                                // String value type
                                case "TITLE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.TITLE))
                                        flacTags[FlacVorbisCommentParameterType.TITLE] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.TITLE, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.TITLE;
                                    break;
                                // String value type
                                case "TRACKNUMBER":
                                    // TRACKNUMBER is the tag the cue_number column maps to. It is
                                    // kept as text like every other field.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.TRACKNUMBER))
                                        flacTags[FlacVorbisCommentParameterType.TRACKNUMBER] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.TRACKNUMBER, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.TRACKNUMBER;
                                    break;
                                // String value type
                                case "VERSION":
                                    // VERSION is the tag the episode column maps to.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.VERSION))
                                        flacTags[FlacVorbisCommentParameterType.VERSION] = kvp.Value.ToString();
                                    else
                                        flacTags.Add(FlacVorbisCommentParameterType.VERSION, kvp.Value.ToString());
                                    fields |= (ulong)FlacVorbisCommentParameterType.VERSION;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any parse or I/O failure is shown in the main window's status mark rather than
                // the log, and the writer stays not open. Tags read before the failure stay in
                // flacTags until the next Clear, but GetFlacParameter will not return them while
                // the writer is not open.
                WindowMain.self.SetMark("FlacWriter: Read Error!");
                return false;
            }
            // The open state and path are set only after the whole block has been read, so a read
            // that fails partway never leaves the writer looking opened.
            open = true;
            fileName = fName;
            return true;
        }
        /// <summary>
        /// Fill FLAC Vorbis comments block from details
        /// </summary>
        /// <param name="detailsTable">Details table</param>
        /// <returns>TRUE if success or FALSE if failed</returns>
        public bool FillFromDetails(DataTable detailsTable)
        {
            // Fill FLAC from details
            try
            {
                // Locks on the DataTable object itself. The loop is only kept apart from other
                // code that also locks this same table.
                lock (detailsTable)
                {
                    // Each row names a tag column under "Field" and holds its text under "Value".
                    // A table without either column throws, and the catch turns that into a false
                    // result.
                    foreach (DataRow row in detailsTable.Rows)
                    {
                        // Get field
                        String field = row["Field"].ToString();
                        // Get value
                        String value = row["Value"].ToString();
                        // Empty values are skipped, including DBNull, whose ToString is an empty
                        // string. A blank row therefore never clears a tag that is already held.
                        if (value != string.Empty)
                        {
                            // Field names go through the same normalisation as the mapping table.
                            // "Track Title" sets TITLE, while an unmapped name such as "Duration"
                            // gives NONE and is passed over.
                            ulong type = GetFlacParameterType(field);
                            if (type != (ulong)FlacVorbisCommentParameterType.NONE)
                            {
                                fields |= type;
                                // This fails only when the writer is not open, and the first
                                // failing row ends the whole fill, so later rows are not applied.
                                // A table with no mapped, non-empty rows returns true even on an
                                // unopened writer.
                                if (!SetFlacParameter((FlacVorbisCommentParameterType)type, value))
                                {
                                    ShowError(className + $": Couldn't set FLAC Vorbis comment parameter {field} for file", Path.GetFileName(fileName));
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The message carries only the file name, not the full path, followed by the
                // exception text.
                ShowError($"FlacWriter: Couldn't fill FLAC from details for file", Path.GetFileName(fileName), exception.ToString());
                return false;
            }
            // Also reached when no row applied any tag, which still counts as success.
            return true;
        }
        /// <summary>
        /// Fill FLAC Vorbis comment block from database
        /// </summary>
        /// <param name="id">Identifier of the copy description in the database</param>
        /// <returns>TRUE if success or FALSE if failed</returns>
        public bool FillFromResults(int id)
        {
            // Fill FLAC from database
            try
            {
                // Scans only the main window's current selection, not the whole results grid. An
                // id that is not selected fills nothing and still returns true.
                for (int i = 0; i < self.dataGridResults.SelectedItems.Count; i++)
                {
                    // The cast gives null for an item that is not a DataRowView. The indexer on
                    // the next line then throws, and the catch reports the failure.
                    DataRowView rowView = self.dataGridResults.SelectedItems[i] as DataRowView;
                    // The id is read as text and parsed, so an empty or non-numeric id throws into
                    // the catch and aborts the fill.
                    int descrId = Convert.ToInt32(rowView["id"].ToString());
                    // If several selected rows carry the same id, each match writes its values in
                    // turn, and the last one wins through the upsert in SetFlacParameter.
                    if (descrId == id)
                    {
                        // Walks the keys of the mapping table, which are database column names.
                        // All 17 columns must exist in the row view, or the lookup throws and the
                        // fill returns false.
                        foreach (string columnName in db2flaccolumns.Keys)
                        {
                            string field = columnName;
                            string value = rowView[field].ToString();
                            if (value != "")
                            {
                                // The keys come from the mapping table itself, so the type is
                                // never NONE here. For example, cue_number gives TRACKNUMBER and
                                // episode gives VERSION.
                                ulong type = GetFlacParameterType(columnName);
                                fields |= type;
                                if (!SetFlacParameter((FlacVorbisCommentParameterType)type, value))
                                {
                                    ShowError(className + $": Couldn't set FLAC Vorbis comment parameter {field} for file", Path.GetFileName(fileName));
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Reports the id that failed, together with the exception text.
                ShowError(className, "Couldn't fill Flac from database for id = " + id, exception.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Write FLAC Vorbis comments block to file
        /// </summary>
        /// <returns>TRUE if success or FALSE if failed</returns>
        public bool Write()
        {
            // A path that Utils.isFlacFile rejects counts as nothing to write and reports success.
            // This check runs before the open check.
            if (!Utils.isFlacFile(fileName))
                return true;

            // Create or Open must have succeeded before tags can be written.
            if (!open)
            {
                ShowError("FlacWriter: try to write FLAC vorbis comments in not opened file", Path.GetFileName(fileName));
                return false;
            }

            // Set attribute
            try
            {
                // Clears the read-only attribute so the later delete and move can replace the
                // file. If this fails, the failure is logged and the file is left untouched.
                FileInfo fileInfo = new FileInfo(fileName);
                if (fileInfo.IsReadOnly)
                    fileInfo.IsReadOnly = false;
            }
            catch (Exception exception)
            {
                Utils.LogWrite(LogEventType.Error, className + string.Format(": Couldn't set writable attribute for file {0}\n{1}", Path.GetFileName(fileName), exception.ToString()));
                return false;
            }
            // Get temporary file name
            string tempName = Path.ChangeExtension(Utils.GetTempFileName(), ".flac");
            // Records whether the original has been deleted, which tells the finally block whether
            // the temporary copy now holds the only data.
            bool originalDeleted = false;
            try
            {
                // All edits go to a copy, and the original is replaced only after Save succeeds,
                // so a failure while editing leaves it intact. File.Copy without an overwrite flag
                // throws if the temporary name already exists.
                File.Copy(fileName, tempName);
                using (FlacFile flacFile = new FlacFile(tempName))
                {
                    VorbisComment vorbisComment = flacFile.VorbisComment;
                    // A file with no Vorbis comment block gets a new block added to its metadata
                    // list before any tag is set.
                    if (vorbisComment == null)
                    {
                        vorbisComment = new VorbisComment();
                        flacFile.Metadata.Add(vorbisComment);
                    }
                    // Only tags held in memory are written. Fields already in the file that were
                    // never read or set here stay as they are.
                    foreach (FlacVorbisCommentParameterType FVtype in flacTags.Keys)
                    {
                        string value = flacTags[FVtype];
                        // An empty value is skipped rather than written, so setting a tag to an
                        // empty string cannot remove it from the file.
                        if (value == "")
                            continue;
                        switch (FVtype)
                        {
                            // String value type
                            case FlacVorbisCommentParameterType.ALBUM:
                                // ALBUM, ARTIST, TITLE, GENRE, TRACKNUMBER and DATE are set
                                // through FlacLibSharp's typed properties. Every other tag uses
                                // its field name, checking ContainsField first so that an existing
                                // field goes to Replace and a new one goes to Add.
                                vorbisComment.Album.Value = value;
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.ARTIST:
                                vorbisComment.Artist.Value = value;
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.ISRC:
                                // The literal names in these cases must match the upper-case names
                                // that Open recognises. Otherwise a tag written here would not be
                                // read back into the same type.
                                if (vorbisComment.ContainsField("ISRC"))
                                    vorbisComment.Replace("ISRC", value);
                                else
                                    vorbisComment.Add("ISRC", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.CONTACT:
                                if (vorbisComment.ContainsField("CONTACT"))
                                    vorbisComment.Replace("CONTACT", value);
                                else
                                    vorbisComment.Add("CONTACT", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.TITLE:
                                vorbisComment.Title.Value = value;
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.VERSION:
                                if (vorbisComment.ContainsField("VERSION"))
                                    vorbisComment.Replace("VERSION", value);
                                else
                                    vorbisComment.Add("VERSION", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.ORGANIZATION:
                                if (vorbisComment.ContainsField("ORGANIZATION"))
                                    vorbisComment.Replace("ORGANIZATION", value);
                                else
                                    vorbisComment.Add("ORGANIZATION", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.DESCRIPTION:
                                if (vorbisComment.ContainsField("DESCRIPTION"))
                                    vorbisComment.Replace("DESCRIPTION", value);
                                else
                                    vorbisComment.Add("DESCRIPTION", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.PUBLISHER:
                                if (vorbisComment.ContainsField("PUBLISHER"))
                                    vorbisComment.Replace("PUBLISHER", value);
                                else
                                    vorbisComment.Add("PUBLISHER", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.COPYRIGHT:
                                if (vorbisComment.ContainsField("COPYRIGHT"))
                                    vorbisComment.Replace("COPYRIGHT", value);
                                else
                                    vorbisComment.Add("COPYRIGHT", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.LOCATION:
                                if (vorbisComment.ContainsField("LOCATION"))
                                    vorbisComment.Replace("LOCATION", value);
                                else
                                    vorbisComment.Add("LOCATION", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.COMMENT:
                                if (vorbisComment.ContainsField("COMMENT"))
                                    vorbisComment.Replace("COMMENT", value);
                                else
                                    vorbisComment.Add("COMMENT", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.GENRE:
                                vorbisComment.Genre.Value = value;
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.TRACKNUMBER:
                                // The track number is written as the text held, for example the
                                // value of the cue_number column.
                                vorbisComment.TrackNumber.Value = value;
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.COMPOSER:
                                if (vorbisComment.ContainsField("COMPOSER"))
                                    vorbisComment.Replace("COMPOSER", value);
                                else
                                    vorbisComment.Add("COMPOSER", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.LICENSE:
                                if (vorbisComment.ContainsField("LICENSE"))
                                    vorbisComment.Replace("LICENSE", value);
                                else
                                    vorbisComment.Add("LICENSE", value);
                                break;
                            // String value type
                            case FlacVorbisCommentParameterType.DATE:
                                vorbisComment.Date.Value = value;
                                break;
                            // NONE, or any other type without a case, is ignored. Only a direct
                            // SetFlacParameter call can place such a type in flacTags, because
                            // FillFromDetails filters out NONE.
                            default:
                                break;
                        }
                    }
                    // Saves the edited copy while the FlacFile is still open. The using block then
                    // releases it before the delete and move below.
                    flacFile.Save();
                }
                // Delete original file
                File.Delete(fileName);
                // Set right after the delete. If the move then fails, the finally block keeps the
                // temporary file instead of removing the only remaining copy.
                originalDeleted = true;
                // Move temp to original
                File.Move(tempName, fileName);
            }
            catch (Exception exception)
            {
                // Any failure from the copy through the move is logged as a warning and returns
                // false. The finally block still runs afterwards.
                Utils.LogWrite(LogEventType.Warning, "FlacWriter: Couldn't add FLAC Vorbis comments to file" + Path.GetFileName(fileName) + "\n" + exception.ToString());
                return false;
            }
            finally
            {
                // Once the original is deleted, the temporary file is the only copy and is kept;
                // otherwise it is deleted if it exists.
                if (File.Exists(tempName) && originalDeleted)
                {
                    // The log gives the temporary path, which is then the only place the updated
                    // data exists.
                    Utils.LogWrite(LogEventType.Warning, "FlacWriter: Updated file kept as " + tempName);
                }
                else if (File.Exists(tempName))
                {
                    // After a successful move the temporary name no longer exists, so this cleanup
                    // only acts when a step failed before the original was deleted. A failure
                    // here is only logged and does not change the result.
                    try
                    {
                        File.Delete(tempName);
                    }
                    catch (Exception exception)
                    {
                        Utils.LogWrite(LogEventType.Warning, "FlacWriter: Couldn't delete temp. file " + tempName + "\n" + exception.ToString());
                    }
                }
            }
            // Reached only when the edited copy has replaced the original under its own name.
            return true;
        }
        /// <summary>
        /// Explicit interface implementation, reached through a using statement or an IDisposable
        /// reference rather than as a public method. Like Close, it only clears the in-memory
        /// state.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
    }
}
