/*
 * Reads and writes rows of the sound table in a SQLite database through a table adapter that
 * builds its SQLiteDataAdapter, SQLiteConnection and four prepared commands lazily, each on first
 * access through its property. The simple methods bind arguments to those prepared commands.
 * FillBy, FillByForMasterDB, FillByForIsFree and CreateQuery instead assemble SQL text at run time
 * from up to four field/value search pairs, from the full-text switch and other settings read from
 * WindowMain, and from extra filters on split channels, groups, imports and folders. FillBy,
 * FillByForMasterDB and CreateQuery also store a matching COUNT query, which callers read back
 * through CountCommand after the call. The connection, the transaction and the ClearBeforeFill
 * flag are state shared by the fill methods.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;

namespace ElveZo.ElveZoDataTableAdapters {
    
    
    /// <summary>
    ///Represents the connection and commands used to retrieve and save data.
    ///</summary>
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.ComponentModel.ToolboxItem(true)]
    [global::System.ComponentModel.DataObjectAttribute(true)]
    [global::System.ComponentModel.DesignerAttribute("Microsoft.VSDesigner.DataSource.Design.TableAdapterDesigner, Microsoft.VSDesigner" +
        ", Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
    public class soundTableAdapter : global::System.ComponentModel.Component {
        /// <summary>
        /// Created by InitAdapter on first read of Adapter and holding only the table mapping; each
        /// fill method sets its SelectCommand just before filling.
        /// </summary>
        private global::System.Data.SQLite.SQLiteDataAdapter _adapter;

        /// <summary>
        /// Built by InitConnection on first read of Connection and handed to every prepared
        /// command; the commands built at run time read it when they are created.
        /// </summary>
        private global::System.Data.SQLite.SQLiteConnection _connection;

        /// <summary>
        /// Stays null until the Transaction setter runs; only the prepared commands and the
        /// adapter's own insert, delete and update commands receive it.
        /// </summary>
        private global::System.Data.SQLite.SQLiteTransaction _transaction;

        /// <summary>
        /// The four prepared statements by index: 0 selects every row, 1 filters filename and
        /// description with LIKE, 2 does the same with a LIMIT, 3 inserts one row.
        /// </summary>
        private global::System.Data.SQLite.SQLiteCommand[] _commandCollection;
        
        /// <summary>
        /// When true, the Fill methods empty the target table before loading; the constructor sets
        /// it to true.
        /// </summary>
        private bool _clearBeforeFill;

        /// <summary>
        /// SQL text of a COUNT query matching the last FillBy, FillByForMasterDB or CreateQuery
        /// call, without its ORDER BY or LIMIT; null until one of them runs, and FillByForIsFree
        /// leaves it unchanged.
        /// </summary>
        private string _countCommand;

        /// <summary>
        /// Read-only view of _countCommand, so a caller must first run one of the query builders
        /// and then read this to count the matches that the LIMIT may have cut off.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        protected internal string CountCommand
        {
            get
            {
                return _countCommand;
            }
        }

        /// <summary>
        /// Only sets ClearBeforeFill; the adapter, connection and commands stay null until their
        /// properties build them on first use.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        public soundTableAdapter() {
            this.ClearBeforeFill = true;

        }
        
        /// <summary>
        /// Builds the adapter on first read, so any member that touches Adapter, including the
        /// Connection and Transaction setters, forces InitAdapter to run.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        protected internal global::System.Data.SQLite.SQLiteDataAdapter Adapter {
            get {
                if ((this._adapter == null)) {
                    this.InitAdapter();
                }
                return this._adapter;
            }
        }
        
        /// <summary>
        /// The getter only creates the connection object on first use; it does not open it.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        internal global::System.Data.SQLite.SQLiteConnection Connection {
            get {
                if ((this._connection == null)) {
                    this.InitConnection();
                }
                return this._connection;
            }
            set {
                // Stored before CommandCollection is read below, so if that read builds the array
                // through InitCommandCollection, the new commands already take this value.
                this._connection = value;
                // InitAdapter assigns no insert, delete or update command, so these checks only
                // matter when other code has set them on Adapter.
                if ((this.Adapter.InsertCommand != null)) {
                    this.Adapter.InsertCommand.Connection = value;
                }
                if ((this.Adapter.DeleteCommand != null)) {
                    this.Adapter.DeleteCommand.Connection = value;
                }
                if ((this.Adapter.UpdateCommand != null)) {
                    this.Adapter.UpdateCommand.Connection = value;
                }
                // Commands built at run time by FillBy and the other dynamic methods are not in
                // this array; they take Connection when they are created instead.
                for (int i = 0; (i < this.CommandCollection.Length); i = (i + 1)) {
                    if ((this.CommandCollection[i] != null)) {
                        this.CommandCollection[i].Connection = value;
                    }
                }
            }
        }
        
        /// <summary>
        /// The setter hands the transaction to each prepared command and to any insert, delete or
        /// update command on the adapter. The commands that FillBy, FillByForIsFree,
        /// FillByForMasterDB, GetUnique and FillByFolder create at call time never receive it.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        internal global::System.Data.SQLite.SQLiteTransaction Transaction {
            get {
                return this._transaction;
            }
            set {
                this._transaction = value;
                // No null check is needed here, since InitCommandCollection fills all four slots.
                for (int i = 0; (i < this.CommandCollection.Length); i = (i + 1)) {
                    this.CommandCollection[i].Transaction = this._transaction;
                }
                if (((this.Adapter != null) 
                            && (this.Adapter.DeleteCommand != null))) {
                    this.Adapter.DeleteCommand.Transaction = this._transaction;
                }
                if (((this.Adapter != null) 
                            && (this.Adapter.InsertCommand != null))) {
                    this.Adapter.InsertCommand.Transaction = this._transaction;
                }
                if (((this.Adapter != null) 
                            && (this.Adapter.UpdateCommand != null))) {
                    this.Adapter.UpdateCommand.Transaction = this._transaction;
                }

            }
        }
        
        /// <summary>
        /// Built on first read by InitCommandCollection. GetDataBy, FillByLimit and InsertQuery set
        /// parameters by position, so their indexes must match the order in which the parameters
        /// are added there.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        protected global::System.Data.SQLite.SQLiteCommand[] CommandCollection {
            get {
                if ((this._commandCollection == null)) {
                    this.InitCommandCollection();
                }
                return this._commandCollection;
            }
        }
        
        /// <summary>
        /// Read by Fill, FillBy, FillByForIsFree, FillByForMasterDB, FillByFolder and FillByLimit;
        /// GetData, GetDataBy and GetDataByLimit always return a new table, so it has no effect on
        /// them.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        public bool ClearBeforeFill {
            get {
                return this._clearBeforeFill;
            }
            set {
                this._clearBeforeFill = value;
            }
        }
        
        /// <summary>
        /// Maps the adapter's default source table name Table onto the typed sound table, with each
        /// of 40 columns mapped to a column of the same name. Columns that the selects return but
        /// this mapping omits, such as keywords or directory, pass through under their own names by
        /// the adapter's default missing-mapping action.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitAdapter() {
            this._adapter = new global::System.Data.SQLite.SQLiteDataAdapter();
            global::System.Data.Common.DataTableMapping tableMapping = new global::System.Data.Common.DataTableMapping();
            tableMapping.SourceTable = "Table";
            tableMapping.DataSetTable = "sound";
            tableMapping.ColumnMappings.Add("id", "id");
            tableMapping.ColumnMappings.Add("filename", "filename");
            tableMapping.ColumnMappings.Add("description", "description");
            tableMapping.ColumnMappings.Add("folder", "folder");
            tableMapping.ColumnMappings.Add("sample_rate", "sample_rate");
            tableMapping.ColumnMappings.Add("path", "path");
            tableMapping.ColumnMappings.Add("start", "start");
            tableMapping.ColumnMappings.Add("length", "length");
            tableMapping.ColumnMappings.Add("bit_depth", "bit_depth");
            tableMapping.ColumnMappings.Add("channels", "channels");
            tableMapping.ColumnMappings.Add("date_added", "date_added");
            tableMapping.ColumnMappings.Add("type", "type");
            tableMapping.ColumnMappings.Add("cd_title", "cd_title");
            tableMapping.ColumnMappings.Add("artist", "artist");
            tableMapping.ColumnMappings.Add("coding_history", "coding_history");
            tableMapping.ColumnMappings.Add("original_date", "original_date");
            tableMapping.ColumnMappings.Add("originator_ref", "originator_ref");
            tableMapping.ColumnMappings.Add("originator", "originator");
            tableMapping.ColumnMappings.Add("timecode", "timecode");
            tableMapping.ColumnMappings.Add("subcategory", "subcategory");
            tableMapping.ColumnMappings.Add("category", "category");
            tableMapping.ColumnMappings.Add("index", "index");
            tableMapping.ColumnMappings.Add("comments", "comments");
            tableMapping.ColumnMappings.Add("episode", "episode");
            tableMapping.ColumnMappings.Add("frame_rate", "frame_rate");
            tableMapping.ColumnMappings.Add("group", "group");
            tableMapping.ColumnMappings.Add("library", "library");
            tableMapping.ColumnMappings.Add("location", "location");
            tableMapping.ColumnMappings.Add("project_name", "project_name");
            tableMapping.ColumnMappings.Add("rating", "rating");
            tableMapping.ColumnMappings.Add("tape", "tape");
            tableMapping.ColumnMappings.Add("scene", "scene");
            tableMapping.ColumnMappings.Add("sync_point", "sync_point");
            tableMapping.ColumnMappings.Add("take", "take");
            tableMapping.ColumnMappings.Add("track_title", "track_title");
            tableMapping.ColumnMappings.Add("composer", "composer");
            tableMapping.ColumnMappings.Add("designer", "designer");
            tableMapping.ColumnMappings.Add("publisher", "publisher");
            tableMapping.ColumnMappings.Add("genre", "genre");
            tableMapping.ColumnMappings.Add("has_region", "has_region");
            this._adapter.TableMappings.Add(tableMapping);
        }
        
        /// <summary>
        /// Points the connection at the file ElveZo.dll in the application's base directory, which
        /// SQLite opens as the database, with a cache size of 15000; the object is created here but
        /// not opened.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitConnection() {
            this._connection = new global::System.Data.SQLite.SQLiteConnection();
            this._connection.ConnectionString = "data source="+System.AppDomain.CurrentDomain.BaseDirectory+"\\ElveZo.dll;cache si" +
                "ze=15000";
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitCommandCollection() {
            this._commandCollection = new global::System.Data.SQLite.SQLiteCommand[4];
            this._commandCollection[0] = new global::System.Data.SQLite.SQLiteCommand();
            this._commandCollection[0].Connection = this.Connection;
            // Selects every row of sound with no filter; Fill and GetData use it, and the columns
            // beyond the 40 mapped ones arrive through pass-through mapping.
            this._commandCollection[0].CommandText = "SELECT id, folder, filename, description, sample_rate, path, start, length, bit_d" +
                "epth, channels, date_added, type, cd_title, artist, coding_history, original_d" +
                "ate, originator_ref, originator, timecode, subcategory, category, [index], comm" +
                "ents, episode, frame_rate, [group], library, location, project_name, rating, ta" +
                "pe, scene, sync_point, take, track_title, composer, designer, publisher, genre," +
                "keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory " +
                " FROM sound";
            this._commandCollection[0].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[1] = new global::System.Data.SQLite.SQLiteCommand();
            this._commandCollection[1].Connection = this.Connection;
            // The LIKE comparisons take the caller's strings as given, so any wildcards must come
            // from the caller: filename "%rain%" with description "%" returns every row whose
            // filename contains rain.
            this._commandCollection[1].CommandText = "SELECT artist, bit_depth, category, subcategory, cd_title, channels, coding_histo" +
                "ry, comments, composer, date_added, description, designer, episode, filename, f" +
                "older, frame_rate, genre, [group], id, [index], length, library, location, orig" +
                "inal_date, originator, originator_ref, path, project_name, publisher, rating, s" +
                "ample_rate, scene, sync_point, start, take, tape, timecode, track_title, type,k" +
                "eywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory" +
                "  FROM sound WHERE (filename LIKE @filename) AND (description LIKE @description" +
                ")";
            this._commandCollection[1].CommandType = global::System.Data.CommandType.Text;
            global::System.Data.SQLite.SQLiteParameter param = new global::System.Data.SQLite.SQLiteParameter();
            param.ParameterName = "@filename";
            param.DbType = global::System.Data.DbType.String;
            param.Size = 2147483647;
            param.SourceColumn = "filename";
            this._commandCollection[1].Parameters.Add(param);
            param = new global::System.Data.SQLite.SQLiteParameter();
            param.ParameterName = "@description";
            param.DbType = global::System.Data.DbType.String;
            param.Size = 2147483647;
            param.SourceColumn = "description";
            this._commandCollection[1].Parameters.Add(param);
            this._commandCollection[2] = new global::System.Data.SQLite.SQLiteCommand();
            this._commandCollection[2].Connection = this.Connection;
            // The same filter with LIMIT @limit; SQLite treats a negative limit as no limit, so -1
            // returns all matches and 0 returns none.
            this._commandCollection[2].CommandText = "SELECT        artist, bit_depth, category, subcategory, cd_title, channels, coding_history, comments, composer, date_added, description, designer, episode, filename, folder, \r\n" +
                "                         frame_rate, genre, [group], id, [index], length, library, location, original_date, originator, originator_ref, path, project_name, publisher, rating, sample_rate, scene, \r\n" +
                "                         sync_point, start, take, tape, timecode, track_title, type,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory  \r\n" +
                "FROM            sound\r\n" +
                "WHERE        (filename LIKE @filename) AND (description LIKE @description) LIMIT @limit";
            this._commandCollection[2].CommandType = global::System.Data.CommandType.Text;
            param = new global::System.Data.SQLite.SQLiteParameter();
            param.ParameterName = "@filename";
            param.DbType = global::System.Data.DbType.String;
            param.SourceColumn = "filename";
            this._commandCollection[2].Parameters.Add(param);
            param = new global::System.Data.SQLite.SQLiteParameter();
            param.ParameterName = "@description";
            param.DbType = global::System.Data.DbType.String;
            param.SourceColumn = "description";
            this._commandCollection[2].Parameters.Add(param);
            param = new global::System.Data.SQLite.SQLiteParameter();
            param.ParameterName = "@limit";
            param.DbType = global::System.Data.DbType.Int32;
            param.DbType = global::System.Data.DbType.Int32;
            this._commandCollection[2].Parameters.Add(param);
            this._commandCollection[3] = new global::System.Data.SQLite.SQLiteCommand();
            this._commandCollection[3].Connection = this.Connection;
            // Inserts only folder, filename, description and sample_rate; every other column gets
            // its database default.
            this._commandCollection[3].CommandText = "INSERT INTO [sound] ([folder], [filename], [description],[sample_rate]) VALUES (@" +
                "folder, @filename, @description,@sample_rate)";
            this._commandCollection[3].CommandType = global::System.Data.CommandType.Text;
            param = new global::System.Data.SQLite.SQLiteParameter();
            param.ParameterName = "@folder";
            param.DbType = global::System.Data.DbType.String;
            param.Size = 2147483647;
            param.SourceColumn = "folder";
            this._commandCollection[3].Parameters.Add(param);
            param = new global::System.Data.SQLite.SQLiteParameter();
            param.ParameterName = "@filename";
            param.DbType = global::System.Data.DbType.String;
            param.Size = 2147483647;
            param.SourceColumn = "filename";
            this._commandCollection[3].Parameters.Add(param);
            param = new global::System.Data.SQLite.SQLiteParameter();
            param.ParameterName = "@description";
            param.DbType = global::System.Data.DbType.String;
            param.Size = 2147483647;
            param.SourceColumn = "description";
            this._commandCollection[3].Parameters.Add(param);
            param = new global::System.Data.SQLite.SQLiteParameter();
            param.ParameterName = "@sample_rate";
            param.DbType = global::System.Data.DbType.Int64;
            param.DbType = global::System.Data.DbType.Int64;
            param.Size = 8;
            param.SourceColumn = "sample_rate";
            this._commandCollection[3].Parameters.Add(param);
        }
        
        /// <summary>
        /// Loads every row through prepared command 0 into the caller's table, clearing it first
        /// when ClearBeforeFill is set, and returns the adapter's count of rows added or refreshed.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, true)]
        public virtual int Fill(ElveZoData.soundDataTable dataTable) {
            // SelectCommand is reassigned on each call because other methods leave their own
            // command on the shared adapter.
            this.Adapter.SelectCommand = this.CommandCollection[0];
            if ((this.ClearBeforeFill == true)) {
                dataTable.Clear();
            }
            // Adapter.Fill opens a closed connection for the duration of the fill and closes it
            // again afterwards.
            int returnValue = this.Adapter.Fill(dataTable);
            return returnValue;
        }
        
        /// <summary>
        /// Same select as Fill, but it loads into a new table, so ClearBeforeFill has no effect and
        /// no row count is returned.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Select, true)]
        public virtual ElveZoData.soundDataTable GetData() {
            this.Adapter.SelectCommand = this.CommandCollection[0];
            ElveZoData.soundDataTable dataTable = new ElveZoData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        /// <summary>
        /// Builds and runs a search over sound from up to four field/value pairs plus the category
        /// search held by the main window, then loads the result into dataTable. The full-text
        /// setting chooses between SqlBuilder clauses and a MATCH expression on v_sound.
        /// Split-channel, disabled-group, dimmed-import, import-tree, group, library, folder,
        /// id-list, index and recent-import filters are then appended, and the matching COUNT query
        /// is stored in _countCommand. It returns 1 when the search terms alone produced WHERE text
        /// and 0 otherwise, never a row count.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, false)]
        public virtual int FillBy(ElveZoData.soundDataTable dataTable, string field1, string val1, string field2, string val2, string field3, string val3, string field4, string val4, int limit, bool hideRecordsGT1,int importCount, List<string> importIds_Tree_Show, List<string> groupname_toShow,string sortColName = "", Xceed.Wpf.DataGrid.SortDirection sortDirection = Xceed.Wpf.DataGrid.SortDirection.None) {
            // A limit of -1 means no LIMIT clause, and any other value is used as is: 500 gives "
            // LIMIT 500" and 0 gives an empty result.
            string limitStr = " LIMIT " + limit;
            if (limit == -1) {
                limitStr = "";
            }

            // With the thesaurus setting on and both first pairs naming the same field with
            // non-empty values, the second value replaces the first and the second pair is
            // dropped. ") (" becomes ")AND(", so val2 "(rain) (wind)" gives val1
            // "(rain)AND(wind)", and the original val1 is discarded.
            if (WindowMain.settings.bThesaurus && (field1 != "" && field1 != null) && (field2 != "" && field2 != null) && field1 == field2 && (val1 != "" && val1 != null) && (val2 != "" && val2 != null)) {  // category AND category
                val1 = val2.Replace(") (", ")AND(");
                field2 = "";
            }
            // SearchParams is either empty or text that opens with WHERE; every later clause
            // checks its length to choose between starting with WHERE and joining with AND.
            string SearchParams = "";
            bool bIsValidquery = false;

            if (!WindowMain.settings.IsEnableFullTextSearch) {
                SqlBuilder sb = new SqlBuilder();
                // A pair is skipped only when its field is the empty string. Single quotes are
                // doubled in both field and value before SqlBuilder sees them, so kid's becomes
                // kid''s.
                if (field1 != "" || field1 == null)
                    sb.AddSearchParam(field1.Replace("'", "''"), val1.Replace("'", "''"), "AND");
                if (field2 != "" || field2 == null)
                    sb.AddSearchParam(field2.Replace("'", "''"), val2.Replace("'", "''"), "AND");
                if (field3 != "" || field3 == null)
                    sb.AddSearchParam(field3.Replace("'", "''"), val3.Replace("'", "''"), "AND");
                if (field4 != "" || field4 == null)
                    sb.AddSearchParam(field4.Replace("'", "''"), val4.Replace("'", "''"), "AND");
                // The category search string holds a category and an optional subcategory
                // separated by ":::", with empty pieces removed and quotes doubled; "Rain:::Heavy"
                // gives category rain and subcategory heavy after ToLower. The strict menu choice
                // switches from the AND form of AddSearchParam to its two-argument form.
                if (WindowMain.self.category_subcategory_search!="") {
                    var searchTxt = Array.ConvertAll(WindowMain.self.category_subcategory_search.Split(new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries), s => s.Replace("'", "''"));
                    if (searchTxt.Length > 1) {
                        if(!WindowMain.self.mnuUCSStrictSearch.IsChecked)
                        {
                            sb.AddSearchParam("category", searchTxt[0].ToLower(), "AND");
                            sb.AddSearchParam("subcategory", searchTxt[1].ToLower(), "AND");
                        }
                        else
                        {
                            sb.AddSearchParam("category", searchTxt[0].ToLower());
                            sb.AddSearchParam("subcategory", searchTxt[1].ToLower());
                        }
                    }
                    else {
                        if (!WindowMain.self.mnuUCSStrictSearch.IsChecked)
                            sb.AddSearchParam("category", searchTxt[0].ToLower(), "AND");
                        else
                            sb.AddSearchParam("category", searchTxt[0].ToLower());
                    }
                }
                SearchParams = sb.GetSearchParams();
            }
            else
            {
                // Full-text path. Values are cleaned by removeIllegalCharacter and have their
                // quotes doubled, both fields and values are trimmed, and fields are lowercased. A
                // value that IsOnlyNotQuery judges to consist only of NOT terms is set aside in
                // NotQueryDict and later becomes a separate clause; every other value goes into
                // the MATCH expression.
                Dictionary<string, string> NotQueryDict = new Dictionary<string, string>();
                QueryBuilder qb = new QueryBuilder();
                val1 = qb.removeIllegalCharacter(val1);
                val2 = qb.removeIllegalCharacter(val2);
                val3 = qb.removeIllegalCharacter(val3);
                val4 = qb.removeIllegalCharacter(val4);

                string f1 = field1.Replace("'", "''").Trim().ToLower();
                string v1 = val1.Replace("'", "''").Trim();

                string f2 = field2.Replace("'", "''").Trim().ToLower();
                string v2 = val2.Replace("'", "''").Trim();

                string f3 = field3.Replace("'", "''").Trim().ToLower();
                string v3 = val3.Replace("'", "''").Trim();

                string f4 = field4.Replace("'", "''").Trim().ToLower();
                string v4 = val4.Replace("'", "''").Trim();

                if (QueryBuilder.IsOnlyNotQuery(v1))
                {
                    // Dictionary.Add throws ArgumentException if the same lowercased field already
                    // holds an only-NOT value from an earlier pair.
                    NotQueryDict.Add(f1, v1);
                }
                else
                qb.AddSearchParam(f1, v1, "AND");
                if (QueryBuilder.IsOnlyNotQuery(v2))
                {
                    NotQueryDict.Add(f2, v2);
                }
                else
                qb.AddSearchParam(f2, v2, "AND");
                if (QueryBuilder.IsOnlyNotQuery(v3))
                {
                    NotQueryDict.Add(f3, v3);
                }
                else
                qb.AddSearchParam(f3, v3, "AND");
                if (QueryBuilder.IsOnlyNotQuery(v4))
                {
                    NotQueryDict.Add(f4, v4);
                }
                else
                qb.AddSearchParam(f4, v4, "AND");

                // In full-text mode the non-strict category and subcategory join the MATCH
                // expression. Strict mode adds nothing here and instead appends separate clauses
                // after the WHERE text is built below.
                if (WindowMain.self.category_subcategory_search != "") {
                    var searchTxt = Array.ConvertAll(WindowMain.self.category_subcategory_search.Split(new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries), s => s.Replace("'", "''"));
                    if (searchTxt.Length > 1) {
                        if(!WindowMain.self.mnuUCSStrictSearch.IsChecked)
                        {
                            qb.AddSearchParam("category", searchTxt[0].ToLower(), "AND");
                            qb.AddSearchParam("subcategory", searchTxt[1].ToLower(), "AND");
                        }
                    }
                    else {
                        if(!WindowMain.self.mnuUCSStrictSearch.IsChecked)
                        qb.AddSearchParam("category", searchTxt[0].ToLower(), "AND");
                    }
                }
                // Each NOT clause is followed by " AND ", and the last five characters are then
                // cut off: clauses A and B give "A AND B AND " and then "A AND B".
                string noquery = "";
                if(NotQueryDict.Count > 0)
                {
                    foreach (var item in NotQueryDict.Keys)
                    {
                        var value = NotQueryDict[item];
                        noquery = noquery + qb.AddSearchParamForNotQuery(item, value, "AND") + " AND ";
                    }
                    if (noquery.EndsWith(" AND "))
                    {
                        noquery = noquery.Substring(0, noquery.Length - 5);
                    }
                }
                // The MATCH text goes inside single quotes, which is why every value had its
                // quotes doubled. With only NOT clauses the result is "WHERE " plus those clauses;
                // with both kinds, the NOT clauses follow the MATCH with AND.
                SearchParams = qb.GetSearchParams();
                if(SearchParams.Length > 0)
                SearchParams = " WHERE v_sound match '" + SearchParams +"'";
                if(SearchParams.Length > 0 && noquery.Length > 0)
                    SearchParams = SearchParams + " AND " + noquery;
                else if(noquery.Length > 0)
                    SearchParams = "WHERE " + noquery;

                // Strict category search in full-text mode: the category and, when present, the
                // subcategory are appended as QueryBuilder.GetSearchParam clauses outside the
                // MATCH, either after the existing WHERE text or as its first condition.
                if (WindowMain.self.category_subcategory_search != "")
                {
                    var searchTxt = Array.ConvertAll(WindowMain.self.category_subcategory_search.Split(new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries), s => s.Replace("'", "''"));
                    if (searchTxt.Length > 1)
                    {
                        if (WindowMain.self.mnuUCSStrictSearch.IsChecked)
                        {
                            if (SearchParams.Length > 0)
                                SearchParams = SearchParams + " AND " + QueryBuilder.GetSearchParam("category", searchTxt[0].ToLower());
                            else
                                SearchParams = "WHERE " + QueryBuilder.GetSearchParam("category", searchTxt[0].ToLower());
                            SearchParams = SearchParams + " AND " + QueryBuilder.GetSearchParam("subcategory", searchTxt[1].ToLower());

                        }
                    }
                    else
                    {
                        if (WindowMain.self.mnuUCSStrictSearch.IsChecked)
                        {
                            if (SearchParams.Length > 0)
                                SearchParams = SearchParams + " AND " + QueryBuilder.GetSearchParam("category", searchTxt[0].ToLower());
                            else
                                SearchParams = SearchParams + "WHERE " + QueryBuilder.GetSearchParam("category", searchTxt[0].ToLower());

                        }
                    }
                }

            }

            // Taken before any of the filters below are appended, so bIsValidquery and NoWhere
            // reflect only the user's search terms and category; they decide which query shape is
            // built and what the method returns.
            bIsValidquery = SearchParams.Trim().Length > 0;
            bool NoWhere = SearchParams == "" ? true : false;

            #region new query selection
            string SearchOrder = "";
            // The sort column is bracket-quoted by QuoteIdentifier; without a direction, SQL sorts
            // ascending.
            if (sortColName != "") {

                SearchOrder = " Order by " + QuoteIdentifier(sortColName);
                if (sortDirection == Xceed.Wpf.DataGrid.SortDirection.Ascending) {
                    SearchOrder += " ASC";
                }
                else if (sortDirection ==Xceed.Wpf.DataGrid.SortDirection.Descending) {
                    SearchOrder += " DESC";

                }
            }
            // When every value is at most one character long and GetCurrentDBSize returns more
            // than 1024, the sort is dropped, so a nearly empty search on a large database comes
            // back unsorted.
            if (val1.Length <= 1 && val2.Length <= 1 && val3.Length <= 1 && val4.Length <= 1 && WindowMain.self.GetCurrentDBSize() > 1024) SearchOrder = ""; //in case of large Db removeing the Search Order by sorting option.

            string query = "";

            string disabledimportFileIdReords = "";
            string strGroupNames = "";
            // Both come from the main window's database helper. strGroupNames is pasted into NOT
            // IN as is, so it must already be a comma-separated list of quoted names; for the
            // disabled imports, this path only checks whether the text is empty.
            disabledimportFileIdReords = WindowMain.self.dbc.ReturnDisabledimportFileIdReords();
            strGroupNames = WindowMain.self.dbc.ReturnDisabledGroupNames();
            // Unless split channels are shown, filenames containing .r., .c., .lfe., .ls. or .rs.
            // in any letter case are excluded: Door.L.wav stays and Door.R.wav goes.
            if (!WindowMain.settings.ShowExtraSplitChannels)
            {
                SearchParams += (SearchParams.Length == 0 ? " WHERE (lower(filename) not like '%.r.%' and lower(filename) not like '%.c.%' and lower(filename) not like '%.lfe.%' and lower(filename) not like '%.ls.%' and lower(filename) not like '%.rs.%')" : " AND (lower(filename) not like '%.r.%' and lower(filename) not like '%.c.%' and lower(filename) not like '%.lfe.%' and lower(filename) not like '%.ls.%' and lower(filename) not like '%.rs.%')");
            }
            if (strGroupNames != "")
            {
                SearchParams += (SearchParams.Length == 0 ? " WHERE (ifnull([group], '')) not in (" + strGroupNames + ")" : " AND (ifnull([group], '')) not in (" + strGroupNames + ")");
            }
            // Path without search terms: every filter below becomes part of one WHERE clause on
            // the sound table.
            if (bIsValidquery == false)
            {

                // The text itself is not used here; any non-empty value adds a subquery that
                // excludes sounds belonging to imports marked isDimmed=1.
                if (disabledimportFileIdReords != "")
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [id] not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1))" : " AND [id] not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1))");
                }

                // Import ids are joined with commas and not quoted, so they must be numeric
                // strings. When a group list is also given, this clause opens a parenthesis that
                // the group clause below closes after an OR, which gives "in these imports OR in
                // these groups".
                if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {
                    if (SearchParams.Length == 0) {
                        if (groupname_toShow != null && groupname_toShow.Count > 0) {
                            SearchParams = " WHERE ([id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                        else {
                            SearchParams = " WHERE [id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }

                    }
                    else {
                        if (groupname_toShow != null && groupname_toShow.Count > 0) {
                            SearchParams += " AND ([id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                        else {
                            SearchParams += " AND [id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                    }  
                }
                // Example with imports 3 and 7, group SFX and nothing before: " WHERE ([id] in
                // (select idSound from imports_sound where idImport IN (3,7))" followed by " OR
                // (ifnull([group], '')) in ('SFX'))". The two null-and-count tests on the lists
                // must stay identical, or the parenthesis opened above is left unclosed. Rows with
                // a null group compare as the empty string.
                if (groupname_toShow != null && groupname_toShow.Count > 0) {
                    if (SearchParams.Length == 0) {
                        SearchParams = " WHERE (ifnull([group], '')) in (" + QuotedList(groupname_toShow) + ")";
                    }
                    else {
                        if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {
                            SearchParams += " OR (ifnull([group], '')) in (" + QuotedList(groupname_toShow) + "))";
                        }
                        else {
                            SearchParams += " AND (ifnull([group], '')) in (" + QuotedList(groupname_toShow) + ")";
                        }

                    }
                }
                // Both library lists are pasted in unquoted, so they must already be
                // comma-separated SQL literals, and the clause is added only when both are
                // non-empty.
                if (WindowMain.settings.fileNamesToShow_LIB.Length > 0 && WindowMain.settings.foldersToShow_LIB.Length > 0)
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")" : " AND [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")");
                }
                // The folder text held by the main window is escaped by
                // SqlBuilder.SqlBuilderParameter and compared for equality inside single quotes.
                if(!string.IsNullOrEmpty(WindowMain.self.strShowFolderContent))
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'" : " AND [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'");
                }
                // An id list replaces everything built so far, including the filters; its last
                // character is dropped, so "4,9,12," becomes " where id in (4,9,12)". Only the
                // index and recent-import clauses after it still apply.
                if (!string.IsNullOrEmpty(WindowMain.self.resultedIdsGlobal))
                {
                    string nIds = WindowMain.self.resultedIdsGlobal.Substring(0, WindowMain.self.resultedIdsGlobal.Length-1);
                    SearchParams = " where id in (" + nIds + ")";
                }
                // Keeps rows whose index, cast to an integer, is 1 or less, so text such as "01"
                // counts as 1 and stays.
                if (hideRecordsGT1)
                {
                    SearchParams += (SearchParams.Length == 0 ? "  WHERE cast([index] as int) <= 1 " : " AND cast([index] as int) <= 1 ");
                }
                // Keeps the newest ids: with a highest id of 1000 and importCount 25, ids above
                // 975 remain. SQLite reads nolock as a table alias.
                if (importCount > 0)
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE id>(select max(id)-" + importCount.ToString() + " from sound nolock) " : " AND id>(select max(id)-" + importCount.ToString() + " from sound nolock)");
                }
            }
            // Path with search terms: the filters go into SearchParams, which is applied to
            // v_sound, while the dimmed-import and import-tree restrictions go into a separate
            // inner select over sound from which the result is drawn.
            if (bIsValidquery == true)
            {
                string strimportFileIdReords = "";
                if (disabledimportFileIdReords != "")
                {
                    // As on the other path, only whether the disabled-import text is empty is
                    // checked.
                    strimportFileIdReords = "select * from sound where id not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1)) ";
                }
                
                if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {
                    // With a group list too, the rows of those groups are taken as well: "in these
                    // imports OR in these groups", as on the path without search terms.
                    string groupsToo = (groupname_toShow != null && groupname_toShow.Count > 0) ? " OR (ifnull([group], '')) in (" + QuotedList(groupname_toShow) + ")" : "";
                    // Alone, the import ids form the WHERE of the inner select. After the
                    // dimmed-import exclusion they are joined with AND inside a parenthesis, so
                    // that the OR in groupsToo stays within it.
                    if (strimportFileIdReords.Length == 0) {
                        strimportFileIdReords = "select * from sound where id in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))" + groupsToo;
                    }
                    else {
                        strimportFileIdReords += " and (id in (select idSound from imports_sound where idImport IN(" + string.Join(",", importIds_Tree_Show) + "))" + groupsToo + ")";
                    }
                }
                if (groupname_toShow != null && groupname_toShow.Count > 0) {
                    if (SearchParams.Length == 0) {
                        SearchParams = " WHERE (ifnull([group], '')) in (" + QuotedList(groupname_toShow) + ")";
                    }
                    else {
                        if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {
                            // The groups are already part of the import select above.
                        }
                        else {
                            SearchParams += " AND (ifnull([group], '')) in (" + QuotedList(groupname_toShow) + ")";
                        }

                    }
                }
                if (WindowMain.settings.fileNamesToShow_LIB.Length > 0 && WindowMain.settings.foldersToShow_LIB.Length > 0)
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")" : " AND [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")");
                }
                if (!string.IsNullOrEmpty(WindowMain.self.strShowFolderContent))
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'" : " AND [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'");
                }
                // The same replacement as on the other path, but matched against rowid, because
                // SearchParams is applied to v_sound here.
                if (!string.IsNullOrEmpty(WindowMain.self.resultedIdsGlobal))
                {
                    string nIds = WindowMain.self.resultedIdsGlobal.Substring(0, WindowMain.self.resultedIdsGlobal.Length-1);
                    SearchParams = " where rowid in (" + nIds + ")";
                }
                if (hideRecordsGT1)
                {
                    SearchParams += (SearchParams.Length == 0 ? "  WHERE cast([index] as int) <= 1 " : " AND cast([index] as int) <= 1 ");
                }
                // Without an inner select, rows come straight from v_sound, with its rowid
                // returned as id. With one, rows come from the inner select and are kept only
                // where their id is a rowid that v_sound returns under SearchParams.
                if (strimportFileIdReords.Length == 0)
                {
                    // Shared column list. Empty text in start, bit_depth, channels, sample_rate
                    // and sync_point reads as 0, and empty rating as 3. Null hide_me, timecode and
                    // is_edited read as 0, index is returned as an integer, and colorcode is
                    // looked up in groups by the row's group name.
                    query = "SELECT rowid as id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM v_sound nolock " + SearchParams + SearchOrder + limitStr;

                    // Uses the same source and WHERE text as the query but no ORDER BY or LIMIT,
                    // so it counts every match.
                    this._countCommand = @"SELECT COUNT(*) FROM v_sound nolock " + SearchParams;
                }

                else
                {
                    query = "SELECT id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM (" + strimportFileIdReords + ") where id in (select rowid from v_sound nolock " + SearchParams + ")" + SearchOrder + limitStr;

                    this._countCommand = @"SELECT COUNT(*) FROM (" + strimportFileIdReords + ") where id in (select rowid from v_sound nolock " + SearchParams + ")";
                }
            }
            else
            {
                // NoWhere, taken before the filters were appended, chooses between these two count
                // forms; the select below always uses the full SearchParams.
                if (!NoWhere)
                    this._countCommand = @"SELECT COUNT(*) FROM sound nolock " + SearchParams;
                else
                    this._countCommand = @"SELECT COUNT(*) FROM sound nolock";
                query = "SELECT id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock " + SearchParams + SearchOrder + limitStr;
            }
            #endregion
            // The command is built for this call only and run with ExecuteReader, which needs
            // Connection to be open already; unlike Adapter.Fill, it neither opens nor closes the
            // connection.
            global::System.Data.SQLite.SQLiteCommand readerCommand = new global::System.Data.SQLite.SQLiteCommand();
            readerCommand.Connection = this.Connection;
            readerCommand.CommandText = query;
            readerCommand.CommandType = global::System.Data.CommandType.Text;
            // With ClearBeforeFill off, DataTable.Load adds the new rows to those already present,
            // merging by primary key if the table has one.
            if ((this.ClearBeforeFill == true))
            {
                    dataTable.Rows.Clear();
            }

            using (global::System.Data.SQLite.SQLiteDataReader reader = readerCommand.ExecuteReader())
            {
                dataTable.Load(reader);
            }
            // The result only tells whether search terms were present; callers get the total
            // through CountCommand instead.
            if (!bIsValidquery)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Runs a search like FillBy over a pool of rows. By default the pool leaves out every
        /// sound belonging to an import whose name starts with CloudPack-; with isOnlyCloud it uses
        /// only those. The limit comes from the iMaxRecords setting rather than an argument, and
        /// none of FillBy's split-channel, group, dimmed, folder or id-list filters apply. It does
        /// not touch _countCommand, and it returns 1 when search terms were present and 0
        /// otherwise.
        /// </summary>
        public virtual int FillByForIsFree(ElveZoData.soundDataTable dataTable, string field1, string val1, string field2, string val2, string field3, string val3, string field4, string val4, List<string> importIds_Tree_Show, bool isOnlyCloud=false) {

            string limitStr = "";
            // A setting of 0 or less means no LIMIT.
            if (WindowMain.settings.iMaxRecords > 0) {
                limitStr = " LIMIT " + WindowMain.settings.iMaxRecords;
            }

            if (WindowMain.settings.bThesaurus && (field1 != "" && field1 != null) && (field2 != "" && field2 != null) && field1 == field2 && (val1 != "" && val1 != null) && (val2 != "" && val2 != null)) {  // category AND category
                val1 = val2.Replace(") (", ")AND(");
                field2 = "";
            }
            string SearchParams = "";
            bool bIsValidquery = false;

            if (!WindowMain.settings.IsEnableFullTextSearch) {
                SqlBuilder sb = new SqlBuilder();
                if (field1 != "" || field1 == null)
                    sb.AddSearchParam(field1.Replace("'", "''"), val1.Replace("'", "''"), "AND");
                if (field2 != "" || field2 == null)
                    sb.AddSearchParam(field2.Replace("'", "''"), val2.Replace("'", "''"), "AND");
                if (field3 != "" || field3 == null)
                    sb.AddSearchParam(field3.Replace("'", "''"), val3.Replace("'", "''"), "AND");
                if (field4 != "" || field4 == null)
                    sb.AddSearchParam(field4.Replace("'", "''"), val4.Replace("'", "''"), "AND");
                // Unlike FillBy, the category and subcategory are not lowercased and strict mode
                // plays no part.
                if (WindowMain.self.category_subcategory_search != "") {
                    var searchTxt = Array.ConvertAll(WindowMain.self.category_subcategory_search.Split(new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries), s => s.Replace("'", "''"));
                    if (searchTxt.Length > 1) {
                        sb.AddSearchParam("category", searchTxt[0], "AND");
                        sb.AddSearchParam("subcategory", searchTxt[1], "AND");
                    }
                    else {
                        sb.AddSearchParam("category", searchTxt[0], "AND");
                    }
                }
                SearchParams = sb.GetSearchParams();
            }
            else
            {
                Dictionary<string, string> NotQueryDict = new Dictionary<string, string>();
                QueryBuilder qb = new QueryBuilder();

                val1 = qb.removeIllegalCharacter(val1);
                val2 = qb.removeIllegalCharacter(val2);
                val3 = qb.removeIllegalCharacter(val3);
                val4 = qb.removeIllegalCharacter(val4);

                string f1 = field1.Replace("'", "''").Trim().ToLower();
                string v1 = val1.Replace("'", "''").Trim();

                string f2 = field2.Replace("'", "''").Trim().ToLower();
                string v2 = val2.Replace("'", "''").Trim();

                string f3 = field3.Replace("'", "''").Trim().ToLower();
                string v3 = val3.Replace("'", "''").Trim();

                string f4 = field4.Replace("'", "''").Trim().ToLower();
                string v4 = val4.Replace("'", "''").Trim();

                if (QueryBuilder.IsOnlyNotQuery(v1))
                {
                    NotQueryDict.Add(f1, v1);
                }
                else
                qb.AddSearchParam(f1, v1, "AND");
                if (QueryBuilder.IsOnlyNotQuery(v2))
                {
                    NotQueryDict.Add(f2, v2);
                }
                else
                qb.AddSearchParam(f2, v2, "AND");
                if (QueryBuilder.IsOnlyNotQuery(v3))
                {
                    NotQueryDict.Add(f3, v3);
                }
                else
                qb.AddSearchParam(f3, v3, "AND");
                if (QueryBuilder.IsOnlyNotQuery(v4))
                {
                    NotQueryDict.Add(f4, v4);
                }
                else
                qb.AddSearchParam(f4, v4, "AND");

                // In full-text mode the category pieces are cleaned and quote-doubled here, after
                // the split, and then join the MATCH expression.
                if (WindowMain.self.category_subcategory_search != "")
                {
                    var searchTxt = WindowMain.self.category_subcategory_search.Split(new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries);
                    if (searchTxt.Length > 1)
                    {
                        qb.AddSearchParam("category", qb.removeIllegalCharacter(searchTxt[0]).Replace("'", "''"), "AND");
                        qb.AddSearchParam("subcategory", qb.removeIllegalCharacter(searchTxt[1]).Replace("'", "''"), "AND");
                    }
                    else
                    {
                        qb.AddSearchParam("category", qb.removeIllegalCharacter(searchTxt[0]).Replace("'", "''"), "AND");
                    }
                }

                string noquery = "";
                if (NotQueryDict.Count > 0)
                {
                    foreach (var item in NotQueryDict.Keys)
                    {
                        var value = NotQueryDict[item];
                        noquery = noquery + qb.AddSearchParamForNotQuery(item, value, "AND") + " AND ";
                    }
                    if (noquery.EndsWith(" AND "))
                    {
                        noquery = noquery.Substring(0, noquery.Length - 5);
                    }
                }

                SearchParams = qb.GetSearchParams();
                if (SearchParams.Length > 0)
                    SearchParams = " WHERE v_sound match '" + SearchParams + "'";
                if (SearchParams.Length > 0 && noquery.Length > 0)
                    SearchParams = SearchParams + " AND " + noquery;
                else if (noquery.Length > 0)
                    SearchParams = "WHERE " + noquery;
            }

                    // Unlike FillBy, no filters are appended after this point, so SearchParams
                    // holds only the search terms.
                    bIsValidquery = SearchParams.Trim().Length > 0;


            string query = "";
            // The two base conditions are opposites: one keeps sounds outside every import named
            // CloudPack-..., the other keeps only sounds inside such imports. SQLite's LIKE
            // ignores case for ASCII letters, so cloudpack-x matches too.
            string strimportFileIdReords = "[id] not in (select idSound from imports_sound where idImport in (select idImport from imports where ImportName like('CloudPack-%')))";
            string strCloudFileIdReords = "[id] in (select idSound from imports_sound where idImport in (select idImport from imports where ImportName like('CloudPack-%')))";

            // With tree import ids, the default pool is the non-cloud rows ordered by id and
            // narrowed to those imports; with isOnlyCloud the pool is simply those imports,
            // whether cloud or not.
            if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {
                if (!isOnlyCloud) {
                    strimportFileIdReords = "select * from (select * from sound where " + strimportFileIdReords + " order by [id] asc ) where id in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                } else {
                    strimportFileIdReords = "select * from sound where id in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                }
            } else {
                // Without tree import ids, the pool is either every non-cloud row ordered by id or
                // every cloud row.
                if (!isOnlyCloud) {
                    strimportFileIdReords = "select * from sound where " + strimportFileIdReords +" order by [id] asc ";
                } else {
                    strimportFileIdReords = "select * from sound where " + strCloudFileIdReords;
                }
            }

            query = "SELECT id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode FROM " ;

            // With no search terms, the whole pool is returned up to the limit. In full-text mode,
            // only pool rows whose id is a rowid matched in v_sound are kept. Otherwise
            // SearchParams follows the pool's closing parenthesis and filters the pool rows
            // directly.
            if (!bIsValidquery) {
                query += "(" + strimportFileIdReords + ") " + limitStr;
            } else {
                if (WindowMain.settings.IsEnableFullTextSearch)
                {
                    query += "(" + strimportFileIdReords + ") where [id] in (select [rowid] from v_sound " + SearchParams + ") " + limitStr;
                }
                else
                    query += "(" + strimportFileIdReords + ") " + SearchParams + limitStr;
            }

            global::System.Data.SQLite.SQLiteCommand readerCommand = new global::System.Data.SQLite.SQLiteCommand();
            readerCommand.Connection = this.Connection;
            readerCommand.CommandText = query;
            readerCommand.CommandType = global::System.Data.CommandType.Text;
            if ((this.ClearBeforeFill == true))
            {
                dataTable.Rows.Clear();
            }

            using (global::System.Data.SQLite.SQLiteDataReader reader = readerCommand.ExecuteReader())
            {
                dataTable.Load(reader);
            }
            if (!bIsValidquery)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Builds queries the same way as FillBy, with these differences: the category search comes
        /// from cat_subcat and is added without lowercasing or strict mode, and the import-tree,
        /// group, index and recent-import filters are absent. It sets _countCommand, and it returns
        /// 1 when search terms were present and 0 otherwise.
        /// </summary>
        public virtual int FillByForMasterDB(ElveZoData.soundDataTable dataTable, string field1, string val1, string field2, string val2, string field3, string val3, string field4, string val4, string cat_subcat, int limit, string sortColName = "", Xceed.Wpf.DataGrid.SortDirection sortDirection = Xceed.Wpf.DataGrid.SortDirection.None)
        {
            string limitStr = " LIMIT " + limit;
            if (limit == -1)
            {
                limitStr = "";
            }

            if (WindowMain.settings.bThesaurus && (field1 != "" && field1 != null) && (field2 != "" && field2 != null) && field1 == field2 && (val1 != "" && val1 != null) && (val2 != "" && val2 != null))
            {  // category AND category
                val1 = val2.Replace(") (", ")AND(");
                field2 = "";
            }

            string SearchParams = "";
            bool bIsValidquery = false;

            if (!WindowMain.settings.IsEnableFullTextSearch) {
                SqlBuilder sb = new SqlBuilder();
                if (field1 != "" || field1 == null)
                    sb.AddSearchParam(field1.Replace("'", "''"), val1.Replace("'", "''"), "AND");
                if (field2 != "" || field2 == null)
                    sb.AddSearchParam(field2.Replace("'", "''"), val2.Replace("'", "''"), "AND");
                if (field3 != "" || field3 == null)
                    sb.AddSearchParam(field3.Replace("'", "''"), val3.Replace("'", "''"), "AND");
                if (field4 != "" || field4 == null)
                    sb.AddSearchParam(field4.Replace("'", "''"), val4.Replace("'", "''"), "AND");
                // cat_subcat uses the same ":::" format as the main window's category search:
                // "Rain:::Heavy" adds category Rain and subcategory Heavy.
                if (cat_subcat != "") {
                    var searchTxt = Array.ConvertAll(cat_subcat.Split(new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries), s => s.Replace("'", "''"));
                    if (searchTxt.Length > 1) {
                        sb.AddSearchParam("category", searchTxt[0], "AND");
                        sb.AddSearchParam("subcategory", searchTxt[1], "AND");
                    }
                    else {
                        sb.AddSearchParam("category", searchTxt[0], "AND");
                    }
                }
                SearchParams = sb.GetSearchParams();
            }
            else
            {
                Dictionary<string, string> NotQueryDict = new Dictionary<string, string>();
                QueryBuilder qb = new QueryBuilder();
                val1 = qb.removeIllegalCharacter(val1);
                val2 = qb.removeIllegalCharacter(val2);
                val3 = qb.removeIllegalCharacter(val3);
                val4 = qb.removeIllegalCharacter(val4);

                string f1 = field1.Replace("'", "''").Trim().ToLower();
                string v1 = val1.Replace("'", "''").Trim();

                string f2 = field2.Replace("'", "''").Trim().ToLower();
                string v2 = val2.Replace("'", "''").Trim();

                string f3 = field3.Replace("'", "''").Trim().ToLower();
                string v3 = val3.Replace("'", "''").Trim();

                string f4 = field4.Replace("'", "''").Trim().ToLower();
                string v4 = val4.Replace("'", "''").Trim();

                if (QueryBuilder.IsOnlyNotQuery(v1))
                {
                    NotQueryDict.Add(f1, v1);
                }
                else
                    qb.AddSearchParam(f1, v1, "AND");
                if (QueryBuilder.IsOnlyNotQuery(v2))
                {
                    NotQueryDict.Add(f2, v2);
                }
                else
                    qb.AddSearchParam(f2, v2, "AND");
                if (QueryBuilder.IsOnlyNotQuery(v3))
                {
                    NotQueryDict.Add(f3, v3);
                }
                else
                    qb.AddSearchParam(f3, v3, "AND");
                if (QueryBuilder.IsOnlyNotQuery(v4))
                {
                    NotQueryDict.Add(f4, v4);
                }
                else
                    qb.AddSearchParam(f4, v4, "AND");

                if (cat_subcat != "")
                {
                    var searchTxt = Array.ConvertAll(cat_subcat.Split(new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries), s => s.Replace("'", "''"));
                    if (searchTxt.Length > 1)
                    {
                        qb.AddSearchParam("category", searchTxt[0], "AND");
                        qb.AddSearchParam("subcategory", searchTxt[1], "AND");
                    }
                    else
                    {
                        qb.AddSearchParam("category", searchTxt[0], "AND");
                    }
                }

                string noquery = "";
                if (NotQueryDict.Count > 0)
                {
                    foreach (var item in NotQueryDict.Keys)
                    {
                        var value = NotQueryDict[item];
                        noquery = noquery + qb.AddSearchParamForNotQuery(item, value, "AND") + " AND ";
                    }
                    if (noquery.EndsWith(" AND "))
                    {
                        noquery = noquery.Substring(0, noquery.Length - 5);
                    }
                }
                SearchParams = qb.GetSearchParams();
                if (SearchParams.Length > 0)
                    SearchParams = " WHERE v_sound match '" + SearchParams + "'";
                if (SearchParams.Length > 0 && noquery.Length > 0)
                    SearchParams = SearchParams + " AND " + noquery;
                else if (noquery.Length > 0)
                    SearchParams = "WHERE " + noquery;
            }

            bIsValidquery = SearchParams.Trim().Length > 0;
            bool NoWhere = SearchParams == "" ? true : false;

            #region new query selection
            string SearchOrder = "";
            if (sortColName != "")
            {
                SearchOrder = " Order by " + QuoteIdentifier(sortColName);
                if (sortDirection == Xceed.Wpf.DataGrid.SortDirection.Ascending)
                {
                    SearchOrder += " ASC";
                }
                else if (sortDirection == Xceed.Wpf.DataGrid.SortDirection.Descending)
                {
                    SearchOrder += " DESC";

                }
            }
            if (val1.Length <= 1 && val2.Length <= 1 && val3.Length <= 1 && val4.Length <= 1 && WindowMain.self.GetCurrentDBSize() > 1024) SearchOrder = ""; //in case of large Db removeing the Search Order by sorting option.

            string query = "";

            string disabledimportFileIdReords = "";
            string strGroupNames = "";
            disabledimportFileIdReords = WindowMain.self.dbc.ReturnDisabledimportFileIdReords();
            strGroupNames = WindowMain.self.dbc.ReturnDisabledGroupNames();
            if (!WindowMain.settings.ShowExtraSplitChannels)
            {
                SearchParams += (SearchParams.Length == 0 ? " WHERE (lower(filename) not like '%.r.%' and lower(filename) not like '%.c.%' and lower(filename) not like '%.lfe.%' and lower(filename) not like '%.ls.%' and lower(filename) not like '%.rs.%')" : " AND (lower(filename) not like '%.r.%' and lower(filename) not like '%.c.%' and lower(filename) not like '%.lfe.%' and lower(filename) not like '%.ls.%' and lower(filename) not like '%.rs.%')");
            }
            if (strGroupNames != "")
            {
                SearchParams += (SearchParams.Length == 0 ? " WHERE (ifnull([group], '')) not in (" + strGroupNames + ")" : " AND (ifnull([group], '')) not in (" + strGroupNames + ")");
            }
            // Path without search terms: the dimmed-import exclusion, the library lists, the
            // folder and the id list, with the id list replacing all earlier text.
            if (bIsValidquery == false)
            {
                if (disabledimportFileIdReords != "")
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [id] not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1))" : " AND [id] not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1))");
                }
                if (WindowMain.settings.fileNamesToShow_LIB.Length > 0 && WindowMain.settings.foldersToShow_LIB.Length > 0)
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")" : " AND [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")");
                }
                if (!string.IsNullOrEmpty(WindowMain.self.strShowFolderContent))
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'" : " AND [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'");
                }
                if (!string.IsNullOrEmpty(WindowMain.self.resultedIdsGlobal))
                {
                    string nIds = WindowMain.self.resultedIdsGlobal.Substring(0, WindowMain.self.resultedIdsGlobal.Length-1);
                    SearchParams = " where id in (" + nIds + ")";
                }
            }
            // With search terms, the dimmed-import exclusion becomes an inner select over sound,
            // and SearchParams is applied to v_sound.
            if (bIsValidquery == true)
            {
                string strimportFileIdReords = "";
                if (disabledimportFileIdReords != "")
                {
                    strimportFileIdReords = "select * from sound where id not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1)) ";
                }

                if (WindowMain.settings.fileNamesToShow_LIB.Length > 0 && WindowMain.settings.foldersToShow_LIB.Length > 0)
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")" : " AND [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")");
                }
                if (!string.IsNullOrEmpty(WindowMain.self.strShowFolderContent))
                {
                    SearchParams += (SearchParams.Length == 0 ? " WHERE [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'" : " AND [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'");
                }

                if (!string.IsNullOrEmpty(WindowMain.self.resultedIdsGlobal))
                {
                    string nIds = WindowMain.self.resultedIdsGlobal.Substring(0, WindowMain.self.resultedIdsGlobal.Length-1);
                    SearchParams = " where rowid in (" + nIds + ")";
                }

                // The same two shapes as in FillBy: rows straight from v_sound with rowid as id,
                // or rows from the inner select filtered by the rowids that v_sound returns.
                if (strimportFileIdReords.Length == 0)
                {
                    query = "SELECT rowid as id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM v_sound nolock " + SearchParams + SearchOrder + limitStr;
                    this._countCommand = @"SELECT COUNT(*) FROM v_sound nolock " + SearchParams;
                }
                else
                {
                    query = "SELECT id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM (" + strimportFileIdReords + ") where id in (select rowid from v_sound nolock " + SearchParams + ")" + SearchOrder + limitStr;

                    this._countCommand = @"SELECT COUNT(*) FROM (" + strimportFileIdReords + ") where id in (select rowid from v_sound nolock " + SearchParams + ")";
                }
            }
            else
            {
                if (!NoWhere)
                    this._countCommand = @"SELECT COUNT(*) FROM sound nolock " + SearchParams;
                else
                    this._countCommand = @"SELECT COUNT(*) FROM sound nolock";
                query = "SELECT id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock " + SearchParams + SearchOrder + limitStr;
            }
            #endregion
          
            global::System.Data.SQLite.SQLiteCommand readerCommand = new global::System.Data.SQLite.SQLiteCommand();
            readerCommand.Connection = this.Connection;
            readerCommand.CommandText = query;
            readerCommand.CommandType = global::System.Data.CommandType.Text;
            if ((this.ClearBeforeFill == true))
            {
                dataTable.Rows.Clear();
            }

            using (global::System.Data.SQLite.SQLiteDataReader reader = readerCommand.ExecuteReader())
            {
                
                dataTable.Load(reader);
            }
            if (!bIsValidquery)
            {
                return 0;
            }
            else
            {
                return 1;
            }
            
        }

        /// <summary>
        /// Builds, without running it, a select over sound from up to four field/value pairs plus
        /// the same filters as FillBy's path without search terms, and stores the matching
        /// COUNT(id) query in _countCommand. It always uses SqlBuilder whatever the full-text
        /// setting, adds no category search and no ORDER BY, and appends the limit as FillBy does.
        /// </summary>
        public virtual string CreateQuery(string field1, string val1, string field2, string val2, string field3, string val3, string field4, string val4, int limit, bool hideRecordsGT1, int importCount,List<string> importIds_Tree_Show, List<string> groupname_toShow)
        {

            string limitStr = " LIMIT " + limit;
            if (limit == -1)
            {
                limitStr = "";
            }

            if (WindowMain.settings.bThesaurus && (field1 != "" && field1 != null) && (field2 != "" && field2 != null) && field1 == field2 && (val1 != "" && val1 != null) && (val2 != "" && val2 != null))
            {  // category AND category
                val1 = val2.Replace(") (", ")AND(");
                field2 = "";
            }

            SqlBuilder sb = new SqlBuilder();
            if (field1 != "" || field1 == null)
                sb.AddSearchParam(field1.Replace("'", "''"), val1.Replace("'", "''"), "AND");
            if (field2 != "" || field2 == null)
                sb.AddSearchParam(field2.Replace("'", "''"), val2.Replace("'", "''"), "AND");
            if (field3 != "" || field3 == null)
                sb.AddSearchParam(field3.Replace("'", "''"), val3.Replace("'", "''"), "AND");
            if (field4 != "" || field4 == null)
                sb.AddSearchParam(field4.Replace("'", "''"), val4.Replace("'", "''"), "AND");
            string SearchParams = sb.GetSearchParams();


            string disabledimportFileIdReords = "";
            string strGroupNames = "";

            disabledimportFileIdReords = WindowMain.self.dbc.ReturnDisabledimportFileIdReords();
            strGroupNames = WindowMain.self.dbc.ReturnDisabledGroupNames();

            if (!WindowMain.settings.ShowExtraSplitChannels)
            {
                SearchParams += (SearchParams.Length == 0 ? " WHERE (lower(filename) not like '%.r.%' and lower(filename) not like '%.c.%'\r\n                    and lower(filename) not like '%.lfe.%'\r\n                    and lower(filename) not like '%.ls.%'\r\n                    and lower(filename) not like '%.rs.%')" : " AND (lower(filename) not like '%.r.%' and lower(filename) not like '%.c.%'\r\n                    and lower(filename) not like '%.lfe.%'\r\n                    and lower(filename) not like '%.ls.%'\r\n                    and lower(filename) not like '%.rs.%')");
            }
            if (strGroupNames != "")
            {
                SearchParams += (SearchParams.Length == 0 ? " WHERE (ifnull([group], '')) not in (" + strGroupNames + ")" : " AND (ifnull([group], '')) not in (" + strGroupNames + ")");
            }

            // Unlike FillBy, the disabled-import text is pasted in directly as the list of import
            // ids, so here it must be a comma-separated id list.
            if (disabledimportFileIdReords != "")
            {
                SearchParams += (SearchParams.Length == 0 ? " WHERE [id] not in (select idSound from imports_sound where idImport IN (" + disabledimportFileIdReords + "))" : " AND [id] not in (select idSound from imports_sound where idImport IN (" + disabledimportFileIdReords + "))");
            }
            // Same parenthesis pairing as in FillBy: with both lists, the import clause opens "("
            // and the group clause closes it after OR.
            if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {
                if (SearchParams.Length == 0) {
                    if (groupname_toShow != null && groupname_toShow.Count > 0) {
                        SearchParams = " WHERE ([id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                    }
                    else {
                        SearchParams = " WHERE [id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                    }

                }
                else {
                    if (groupname_toShow != null && groupname_toShow.Count > 0) {
                        SearchParams += " AND ([id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                    }
                    else {
                        SearchParams += " AND [id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                    }
                }  
            }
            if (groupname_toShow != null && groupname_toShow.Count > 0) {
                if (SearchParams.Length == 0) {
                    SearchParams = " WHERE (ifnull([group], '')) in (" + QuotedList(groupname_toShow) + ")";
                }
                else {
                    if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {
                        SearchParams += " OR (ifnull([group], '')) in (" + QuotedList(groupname_toShow) + "))";
                    }
                    else {
                        SearchParams += " AND (ifnull([group], '')) in (" + QuotedList(groupname_toShow) + ")";
                    }

                }
            }

            if (WindowMain.settings.fileNamesToShow_LIB.Length > 0 && WindowMain.settings.foldersToShow_LIB.Length > 0)
            {
                SearchParams += (SearchParams.Length == 0 ? " WHERE [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")" : " AND [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")");
            }
            if (!string.IsNullOrEmpty(WindowMain.self.strShowFolderContent))
            {
                SearchParams += (SearchParams.Length == 0 ? " WHERE [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'" : " AND [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'");
            }
            // Replaces every clause built so far: "4,9,12," becomes " where id in (4,9,12)".
            if (!string.IsNullOrEmpty(WindowMain.self.resultedIdsGlobal))
            {
                string nIds = WindowMain.self.resultedIdsGlobal.Substring(0, WindowMain.self.resultedIdsGlobal.Length-1);
                SearchParams = " where id in (" + nIds + ")";

            }
            if (hideRecordsGT1)
            {
                SearchParams += (SearchParams.Length == 0 ? "  WHERE cast([index] as int) <= 1 " : " AND cast([index] as int) <= 1 ");
            }
            // A positive importCount clears every earlier clause, so the select keeps only the ids
            // above max(id) minus importCount and nothing else.
            if (importCount > 0)
            {
                SearchParams = "";
                SearchParams += (SearchParams.Length == 0 ? " WHERE id>(select max(id)-"+ importCount.ToString()+" from sound nolock) " : " AND id>(select max(id)-" + importCount.ToString() + " from sound nolock)");

            }
            // Counts ids over the same WHERE text as the returned select, without its LIMIT.
            _countCommand = @"SELECT COUNT(id) FROM sound nolock" + SearchParams;


             // The same column list as FillBy's, read directly from sound; running it is left to
             // the caller.
             return "SELECT id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, \r\n" +
                "                         originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, \r\n" +
                "                         track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,\r\n" +
                "                        (select color from groups where groupname=[group]) as colorcode  \r\n" +
                "                         FROM sound nolock " + SearchParams + limitStr;

            
        }
        
        /// <summary>
        /// Wraps a column name in square brackets and doubles any closing bracket, so "track title"
        /// gives [track title] and a]b gives [a]]b]; FillBy and FillByForMasterDB use it for the
        /// sort column.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Turns a list into comma-separated, single-quoted SQL literals with quotes doubled and
        /// null entries as empty strings: Rain, kid's and null give 'Rain','kid''s',''. An empty
        /// list gives ''.
        /// </summary>
        private static string QuotedList(List<string> values)
        {
            return "'" + string.Join("','", values.ConvertAll(v => v == null ? "" : v.Replace("'", "''"))) + "'";
        }

        /// <summary>
        /// Fills a WPF ListBox with the distinct non-empty values of one column of sound, sorted by
        /// that column, then shows the list, selects its first item and gives it focus. Because it
        /// works on WPF controls, it must run on the thread that owns lst.
        /// </summary>
        public void GetUnique(string @field, System.Windows.Controls.ListBox lst)
        {
            string fld = @field.ToLower();
            // Field names that are empty, "all", or a combination of columns joined with + are not
            // single columns, so nothing is queried and lst is left as it was; ToLower makes this
            // matching case-insensitive.
            switch (fld)
            {
                case "":
                    return;
                case "all":
                    return;
                case "description+filename":
                    return;
                case "desc+fname+folder":
                    return;
                case "desc+fname+category":
                    return;
                case "desc+fname+directory":
                    return;
                case "filename+folder":
                    return;
            }
            // Spaces become underscores and any closing bracket is doubled before bracketing, so
            // "Track Title" becomes [Track_Title]. The original letter case is kept, since SQLite
            // matches column names without regard to case.
            @field = @field.Replace(" ", "_");
            string column = "[" + @field.Replace("]", "]]") + "]";
            // The list is emptied only after the early returns, so a skipped field leaves the old
            // items in place.
            lst.Items.Clear();
            using (global::System.Data.SQLite.SQLiteCommand command = new global::System.Data.SQLite.SQLiteCommand())
            {

                command.Connection = this.Connection;
                // The connection is opened here unless it is already open. It is not closed again,
                // so the connection stays open after this method.
                if ((command.Connection.State & global::System.Data.ConnectionState.Open) != global::System.Data.ConnectionState.Open)
                    command.Connection.Open();
                command.CommandText = "SELECT DISTINCT " + column + " FROM sound ORDER BY " + column;
                command.CommandType = global::System.Data.CommandType.Text;
                using (global::System.Data.SQLite.SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL is read as DBNull, whose text is empty, so both NULL and empty
                        // values are left out.
                        string val = reader[0].ToString();
                        if (val.Length > 0)
                        {
                            lst.Items.Add(val.ToString());
                        }
                    }
                }
            }
            lst.Visibility = System.Windows.Visibility.Visible;
            // Selects the first value only when the query returned at least one.
            if (lst.Items.Count > 0)
            {
                lst.SelectedIndex = 0;
            }
            lst.Focus();
        }
        
        public virtual int FillByFolder(ElveZoData.soundDataTable dataTable, string folder, int hide_me, int limit) {
            string limitStr = " LIMIT " + limit;
            if (limit == -1) {
                limitStr = "";
            }
            SqlBuilder sb = new SqlBuilder();
            // hide_me 0 or 1 adds SqlBuilder's hide_me condition; any other value, such as -1,
            // adds nothing to the builder.
            if (hide_me == 0 || hide_me == 1) {
                sb.AddHideMeParam(hide_me);
            }
            string query = "SELECT * FROM sound";
            string SearchParams = sb.GetSearchParams();
            // SqlBuilder's text is used as the WHERE clause, so the folder test is joined to it
            // with AND; when the builder returns empty text, the folder test starts the WHERE
            // itself.
            if (SearchParams.Length > 0) {
                query += SearchParams + " AND folder = @folder" + limitStr + ";";
            }
            else {
                query += " WHERE folder = @folder" + limitStr + ";";
            }

            global::System.Data.SQLite.SQLiteCommand command = new global::System.Data.SQLite.SQLiteCommand();
            command.Connection = this.Connection;
            command.CommandText = query;
            // The folder is bound as a parameter, so its quotes need no escaping.
            command.Parameters.AddWithValue("@folder", folder);
            // The adapter keeps this command as its select command afterwards; Fill, GetData and
            // the other prepared-command methods set their own before use.
            this.Adapter.SelectCommand = command;
            if ((this.ClearBeforeFill == true)) {
                dataTable.Clear();
            }
            int returnValue = this.Adapter.Fill(dataTable);

            return returnValue;
        }

        /// <summary>
        /// Runs prepared command 1 with both LIKE patterns and returns a new table. If either
        /// argument is null, ArgumentNullException is thrown before the query runs. ClearBeforeFill
        /// plays no part.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Select, false)]
        public virtual ElveZoData.soundDataTable GetDataBy(string filename, string description) {
            this.Adapter.SelectCommand = this.CommandCollection[1];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("filename");
            }
            else {
                ((global::System.Data.SQLite.SQLiteParameter)(this.Adapter.SelectCommand.Parameters[0])).Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("description");
            }
            else {
                ((global::System.Data.SQLite.SQLiteParameter)(this.Adapter.SelectCommand.Parameters[1])).Value = ((string)(description));
            }
            ElveZoData.soundDataTable dataTable = new ElveZoData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        /// <summary>
        /// Runs prepared command 2 into the caller's table, clearing it first when ClearBeforeFill
        /// is set, and returns the adapter's count of rows added or refreshed. A null pattern
        /// throws ArgumentNullException before the query runs. A limit of -1 returns every match,
        /// because SQLite treats a negative LIMIT as no limit.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, false)]
        public virtual int FillByLimit(ElveZoData.soundDataTable dataTable, string filename, string description, int limit) {
            this.Adapter.SelectCommand = this.CommandCollection[2];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("filename");
            }
            else {
                ((global::System.Data.SQLite.SQLiteParameter)(this.Adapter.SelectCommand.Parameters[0])).Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("description");
            }
            else {
                ((global::System.Data.SQLite.SQLiteParameter)(this.Adapter.SelectCommand.Parameters[1])).Value = ((string)(description));
            }
            ((global::System.Data.SQLite.SQLiteParameter)(this.Adapter.SelectCommand.Parameters[2])).Value = ((int)(limit));
            if ((this.ClearBeforeFill == true)) {
                dataTable.Clear();
            }
            int returnValue = this.Adapter.Fill(dataTable);
            return returnValue;
        }
        
        /// <summary>
        /// The same bound query as FillByLimit, returned in a new table, so ClearBeforeFill has no
        /// effect.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Select, false)]
        public virtual ElveZoData.soundDataTable GetDataByLimit(string filename, string description, int limit) {
            this.Adapter.SelectCommand = this.CommandCollection[2];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("filename");
            }
            else {
                ((global::System.Data.SQLite.SQLiteParameter)(this.Adapter.SelectCommand.Parameters[0])).Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("description");
            }
            else {
                ((global::System.Data.SQLite.SQLiteParameter)(this.Adapter.SelectCommand.Parameters[1])).Value = ((string)(description));
            }
            ((global::System.Data.SQLite.SQLiteParameter)(this.Adapter.SelectCommand.Parameters[2])).Value = ((int)(limit));
            ElveZoData.soundDataTable dataTable = new ElveZoData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }

        /// <summary>
        /// Inserts one row with folder, filename, description and sample_rate through prepared
        /// command 3 and returns ExecuteNonQuery's affected-row count, which is 1 for a successful
        /// insert. Any null text argument throws ArgumentNullException before the database is
        /// touched.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Insert, false)]
        public virtual int InsertQuery(string folder, string filename, string description, long sample_rate) {
            global::System.Data.SQLite.SQLiteCommand command = this.CommandCollection[3];
            if ((folder == null)) {
                throw new global::System.ArgumentNullException("folder");
            }
            else {
                ((global::System.Data.SQLite.SQLiteParameter)(command.Parameters[0])).Value = ((string)(folder));
            }
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("filename");
            }
            else {
                ((global::System.Data.SQLite.SQLiteParameter)(command.Parameters[1])).Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("description");
            }
            else {
                ((global::System.Data.SQLite.SQLiteParameter)(command.Parameters[2])).Value = ((string)(description));
            }
            ((global::System.Data.SQLite.SQLiteParameter)(command.Parameters[3])).Value = ((long)(sample_rate));
            // The state is saved so that the finally block closes the connection only if this
            // method opened it; a connection the caller already had open stays open.
            global::System.Data.ConnectionState previousConnectionState = command.Connection.State;
            if (((command.Connection.State & global::System.Data.ConnectionState.Open) 
                        != global::System.Data.ConnectionState.Open)) {
                command.Connection.Open();
            }
            int returnValue;
            try {
                returnValue = command.ExecuteNonQuery();
            }
            finally {
                // Runs even when the insert throws, so a connection opened here is not left open.
                if ((previousConnectionState == global::System.Data.ConnectionState.Closed)) {
                    command.Connection.Close();
                }
            }
            return returnValue;
        }
    }
}

#pragma warning restore 1591
