using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace ElveZo
{
    /// <summary>
    /// Runs the statements of the sound library on the current database: the SQLite file or the
    /// server database that clsGetConnection names. Open takes the shared connection of
    /// clsGetConnection; Create opens a connection of its own on the new file. Every method that
    /// needs a connection opens one when dbConnection is not set.
    /// </summary>
    public partial class DatabaseController : IDisposable
    {
        private DbConnection _dbConnection;
        // True when the connection was opened by this controller (Create), so closing it
        // releases the file; the shared connection of clsGetConnection is left open by Close(1).
        private bool _ownsConnection;

        public DbConnection dbConnection
        {
            get { return _dbConnection; }
            set
            {
                _dbConnection = value;
                _ownsConnection = false;
            }
        }

        #region Schema

        /// <summary>
        /// The columns of the sound table, as the row class sound.cs lists them.
        /// </summary>
        internal static readonly string[] SoundColumns =
        {
            "id", "path", "filename", "description", "start", "length", "hide_me", "bit_depth", "channels",
            "date_added", "sample_rate", "type", "cd_title", "artist", "coding_history", "original_date",
            "originator_ref", "originator", "timecode", "subcategory", "category", "index", "comments", "episode",
            "frame_rate", "group", "library", "location", "project_name", "rating", "tape", "scene", "sync_point",
            "take", "track_title", "composer", "designer", "publisher", "folder", "genre", "keywords", "copyright",
            "recordist", "manufacturer", "notes", "microphone", "has_region", "directory", "origination_time",
            "unique_id", "bpm", "mood", "short_id", "cue_number", "style", "is_edited"
        };

        private static readonly string[] IntegerColumns =
        {
            "id", "hide_me", "bit_depth", "channels", "sample_rate", "timecode", "index", "sync_point", "has_region", "is_edited"
        };

        internal static string SoundColumnType(string column)
        {
            if (column == "rating")
                return "REAL";
            return IntegerColumns.Contains(column) ? "INTEGER" : "TEXT";
        }

        /// <summary>
        /// The tables besides sound, with their columns and types (imports.cs, imports_sound.cs,
        /// groups.cs). The first column is the key.
        /// </summary>
        private static readonly Dictionary<string, string[][]> OtherTables = new Dictionary<string, string[][]>
        {
            { "imports", new[] { new[] { "idImport", "INTEGER" }, new[] { "DateAdded", "TEXT" }, new[] { "ImportName", "TEXT" },
                new[] { "FolderPath", "TEXT" }, new[] { "idGroup", "TEXT" }, new[] { "isDimmed", "INTEGER DEFAULT 0" },
                new[] { "useDriveId", "INTEGER DEFAULT 0" } } },
            { "imports_sound", new[] { new[] { "id", "INTEGER" }, new[] { "idImport", "INTEGER" }, new[] { "idSound", "INTEGER" } } },
            { "groups", new[] { new[] { "idGroup", "INTEGER" }, new[] { "GroupName", "TEXT" }, new[] { "Color", "INTEGER DEFAULT 0" },
                new[] { "isDimmed", "INTEGER DEFAULT 0" } } },
        };

        /// <summary>
        /// The optional indexes of the sound table that the index menus show (WindowMain.Databases).
        /// </summary>
        private static readonly Dictionary<string, string> OptionalIndexes = new Dictionary<string, string>
        {
            { "index_sound_desc_fname", "description, filename" },
            { "index_sound_desc_fname_category", "description, filename, category" },
            { "index_sound_desc_fname_dir", "description, filename, directory" },
            { "index_sound_desc_fname_folder", "description, filename, folder" },
            { "index_sound_desc_keyword", "description, keywords" },
            { "index_sound_fname_folder", "filename, folder" },
            { "index_sound_desc_fname_kwrds", "description, filename, keywords" },
            { "index_sound_desc_fname_cat_kwrds", "description, filename, category, keywords" },
        };

        private static string Quote(string column)
        {
            return SqlBuilder.QuoteColumn(column);
        }

        private static string CreateTableSql(string table)
        {
            if (table == "sound")
                return "CREATE TABLE IF NOT EXISTS sound (id INTEGER PRIMARY KEY AUTOINCREMENT, "
                    + string.Join(", ", SoundColumns.Skip(1).Select(c => Quote(c) + " " + SoundColumnType(c))) + ")";
            string[][] columns = OtherTables[table];
            return "CREATE TABLE IF NOT EXISTS " + table + " (" + columns[0][0] + " INTEGER PRIMARY KEY AUTOINCREMENT, "
                + string.Join(", ", columns.Skip(1).Select(c => Quote(c[0]) + " " + c[1])) + ")";
        }

        /// <summary>
        /// Creates a new SQLite database at dbPath with the tables sound, imports, imports_sound
        /// and groups, the optional indexes and the full-text table v_sound. An existing database
        /// keeps its data and gets what it lacks; a file that is not a database is refused. The
        /// controller keeps the connection to the new file until Close.
        /// </summary>
        public bool Create(string dbPath)
        {
            try
            {
                Close(2);
                string dbFile = dbPath;
                // The same doubling of a leading backslash as clsGetConnection, so "\server\share"
                // becomes a UNC path.
                if (dbFile.StartsWith("\\"))
                    dbFile = @"\" + dbFile;
                var con = new SQLiteConnection(string.Format("Data Source={0}; Version=3; New=False; FailIfMissing=False;pooling = false;", dbFile), true);
                con.Open();
                _dbConnection = con;
                _ownsConnection = true;
                LoadFullTextSearch(con);

                using (DbTransaction tr = con.BeginTransaction())
                {
                    Execute(CreateTableSql("sound"), tr);
                    foreach (string table in OtherTables.Keys)
                        Execute(CreateTableSql(table), tr);
                    Execute("CREATE INDEX IF NOT EXISTS index_imports_sound_import ON imports_sound (idImport)", tr);
                    Execute("CREATE INDEX IF NOT EXISTS index_imports_sound_sound ON imports_sound (idSound)", tr);
                    foreach (var index in OptionalIndexes)
                        Execute("CREATE INDEX IF NOT EXISTS " + index.Key + " ON sound (" + index.Value + ")", tr);
                    tr.Commit();
                }
                CreateVirtualTable();
                return ExistTable("v_sound", "table") && CheckIsAllColumnsExist();
            }
            catch (Exception ex)
            {
                Log("Create", ex);
                Close(2);
                return false;
            }
        }

        /// <summary>
        /// FTS5 comes with SQLite.Interop.dll as an extension and is loaded on each connection, as
        /// clsGetConnection does. Windows finds the module that is already loaded by its name;
        /// elsewhere it is loaded from the program's folder.
        /// </summary>
        private static void LoadFullTextSearch(SQLiteConnection con)
        {
            con.EnableExtensions(true);
            try
            {
                con.LoadExtension("SQLite.Interop.dll", "sqlite3_fts5_init");
            }
            catch (SQLiteException)
            {
                con.LoadExtension(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLite.Interop.dll"), "sqlite3_fts5_init");
            }
        }

        /// <summary>
        /// Creates v_sound, the full-text table over every sound column with rowid = sound.id. It
        /// reads its columns from sound (external content), and the triggers v_sound_ai, v_sound_ad
        /// and v_sound_au keep it in step with inserts, deletes and updates; whoever drops v_sound
        /// must drop these triggers too. An existing v_sound is left as it is.
        /// </summary>
        public void CreateVirtualTable()
        {
            try
            {
                if (ExistTable("v_sound", "table"))
                    return;
                string[] columns = SoundColumns.Skip(1).ToArray();
                string ftsColumns = string.Join(", ", columns.Select(c => "\"" + c + "\""));
                string list = string.Join(", ", columns.Select(Quote));
                string newValues = string.Join(", ", columns.Select(c => "new." + Quote(c)));
                string oldValues = string.Join(", ", columns.Select(c => "old." + Quote(c)));
                Execute("CREATE VIRTUAL TABLE v_sound USING fts5(" + ftsColumns + ", content='sound', content_rowid='id')");
                Execute("CREATE TRIGGER IF NOT EXISTS v_sound_ai AFTER INSERT ON sound BEGIN INSERT INTO v_sound (rowid, " + list + ") VALUES (new.id, " + newValues + "); END");
                Execute("CREATE TRIGGER IF NOT EXISTS v_sound_ad AFTER DELETE ON sound BEGIN INSERT INTO v_sound (v_sound, rowid, " + list + ") VALUES ('delete', old.id, " + oldValues + "); END");
                Execute("CREATE TRIGGER IF NOT EXISTS v_sound_au AFTER UPDATE ON sound BEGIN INSERT INTO v_sound (v_sound, rowid, " + list + ") VALUES ('delete', old.id, " + oldValues + "); "
                    + "INSERT INTO v_sound (rowid, " + list + ") VALUES (new.id, " + newValues + "); END");
                // Indexes the rows the table already holds.
                Execute("INSERT INTO v_sound (v_sound) VALUES ('rebuild')");
            }
            catch (Exception ex)
            {
                Log("CreateVirtualTable", ex);
            }
        }

        /// <summary>
        /// Creates (create true) or drops one of OptionalIndexes, or v_sound ("v_sound") with its
        /// triggers.
        /// </summary>
        public void SetOptionalIndex(string name, bool create)
        {
            try
            {
                if (name == "v_sound" && create)
                    CreateVirtualTable();
                else if (name == "v_sound")
                {
                    foreach (string trigger in new[] { "v_sound_ai", "v_sound_ad", "v_sound_au" })
                        Execute("DROP TRIGGER IF EXISTS " + trigger);
                    Execute("DROP TABLE IF EXISTS v_sound");
                }
                else if (create)
                    Execute("CREATE INDEX IF NOT EXISTS " + name + " ON sound (" + OptionalIndexes[name] + ")");
                else if (OptionalIndexes.ContainsKey(name))
                    Execute("DROP INDEX IF EXISTS " + name);
            }
            catch (Exception ex)
            {
                Log("SetOptionalIndex", ex);
            }
        }

        /// <summary>
        /// True when the database has a schema object of this name and type ("table", "index").
        /// </summary>
        public bool ExistTable(string name, string type)
        {
            try
            {
                return Convert.ToInt32(Scalar("SELECT count(*) FROM sqlite_master WHERE type=? AND name=?", type, name)) > 0;
            }
            catch (Exception ex)
            {
                Log("ExistTable", ex);
                return false;
            }
        }

        private List<string> ColumnNames(string table)
        {
            return Select("pragma table_info(" + table + ")").Rows.Cast<DataRow>().Select(r => Convert.ToString(r["name"]).ToLower()).ToList();
        }

        /// <summary>
        /// True when the sound table has every column of sound.cs. A file that is not a database,
        /// or has no sound table, gives false.
        /// </summary>
        public bool CheckIsAllColumnsExist()
        {
            try
            {
                List<string> existing = ColumnNames("sound");
                return existing.Count > 0 && SoundColumns.All(existing.Contains);
            }
            catch (Exception ex)
            {
                Log("CheckIsAllColumnsExist", ex);
                return false;
            }
        }

        /// <summary>
        /// Adds the tables and columns the database lacks.
        /// </summary>
        public void CorrectCoulmn()
        {
            try
            {
                AddMissingTablesAndColumns();
            }
            catch (Exception ex)
            {
                Log("CorrectCoulmn", ex);
            }
        }

        /// <summary>
        /// Brings an older database to the current schema. Returns the report of what was added,
        /// or "" when the upgrade failed.
        /// </summary>
        public string upgradeDatabase()
        {
            try
            {
                List<string> added = AddMissingTablesAndColumns();
                if (added.Count == 0)
                    return "The Database already had every table and column.";
                return "Added:\r\n" + string.Join("\r\n", added);
            }
            catch (Exception ex)
            {
                Log("upgradeDatabase", ex);
                return "";
            }
        }

        private List<string> AddMissingTablesAndColumns()
        {
            var added = new List<string>();
            var tables = new Dictionary<string, string[]> { { "sound", SoundColumns.Skip(1).ToArray() } };
            foreach (var table in OtherTables)
                tables.Add(table.Key, table.Value.Skip(1).Select(c => c[0]).ToArray());
            foreach (var table in tables)
            {
                if (!ExistTable(table.Key, "table"))
                {
                    Execute(CreateTableSql(table.Key));
                    added.Add("table " + table.Key);
                    continue;
                }
                List<string> existing = ColumnNames(table.Key);
                foreach (string column in table.Value)
                {
                    if (existing.Contains(column.ToLower()))
                        continue;
                    string type = table.Key == "sound" ? SoundColumnType(column) : OtherTables[table.Key].First(c => c[0] == column)[1];
                    Execute("ALTER TABLE " + table.Key + " ADD COLUMN " + Quote(column) + " " + type);
                    added.Add(table.Key + "." + column);
                }
            }
            return added;
        }

        #endregion

        #region Connection

        /// <summary>
        /// Gives the program's current connection (DatabaseController.Windows.cs). Without it a
        /// controller works only on the connection its caller or Create sets.
        /// </summary>
        partial void GetCurrentConnection(ref DbConnection con);

        /// <summary>
        /// Runs a query on the server, whose command has a reader of its own
        /// (DatabaseController.Windows.cs); reader stays null for other connections.
        /// </summary>
        partial void ExecuteServerReader(DbCommand cmd, ref DbDataReader reader);

        /// <summary>
        /// Opens the current database (clsGetConnection.GetConnection). For SQLite it also reads
        /// the schema, so a file that is not a database fails here.
        /// </summary>
        public bool Open()
        {
            try
            {
                DbConnection con = null;
                GetCurrentConnection(ref con);
                if (con == null)
                    return false;
                if (con.State != ConnectionState.Open)
                    con.Open();
                if (con.State != ConnectionState.Open)
                    return false;
                dbConnection = con;
                if (con is SQLiteConnection)
                    Scalar("SELECT count(*) FROM sqlite_master");
                return true;
            }
            catch (Exception ex)
            {
                Log("Open", ex);
                _dbConnection = null;
                return false;
            }
        }

        /// <summary>
        /// Lets go of the connection. mode 1 (a short job is done) closes only a connection this
        /// controller opened itself and leaves the shared one open for the others; mode 0 (before
        /// switching the database) closes it in any case; mode 2 also waits until the file is
        /// released, so it can be deleted or opened anew.
        /// </summary>
        public void Close(int mode = 1)
        {
            DbConnection con = _dbConnection;
            bool owned = _ownsConnection;
            _dbConnection = null;
            _ownsConnection = false;
            if (con == null || (mode == 1 && !owned))
                return;
            try
            {
                con.Close();
                if (owned)
                    con.Dispose();
                if (mode == 2)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception ex)
            {
                Log("Close", ex);
            }
        }

        public void Dispose()
        {
            Close(1);
        }

        /// <summary>
        /// True for an in-memory database that has the file on disk attached as ATable, where
        /// changes are written to ATable.
        /// </summary>
        public bool IsMemoryDB()
        {
            try
            {
                if (!(Connection() is SQLiteConnection))
                    return false;
                DataTable databases = Select("pragma database_list");
                bool memory = databases.Rows.Cast<DataRow>().Any(r => Convert.ToString(r["name"]) == "main" && Convert.ToString(r["file"]) == "");
                bool attached = databases.Rows.Cast<DataRow>().Any(r => Convert.ToString(r["name"]) == "ATable");
                return memory && attached;
            }
            catch (Exception ex)
            {
                Log("IsMemoryDB", ex);
                return false;
            }
        }

        private DbConnection Connection()
        {
            if (_dbConnection == null || _dbConnection.State != ConnectionState.Open)
                Open();
            return _dbConnection;
        }

        private DbCommand Command(string sql, DbTransaction tr, object[] values)
        {
            DbConnection con = tr != null && tr.Connection != null ? tr.Connection : Connection();
            if (con == null)
                throw new InvalidOperationException("No database is open.");
            DbCommand cmd = con.CreateCommand();
            cmd.CommandText = sql;
            // Also when tr is null: the server's command comes with a transaction of its own and
            // commits a statement only without one.
            cmd.Transaction = tr;
            foreach (object value in values)
            {
                DbParameter p = cmd.CreateParameter();
                if (value is int)
                    p.DbType = DbType.Int32;
                else if (value is long)
                    p.DbType = DbType.Int64;
                else if (value is double)
                    p.DbType = DbType.Double;
                else
                    p.DbType = DbType.String;
                p.Value = value ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>
        /// Runs a statement; each ? in sql takes the next value.
        /// </summary>
        private int Execute(string sql, DbTransaction tr = null, params object[] values)
        {
            using (DbCommand cmd = Command(sql, tr, values))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs a query into a table of text columns (SQLite columns may hold mixed types, which a
        /// typed column refuses).
        /// </summary>
        private DataTable Select(string sql, params object[] values)
        {
            return Select(sql, null, values);
        }

        private DataTable Select(string sql, DbTransaction tr, object[] values)
        {
            var table = new DataTable("sound");
            using (DbCommand cmd = Command(sql, tr, values))
            {
                DbDataReader reader = null;
                ExecuteServerReader(cmd, ref reader);
                if (reader == null)
                    reader = cmd.ExecuteReader();
                using (reader)
                {
                    // The server's reader counts its columns from 1.
                    int first = reader is CubeSqlDataReader ? 1 : 0;
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i + first);
                        while (table.Columns.Contains(name))
                            name += "_";
                        table.Columns.Add(name, typeof(string));
                    }
                    while (reader.Read())
                    {
                        DataRow row = table.NewRow();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object value = reader.GetValue(i + first);
                            row[i] = value == null || value is DBNull ? (object)DBNull.Value : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        table.Rows.Add(row);
                    }
                }
            }
            return table;
        }

        private object Scalar(string sql, params object[] values)
        {
            return Scalar(sql, null, values);
        }

        private object Scalar(string sql, DbTransaction tr, object[] values)
        {
            DataTable table = Select(sql, tr, values);
            return table.Rows.Count > 0 && table.Columns.Count > 0 ? table.Rows[0][0] : null;
        }

        private static void Log(string method, Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "DatabaseController " + method + "(): " + ex.Message);
        }

        /// <summary>
        /// Runs one statement of the caller (tr may be null) and returns the rows it changed, or
        /// -1 when it failed.
        /// </summary>
        public int ExecuteQuery(string sql, DbTransaction tr)
        {
            try
            {
                return Execute(sql, tr);
            }
            catch (Exception ex)
            {
                Log("ExecuteQuery", ex);
                return -1;
            }
        }

        /// <summary>
        /// The number of records in the database.
        /// </summary>
        public int GetMaxRecordsOfDB()
        {
            try
            {
                return Convert.ToInt32(Scalar("SELECT count(*) FROM sound"));
            }
            catch (Exception ex)
            {
                Log("GetMaxRecordsOfDB", ex);
                return 0;
            }
        }

        #endregion

        #region Imports

        /// <summary>
        /// Where the tags of the chunk parser go: "chunk|name" to the sound column, in the order
        /// the details panel reads them (WindowMain.DetailsAndTaglist). A later non-empty tag overwrites an
        /// earlier one.
        /// </summary>
        private static readonly Dictionary<string, string> TagColumns = BuildTagColumns();

        private static Dictionary<string, string> BuildTagColumns()
        {
            var map = new Dictionary<string, string>();
            foreach (string chunk in new[] { "WAV.ID3v2", "MP3.ID3v1", "MP3.ID3v2", "AIF.ID3v2", "WMA", "MP4" })
            {
                map[chunk + "|Title"] = "track_title";
                map[chunk + "|Artist"] = "artist";
                map[chunk + "|Album"] = "cd_title";
                map[chunk + "|Comment"] = "description";
                map[chunk + "|Track"] = "index";
                map[chunk + "|Genre"] = "genre";
                map[chunk + "|Year"] = "original_date";
            }
            map["WAV.BEXT|Description"] = "description";
            map["WAV.BEXT|OriginationDate"] = "original_date";
            map["WAV.BEXT|OriginationTime"] = "origination_time";
            map["WAV.BEXT|Originator"] = "originator";
            map["WAV.BEXT|OriginatorReference"] = "originator_ref";
            map["WAV.BEXT|CodingHistory"] = "coding_history";
            map["OGG.VORBIS|TITLE"] = "track_title";
            map["OGG.VORBIS|ARTIST"] = "artist";
            map["OGG.VORBIS|ALBUM"] = "cd_title";
            map["OGG.VORBIS|VERSION"] = "take";
            map["OGG.VORBIS|TRACKNUMBER"] = "index";
            map["OGG.VORBIS|DESCRIPTION"] = "description";
            map["OGG.VORBIS|GENRE"] = "genre";
            map["OGG.VORBIS|DATE"] = "original_date";
            map["OGG.VORBIS|LOCATION"] = "location";
            map["FLAC|Album"] = "cd_title";
            map["FLAC|Artist"] = "artist";
            map["FLAC|Comment"] = "comments";
            map["FLAC|Composer"] = "composer";
            map["FLAC|Contact"] = "originator";
            map["FLAC|Copyright"] = "copyright";
            map["FLAC|Date"] = "original_date";
            map["FLAC|Description"] = "description";
            map["FLAC|Genre"] = "genre";
            map["FLAC|Isrc"] = "unique_id";
            map["FLAC|License"] = "notes";
            map["FLAC|Location"] = "location";
            map["FLAC|Organization"] = "manufacturer";
            map["FLAC|Publisher"] = "publisher";
            map["FLAC|Title"] = "track_title";
            map["FLAC|Track"] = "cue_number";
            map["FLAC|Version"] = "episode";
            return map;
        }

        /// <summary>
        /// Adds the record of an imported file within the import's transaction tr: its folder,
        /// name and path, the format from info (null when it could not be read) and p, the tags
        /// the chunk parser found, and the group. Returns the new record's id, or 0 after adding
        /// the reason to errors.
        /// </summary>
        public int AddFile(string file, IList<Chunks.Tag> tags, Un4seen.Bass.BASS_CHANNELINFO info, insertParameters p, System.Collections.Specialized.StringCollection errors, DbTransaction tr, string groupName)
        {
            try
            {
                string folder = Path.GetDirectoryName(file) ?? "";
                var values = new Dictionary<string, object>();
                values["path"] = file;
                values["folder"] = p.storedFolder ?? folder;
                values["filename"] = Path.GetFileName(file);
                values["description"] = Path.GetFileNameWithoutExtension(file);
                values["directory"] = Path.GetFileName(folder.TrimEnd('\\', '/'));
                values["start"] = "0";
                values["length"] = p.length.ToString(System.Globalization.CultureInfo.InvariantCulture);
                values["sample_rate"] = info == null ? 0 : info.freq;
                values["bit_depth"] = info == null ? 0 : info.origres;
                values["channels"] = info == null ? 0 : info.chans;
                string type = info == null ? "" : stringWithChannelType((int)info.ctype);
                type = p.isWMA ? "WMA" : type;
                type = p.isMP4 ? "AAC" : type;
                type = p.isFLAC ? "FLAC" : type;
                values["type"] = type;
                // Stored in UTC; the results list shows it in local time.
                values["date_added"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                values["hide_me"] = 0;
                values["index"] = "1";
                values["timecode"] = 0;
                values["sync_point"] = 0;
                values["has_region"] = 0;
                values["is_edited"] = 0;
                // The rating the search gives an empty one (FillBy: empty rating as 3).
                values["rating"] = 3;
                values["group"] = groupName ?? "";
                if (tags != null)
                {
                    foreach (Chunks.Tag tag in tags)
                    {
                        string column;
                        if (!string.IsNullOrEmpty(tag.Value) && TagColumns.TryGetValue(tag.Chunk + "|" + tag.Name, out column))
                            values[column] = tag.Value;
                    }
                }
                if (p.decapDescriptions)
                    values["description"] = Utils.DecapRecap(Convert.ToString(values["description"]));

                List<string> columns = values.Keys.ToList();
                Execute("INSERT INTO sound (" + string.Join(", ", columns.Select(Quote)) + ") VALUES (" + string.Join(", ", columns.Select(c => "?")) + ")",
                    tr, columns.Select(c => values[c]).ToArray());
                object id = Scalar("SELECT max(id) FROM sound", tr, new object[0]);
                return id == null || id is DBNull ? 0 : Convert.ToInt32(id);
            }
            catch (Exception ex)
            {
                errors.Add("AddFile: " + file + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// The format name of a BASS channel type ("WAV", "AIF", "MP3", "OGG", ...), "" when it is
        /// none of them.
        /// </summary>
        public static string stringWithChannelType(int ctype)
        {
            string name = (Enum.GetName(typeof(Un4seen.Bass.BASSChannelType), ctype) ?? "").ToUpper();
            foreach (string format in new[] { "WAV", "AIF", "MP3", "MP2", "MP1", "OGG", "FLAC", "WMA", "AAC" })
                if (name.Contains(format))
                    return format;
            return name.Contains("MP4") ? "AAC" : "";
        }

        /// <summary>
        /// The highest id of sound (fromImports false) or of imports (true), which is the record
        /// inserted last; 0 when there is none.
        /// </summary>
        public int insertedID(bool fromImports)
        {
            try
            {
                object id = fromImports ? Scalar("SELECT max(idImport) FROM imports") : Scalar("SELECT max(id) FROM sound");
                return id == null || id is DBNull ? 0 : Convert.ToInt32(id);
            }
            catch (Exception ex)
            {
                Log("insertedID", ex);
                return 0;
            }
        }

        /// <summary>
        /// The highest sound id before an import starts (0 for an empty table, -1 on failure).
        /// </summary>
        public int getLastSoundId()
        {
            try
            {
                return Convert.ToInt32(Scalar("SELECT ifnull(max(id),0) FROM sound"));
            }
            catch (Exception ex)
            {
                Log("getLastSoundId", ex);
                return -1;
            }
        }

        /// <summary>
        /// Links to the import the importedCount records that were added last and belong to no
        /// import yet (the import worker calls this after each committed batch), plus the records
        /// of fileIds, a comma-separated id list. An idImport of -1 (no import) links nothing.
        /// </summary>
        public void updateImportIds(string idImport, int importedCount, string fileIds)
        {
            try
            {
                int id;
                if (!int.TryParse(idImport, out id) || id <= 0)
                    return;
                if (importedCount > 0)
                    Execute("INSERT INTO imports_sound (idImport, idSound) SELECT ?, id FROM sound WHERE id NOT IN (SELECT idSound FROM imports_sound) ORDER BY id DESC LIMIT ?",
                        null, id, importedCount);
                if (!string.IsNullOrEmpty(fileIds))
                    AddImportFiles(idImport, fileIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s.Trim())).ToArray());
            }
            catch (Exception ex)
            {
                Log("updateImportIds", ex);
            }
        }

        /// <summary>
        /// Links the records to the import; links that exist already are kept once.
        /// </summary>
        public void AddImportFiles(string idImport, int[] soundIds)
        {
            try
            {
                int id = Convert.ToInt32(idImport);
                RunInTransaction(tr =>
                {
                    foreach (int soundId in soundIds)
                        Execute("INSERT INTO imports_sound (idImport, idSound) SELECT ?, ? WHERE NOT EXISTS (SELECT 1 FROM imports_sound WHERE idImport=? AND idSound=?)",
                            tr, id, soundId, id, soundId);
                });
            }
            catch (Exception ex)
            {
                Log("AddImportFiles", ex);
            }
        }

        /// <summary>
        /// Removes the links of these records to the import; the records stay.
        /// </summary>
        public void DeleteImportFiles(string idImport, int[] ids)
        {
            try
            {
                int id = Convert.ToInt32(idImport);
                RunInTransaction(tr =>
                {
                    foreach (int soundId in ids)
                        Execute("DELETE FROM imports_sound WHERE idImport=? AND idSound=?", tr, id, soundId);
                });
            }
            catch (Exception ex)
            {
                Log("DeleteImportFiles", ex);
            }
        }

        /// <summary>
        /// Deletes the records and their import links; a database error is logged and passed on.
        /// </summary>
        public void Delete(int[] ids)
        {
            try
            {
                RunInTransaction(tr =>
                {
                    foreach (int id in ids)
                    {
                        Execute("DELETE FROM imports_sound WHERE idSound=?", tr, id);
                        Execute("DELETE FROM sound WHERE id=?", tr, id);
                    }
                });
            }
            catch (Exception ex)
            {
                Log("Delete", ex);
                throw;
            }
        }

        private void RunInTransaction(Action<DbTransaction> work)
        {
            DbTransaction tr = Connection().BeginTransaction();
            try
            {
                work(tr);
                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
            finally
            {
                tr.Dispose();
            }
        }

        /// <summary>
        /// Adds an import (its folders joined by commas) and returns its id, 0 on failure. With
        /// stampDate the import gets today as its scan date; otherwise it has none.
        /// </summary>
        public int insertIntoImports(string name, List<string> paths, string idGroup, int useDriveId, bool stampDate)
        {
            try
            {
                Execute("INSERT INTO imports (DateAdded, ImportName, FolderPath, idGroup, isDimmed, useDriveId) VALUES (?, ?, ?, ?, 0, ?)", null,
                    stampDate ? DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", new System.Globalization.CultureInfo("en-US")) : null, name, string.Join(",", paths), idGroup, useDriveId);
                return insertedID(true);
            }
            catch (Exception ex)
            {
                Log("insertIntoImports", ex);
                return 0;
            }
        }

        /// <summary>
        /// The id of the import of this name (case ignored), -1 when there is none.
        /// </summary>
        public int GetImportIDFromName(string name)
        {
            try
            {
                object id = Scalar("SELECT idImport FROM imports WHERE lower(ImportName)=lower(?)", name);
                return id == null || id is DBNull ? -1 : Convert.ToInt32(id);
            }
            catch (Exception ex)
            {
                Log("GetImportIDFromName", ex);
                return -1;
            }
        }

        /// <summary>
        /// The root folders of an import, joined by commas.
        /// </summary>
        public string GetImportFolderPathById(int idImport)
        {
            try
            {
                return Convert.ToString(Scalar("SELECT FolderPath FROM imports WHERE idImport=?", idImport));
            }
            catch (Exception ex)
            {
                Log("GetImportFolderPathById", ex);
                return "";
            }
        }

        public void UpdateFolderPathOfImportTableByID(int idImport, string folderPaths)
        {
            UpdateImport("FolderPath", folderPaths, idImport.ToString());
        }

        public void updateImportDate(string idImport, string date)
        {
            UpdateImport("DateAdded", date, idImport);
        }

        public void updateImportName(string idImport, string name)
        {
            UpdateImport("ImportName", name, idImport);
        }

        /// <summary>
        /// Dims (1) or shows (0) the records of an import.
        /// </summary>
        public void updateHideMe(string idImport, int hide)
        {
            UpdateImport("isDimmed", hide, idImport);
        }

        private void UpdateImport(string column, object value, string idImport)
        {
            try
            {
                Execute("UPDATE imports SET " + Quote(column) + "=? WHERE idImport=?", null, value, Convert.ToInt32(idImport));
            }
            catch (Exception ex)
            {
                Log("UpdateImport " + column, ex);
            }
        }

        /// <summary>
        /// Moves an import to a new root folder: the folder and path of its records and its own
        /// folder list start with newRoot instead of oldRoot (case ignored). Returns the number of
        /// rows changed, 0 when nothing matched.
        /// </summary>
        public int ChangeImportRootFolder(string oldRoot, string newRoot, string idImport)
        {
            try
            {
                int id = Convert.ToInt32(idImport);
                int changed = 0;
                RunInTransaction(tr =>
                {
                    foreach (string column in new[] { "folder", "path" })
                        changed += Execute("UPDATE sound SET " + column + "=? || substr(" + column + ", ?) WHERE lower(substr(" + column + ", 1, ?))=lower(?) "
                            + "AND id IN (SELECT idSound FROM imports_sound WHERE idImport=?)", tr,
                            newRoot, oldRoot.Length + 1, oldRoot.Length, oldRoot, id);
                    changed += Execute("UPDATE imports SET FolderPath=? || substr(FolderPath, ?) WHERE idImport=? AND lower(substr(FolderPath, 1, ?))=lower(?)", tr,
                        newRoot, oldRoot.Length + 1, id, oldRoot.Length, oldRoot);
                });
                return changed;
            }
            catch (Exception ex)
            {
                Log("ChangeImportRootFolder", ex);
                return 0;
            }
        }

        /// <summary>
        /// Removes the import from the list; its records stay.
        /// </summary>
        public void deleteImport(string idImport)
        {
            try
            {
                int id = Convert.ToInt32(idImport);
                RunInTransaction(tr =>
                {
                    Execute("DELETE FROM imports_sound WHERE idImport=?", tr, id);
                    Execute("DELETE FROM imports WHERE idImport=?", tr, id);
                });
            }
            catch (Exception ex)
            {
                Log("deleteImport", ex);
            }
        }

        /// <summary>
        /// Removes the import together with its records.
        /// </summary>
        public void DeleteImportWithRecords(string idImport)
        {
            try
            {
                int id = Convert.ToInt32(idImport);
                RunInTransaction(tr =>
                {
                    Execute("DELETE FROM sound WHERE id IN (SELECT idSound FROM imports_sound WHERE idImport=?)", tr, id);
                    Execute("DELETE FROM imports_sound WHERE idImport=?", tr, id);
                    Execute("DELETE FROM imports WHERE idImport=?", tr, id);
                });
            }
            catch (Exception ex)
            {
                Log("DeleteImportWithRecords", ex);
            }
        }

        /// <summary>
        /// Copies every record of another SQLite database into this one as a new import and
        /// returns the number of records copied (0 when none). A CloudPack import gets the
        /// "CloudPack-" name prefix; manufacturer and library fill the copies where they are
        /// empty; idGroup and folderPath are stored with the import.
        /// </summary>
        public int CreateImportFromDB(string dbPath, string importName, bool isCloudPack, string manufacturer, string library, string idGroup, string folderPath)
        {
            if (!(Connection() is SQLiteConnection))
                return 0;
            bool attached = false;
            try
            {
                Execute("ATTACH DATABASE ? AS importdb", null, dbPath);
                attached = true;
                List<string> source = Select("pragma importdb.table_info(sound)").Rows.Cast<DataRow>().Select(r => Convert.ToString(r["name"]).ToLower()).ToList();
                string columns = string.Join(", ", SoundColumns.Skip(1).Where(source.Contains).Select(Quote));
                if (columns.Length == 0)
                    return 0;
                int lastId = getLastSoundId();
                int copied = 0;
                RunInTransaction(tr =>
                {
                    copied = Execute("INSERT INTO main.sound (" + columns + ") SELECT " + columns + " FROM importdb.sound ORDER BY id", tr);
                    if (!string.IsNullOrEmpty(manufacturer))
                        Execute("UPDATE sound SET manufacturer=? WHERE id>? AND ifnull(manufacturer,'')=''", tr, manufacturer, lastId);
                    if (!string.IsNullOrEmpty(library))
                        Execute("UPDATE sound SET library=? WHERE id>? AND ifnull(library,'')=''", tr, library, lastId);
                });
                if (copied <= 0)
                    return 0;
                int idImport = insertIntoImports((isCloudPack ? "CloudPack-" : "") + importName, new List<string> { folderPath ?? "" }, idGroup ?? "", 0, true);
                Execute("INSERT INTO imports_sound (idImport, idSound) SELECT ?, id FROM sound WHERE id>?", null, idImport, lastId);
                return copied;
            }
            catch (Exception ex)
            {
                Log("CreateImportFromDB", ex);
                return 0;
            }
            finally
            {
                if (attached)
                    ExecuteQuery("DETACH DATABASE importdb", null);
            }
        }

        #endregion

        #region Groups

        /// <summary>
        /// Adds a group with this colour (the index of the colour list) and returns its id, 0 on
        /// failure.
        /// </summary>
        public int insertIntoGroups(string name, string colorIndex)
        {
            try
            {
                Execute("INSERT INTO groups (GroupName, Color, isDimmed) VALUES (?, ?, 0)", null, name.Trim(), ToInt(colorIndex));
                return Convert.ToInt32(Scalar("SELECT max(idGroup) FROM groups"));
            }
            catch (Exception ex)
            {
                Log("insertIntoGroups", ex);
                return 0;
            }
        }

        private static int ToInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }

        /// <summary>
        /// The name of the group, "" when there is none.
        /// </summary>
        public string getGroupNameById(string idGroup)
        {
            try
            {
                return Convert.ToString(Scalar("SELECT GroupName FROM groups WHERE idGroup=?", ToInt(idGroup)));
            }
            catch (Exception ex)
            {
                Log("getGroupNameById", ex);
                return "";
            }
        }

        /// <summary>
        /// idGroup and GroupName of every group, by name.
        /// </summary>
        public DataTable readGroupNamesOnly()
        {
            try
            {
                return Select("SELECT idGroup, GroupName FROM groups ORDER BY GroupName");
            }
            catch (Exception ex)
            {
                Log("readGroupNamesOnly", ex);
                return new DataTable();
            }
        }

        /// <summary>
        /// The colour index of the group, "" when there is no such group.
        /// </summary>
        public string getColorForGroup(string groupName)
        {
            try
            {
                return Convert.ToString(Scalar("SELECT Color FROM groups WHERE lower(GroupName)=lower(?)", groupName));
            }
            catch (Exception ex)
            {
                Log("getColorForGroup", ex);
                return "";
            }
        }

        public void updateColorForGroup(string idGroup, string colorIndex)
        {
            try
            {
                Execute("UPDATE groups SET Color=? WHERE idGroup=?", null, ToInt(colorIndex), ToInt(idGroup));
            }
            catch (Exception ex)
            {
                Log("updateColorForGroup", ex);
            }
        }

        /// <summary>
        /// Renames the group and its records.
        /// </summary>
        public void updateGroupName(string idGroup, string newName, string oldName)
        {
            try
            {
                RunInTransaction(tr =>
                {
                    Execute("UPDATE groups SET GroupName=? WHERE idGroup=?", tr, newName, ToInt(idGroup));
                    Execute("UPDATE sound SET [group]=? WHERE [group]=?", tr, newName, oldName);
                });
            }
            catch (Exception ex)
            {
                Log("updateGroupName", ex);
            }
        }

        /// <summary>
        /// Puts the records into the group. With noneMeansNoGroup the group list's "(none)" entry
        /// takes them out of any group.
        /// </summary>
        public void updateFilesInSoundForGroup(string[] ids, string group, bool noneMeansNoGroup)
        {
            try
            {
                if (noneMeansNoGroup && group.ToLower() == "(none)")
                    group = "";
                RunInTransaction(tr =>
                {
                    foreach (string id in ids)
                        Execute("UPDATE sound SET [group]=? WHERE id=?", tr, group, ToInt(id));
                });
            }
            catch (Exception ex)
            {
                Log("updateFilesInSoundForGroup", ex);
            }
        }

        /// <summary>
        /// Dims (1) or shows (0) the records of a group.
        /// </summary>
        public void updateHideMeForGroup(string group, string idGroup, int hide)
        {
            try
            {
                if (ToInt(idGroup) > 0)
                    Execute("UPDATE groups SET isDimmed=? WHERE idGroup=?", null, hide, ToInt(idGroup));
                else
                    Execute("UPDATE groups SET isDimmed=? WHERE GroupName=?", null, hide, group);
            }
            catch (Exception ex)
            {
                Log("updateHideMeForGroup", ex);
            }
        }

        /// <summary>
        /// True when a group (isGroup) or an import of this name exists, case ignored.
        /// </summary>
        public bool CheckGroupOrImportExist(string name, bool isGroup = false)
        {
            try
            {
                string sql = isGroup ? "SELECT count(*) FROM groups WHERE lower(GroupName)=lower(?)" : "SELECT count(*) FROM imports WHERE lower(ImportName)=lower(?)";
                return Convert.ToInt32(Scalar(sql, name.Trim())) > 0;
            }
            catch (Exception ex)
            {
                Log("CheckGroupOrImportExist", ex);
                return false;
            }
        }

        /// <summary>
        /// Removes the group from the list; its records stay, without a group. With withImports 1
        /// the imports of this group are removed from the list too (their records stay).
        /// </summary>
        public void deleteGroupWithOrWithouttImport(string idGroup, string groupName, int withImports)
        {
            try
            {
                int id = ToInt(idGroup);
                RunInTransaction(tr =>
                {
                    Execute("UPDATE sound SET [group]='' WHERE [group]=?", tr, groupName);
                    if (withImports == 1)
                    {
                        Execute("DELETE FROM imports_sound WHERE idImport IN (SELECT idImport FROM imports WHERE idGroup=?)", tr, id.ToString());
                        Execute("DELETE FROM imports WHERE idGroup=?", tr, id.ToString());
                    }
                    Execute("DELETE FROM groups WHERE idGroup=?", tr, id);
                });
            }
            catch (Exception ex)
            {
                Log("deleteGroupWithOrWithouttImport", ex);
            }
        }

        /// <summary>
        /// Removes the group together with its records.
        /// </summary>
        public void DeleteRecordsWithGroup(string idGroup, string groupName)
        {
            try
            {
                RunInTransaction(tr =>
                {
                    Execute("DELETE FROM imports_sound WHERE idSound IN (SELECT id FROM sound WHERE [group]=?)", tr, groupName);
                    Execute("DELETE FROM sound WHERE [group]=?", tr, groupName);
                    Execute("DELETE FROM groups WHERE idGroup=?", tr, ToInt(idGroup));
                });
            }
            catch (Exception ex)
            {
                Log("DeleteRecordsWithGroup", ex);
            }
        }

        /// <summary>
        /// The folders (column folder) that hold records of the group.
        /// </summary>
        public DataTable readFoldersForGroup(string groupName)
        {
            try
            {
                return Select("SELECT DISTINCT folder FROM sound WHERE [group]=?", groupName);
            }
            catch (Exception ex)
            {
                Log("readFoldersForGroup", ex);
                return new DataTable();
            }
        }

        /// <summary>
        /// True when a record whose field holds value is already in a group.
        /// </summary>
        public bool IsGroupAssigned(string field, string value)
        {
            try
            {
                return Convert.ToInt32(Scalar("SELECT count(*) FROM sound WHERE " + SoundColumn(field) + "=? AND ifnull([group],'')<>''", value)) > 0;
            }
            catch (Exception ex)
            {
                Log("IsGroupAssigned", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the group value and puts into it every record whose field holds value. With
        /// skipAssigned, records already in a group keep theirs (the caller asks "skip these
        /// records?" and passes true for yes). Returns the number of records put into the group.
        /// </summary>
        public int CreateGroupWith(string field, string value, bool skipAssigned)
        {
            try
            {
                string column = SoundColumn(field);
                if (insertIntoGroups(value, "0") == 0)
                    return 0;
                return Execute("UPDATE sound SET [group]=? WHERE " + column + "=?" + (skipAssigned ? " AND ifnull([group],'')=''" : ""), null, value, value);
            }
            catch (Exception ex)
            {
                Log("CreateGroupWith", ex);
                return 0;
            }
        }

        /// <summary>
        /// The ids of the dimmed imports as a comma-separated list for IN (...), "" when none.
        /// </summary>
        public string ReturnDisabledimportFileIdReords()
        {
            try
            {
                return string.Join(",", Select("SELECT idImport FROM imports WHERE isDimmed=1").Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
            }
            catch (Exception ex)
            {
                Log("ReturnDisabledimportFileIdReords", ex);
                return "";
            }
        }

        /// <summary>
        /// The names of the dimmed groups as a quoted, comma-separated list for IN (...), e.g.
        /// 'Foley','Rock''s', or "" when none.
        /// </summary>
        public string ReturnDisabledGroupNames()
        {
            try
            {
                return string.Join(",", Select("SELECT GroupName FROM groups WHERE isDimmed=1").Rows.Cast<DataRow>()
                    .Select(r => "'" + Convert.ToString(r[0]).Replace("'", "''") + "'"));
            }
            catch (Exception ex)
            {
                Log("ReturnDisabledGroupNames", ex);
                return "";
            }
        }

        #endregion

        #region Records

        /// <summary>
        /// The bracketed name of a sound column given as a field name ("Sample Rate" is
        /// sample_rate); anything else throws.
        /// </summary>
        private static string SoundColumn(string field)
        {
            string column = (field ?? "").Trim().ToLower().Replace(' ', '_');
            if (!SoundColumns.Contains(column))
                throw new ArgumentException("Unknown field: " + field);
            return Quote(column);
        }

        /// <summary>
        /// Writes one field of a record and returns the number of records changed (0 when none).
        /// </summary>
        public int UpdateSoundField(string id, string field, string value)
        {
            try
            {
                return Execute("UPDATE sound SET " + SoundColumn(field) + "=? WHERE id=?", null, value, ToInt(id));
            }
            catch (Exception ex)
            {
                Log("UpdateSoundField", ex);
                return 0;
            }
        }

        /// <summary>
        /// One field of a record as text, "" when missing.
        /// </summary>
        public string getValueFromDB(string field, int id)
        {
            try
            {
                return Convert.ToString(Scalar("SELECT " + SoundColumn(field) + " FROM sound WHERE id=?", id));
            }
            catch (Exception ex)
            {
                Log("getValueFromDB", ex);
                return "";
            }
        }

        /// <summary>
        /// These columns (comma-separated field names) of every record.
        /// </summary>
        public DataTable SelectData(string columns)
        {
            try
            {
                return Select("SELECT " + string.Join(", ", columns.Split(',').Select(SoundColumn)) + " FROM sound");
            }
            catch (Exception ex)
            {
                Log("SelectData", ex);
                return new DataTable();
            }
        }

        /// <summary>
        /// Every column of a record by name; empty when there is no such record.
        /// </summary>
        public Dictionary<string, string> getRecordFromDB(int id)
        {
            var record = new Dictionary<string, string>();
            try
            {
                DataTable table = Select("SELECT * FROM sound WHERE id=?", id);
                if (table.Rows.Count > 0)
                    foreach (DataColumn column in table.Columns)
                        record[column.ColumnName] = Convert.ToString(table.Rows[0][column]);
            }
            catch (Exception ex)
            {
                Log("getRecordFromDB", ex);
            }
            return record;
        }

        /// <summary>
        /// The first record with this file name (case ignored), or null.
        /// </summary>
        public DataRow getResultRecordByFileName(string fileName)
        {
            try
            {
                DataTable table = Select("SELECT * FROM sound WHERE lower(filename)=lower(?) ORDER BY id LIMIT 1", fileName);
                return table.Rows.Count > 0 ? table.Rows[0] : null;
            }
            catch (Exception ex)
            {
                Log("getResultRecordByFileName", ex);
                return null;
            }
        }

        /// <summary>
        /// The ids of the records of an import, comma-separated.
        /// </summary>
        public string GetFileIds(string idImport)
        {
            try
            {
                return string.Join(",", Select("SELECT idSound FROM imports_sound WHERE idImport=? ORDER BY idSound", ToInt(idImport)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
            }
            catch (Exception ex)
            {
                Log("GetFileIds", ex);
                return "";
            }
        }

        /// <summary>
        /// Deletes every record whose field holds value; returns how many.
        /// </summary>
        public int RemoveEntitiesWith(string field, string value)
        {
            try
            {
                string column = SoundColumn(field);
                int removed = 0;
                RunInTransaction(tr =>
                {
                    Execute("DELETE FROM imports_sound WHERE idSound IN (SELECT id FROM sound WHERE " + column + "=?)", tr, value);
                    removed = Execute("DELETE FROM sound WHERE " + column + "=?", tr, value);
                });
                return removed;
            }
            catch (Exception ex)
            {
                Log("RemoveEntitiesWith", ex);
                return 0;
            }
        }

        /// <summary>
        /// Replaces find by replace at the start of the folder column (of the path column with
        /// inPath), case ignored. True when the change was written.
        /// </summary>
        public bool ReplaceInFolderColumn(string find, string replace, bool inPath)
        {
            try
            {
                string column = inPath ? "path" : "folder";
                Execute("UPDATE sound SET " + column + "=? || substr(" + column + ", ?) WHERE lower(substr(" + column + ", 1, ?))=lower(?)", null,
                    replace, find.Length + 1, find.Length, find);
                return true;
            }
            catch (Exception ex)
            {
                Log("ReplaceInFolderColumn", ex);
                return false;
            }
        }

        /// <summary>
        /// The drive prefixes "&lt;-serial&gt;::\" that the folders of the database start with.
        /// </summary>
        public List<string> GetHDIds()
        {
            try
            {
                return Select("SELECT DISTINCT substr(folder, 1, instr(folder, '>::\\') + 3) FROM sound WHERE folder LIKE '<-%' AND instr(folder, '>::\\') > 0")
                    .Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).ToList();
            }
            catch (Exception ex)
            {
                Log("GetHDIds", ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// The columns of the result list, computed as ElveZoDataTableAdapters.soundTableAdapter
        /// selects them.
        /// </summary>
        private const string ResultSelect = "id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode";

        /// <summary>
        /// Deletes the records that repeat another record's folder, filename, index and start,
        /// keeping the oldest.
        /// </summary>
        public void RemoveDuplicates()
        {
            try
            {
                const string duplicates = "SELECT id FROM sound WHERE id NOT IN (SELECT min(id) FROM sound GROUP BY folder, filename, ifnull([index],''), ifnull(start,''))";
                RunInTransaction(tr =>
                {
                    Execute("DELETE FROM imports_sound WHERE idSound IN (" + duplicates + ")", tr);
                    Execute("DELETE FROM sound WHERE id IN (" + duplicates + ")", tr);
                });
            }
            catch (Exception ex)
            {
                Log("RemoveDuplicates", ex);
            }
        }

        #endregion
    }
}
