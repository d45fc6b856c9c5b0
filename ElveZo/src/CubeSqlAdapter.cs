/*
 * Adapts a CubeSQL connection to ADO.NET's DbDataAdapter. Fill runs a select through the native
 * CubeSQL cursor calls and copies every column name and cell into a DataTable as text. FillBy
 * builds the sound-library query from search fields, application settings and state held on the
 * main window, stores a matching count query, then hands the select to Fill. Update sends rows
 * back as generated INSERT, DELETE or UPDATE statements, and which one it uses depends on which
 * single command is set. SelectCommand, CountCommand and the connection share state: each setter
 * overwrites the stored command text that GetTableName later parses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using static ElveZo.CubeSQL;
namespace ElveZo {
    /// <summary>
    /// Keeps its own select command and connection fields instead of the base class ones, so the
    /// base DbDataAdapter Fill and Update overloads never see them.
    /// </summary>
    class CubeSqlAdapter : DbDataAdapter {
        /// <summary>
        /// Text that GetTableName parses; it is replaced by whichever of SelectCommand or
        /// CountCommand was set last.
        /// </summary>
        private string _strcommand;
        /// <summary>
        /// Connection whose SqlDB handle every native call uses; Fill returns -1 while it is null,
        /// closed or has a SqlDB of -1.
        /// </summary>
        private CubeSqlConnection _connection;
        /// <summary>
        /// Only the connection-string constructor sets this; nothing else reads it.
        /// </summary>
        private string _connectionstring;
        /// <summary>
        /// Backing field for the SelectCommand property that hides the base one.
        /// </summary>
        private CubeSqlCommand _selectcommand;
        /// <summary>
        /// COUNT(*) query that FillBy builds with the same filter as its select, so a caller can
        /// read the total without the LIMIT.
        /// </summary>
        private string _countCommand;

        /// <summary>
        /// Leaves every field null, so Fill returns -1 until a connection is supplied through
        /// setConnection or SelectCommand.
        /// </summary>
        public CubeSqlAdapter() { }

        /// <summary>
        /// The cast throws InvalidCastException for any connection that is not a CubeSqlConnection,
        /// and SelectCommand is left untouched, so the two can point at different connections
        /// afterwards.
        /// </summary>
        public void setConnection(DbConnection con) {
           
            _connection = (CubeSqlConnection)con;
        }


        /// <summary>
        /// Goes through the SelectCommand setter, which already takes the connection and text from
        /// the command.
        /// </summary>
        public CubeSqlAdapter(CubeSqlCommand cubeSqlCommand) {
            SelectCommand = cubeSqlCommand;
            _connection = (CubeSqlConnection)SelectCommand.Connection;
            _strcommand = SelectCommand.CommandText;
        }

        /// <summary>
        /// Uses the given connection as is; Fill returns -1 while that connection is Closed, so the
        /// caller has to open it first.
        /// </summary>
        public CubeSqlAdapter(string command, CubeSqlConnection connection) {
            _strcommand = command;
            _connection = connection;
            SelectCommand = new CubeSqlCommand(command, connection);
        }

        /// <summary>
        /// Creates a new connection from the string but does not open it, so the caller has to open
        /// it before Fill returns rows.
        /// </summary>
        public CubeSqlAdapter(string command, string connectionstring) {
            _strcommand = command;
            _connectionstring = connectionstring;
            _connection = new CubeSqlConnection(connectionstring);
            SelectCommand = new CubeSqlCommand(command, _connection);
        }

        /// <summary>
        /// Hides DbDataAdapter.SelectCommand with new. The setter reads the connection and text
        /// from the command, so a null value throws NullReferenceException, and every assignment
        /// also changes the table that GetTableName finds.
        /// </summary>
        public new CubeSqlCommand SelectCommand {
            get {
                return _selectcommand;
            }
            set {
                _selectcommand = value;
                _connection = (CubeSqlConnection)_selectcommand.Connection;
                _strcommand = _selectcommand.CommandText;
            }
        }

        /// <summary>
        /// Setting this also overwrites the text GetTableName parses. FillBy writes the backing
        /// field directly, so building a count query there leaves that text alone.
        /// </summary>
        public string CountCommand {
            get {
                return _countCommand;
            }

            set {
                _countCommand = value;
                _strcommand = _countCommand;
            }
        }

        /// <summary>
        /// Runs SelectCommand's text, adds one column per result column and one row per result row
        /// to dataTable, and returns the table's total row count. That count includes rows already
        /// in the table. The method returns -1 before querying on a missing connection or table, a
        /// closed connection, a SqlDB of -1, a nonzero server state, or a failed Select.
        /// </summary>
        public int Fill(ref DataTable dataTable) {
            if (_connection == null
                || dataTable == null
                || _connection.State == ConnectionState.Closed
                || _connection.SqlDB == -1) {
                return -1;
            }

            // Filled only in the catch block, with the server's last error text.
            string strErrorMsg = "";
            // A nonzero _serverState on the connection stops the call before anything is sent.
            if (_connection._serverState != 0) {
                return -1;
            }
 
            try {
                int i, iBuffer, n, m, k;
                string buffer;

                if (SelectCommand.CommandText.ToUpper().StartsWith("SHOW")) {
                    // iBuffer is a cursor handle; a negative value means the query failed, and
                    // checkState runs on the connection before -1 is returned.
                    iBuffer = CubeSQL.Select(_connection.SqlDB, SelectCommand.CommandText);
                    if (iBuffer < 0) {
                        _connection.checkState();
                        return -1;
                    }
                    // n is the column count and m the row count of the cursor; both are used as
                    // 1-based upper bounds below.
                    n = CubeSQL.CursorNumColumns(_connection.SqlDB, iBuffer);
                    m = CubeSQL.CursorNumRows(_connection.SqlDB, iBuffer);
                    // Row 0 of CursorField addresses the header, so each pass takes the name of
                    // column i. For example, n = 3 adds three DataColumns named after the three
                    // result columns.
                    for (i = 1; i <= n; i++) {
                        buffer = Marshal.PtrToStringAnsi(CubeSQL.CursorField(_connection.SqlDB, iBuffer, 0, i, 0));
                        dataTable.Columns.Add(new DataColumn(buffer));
                    }
                    // Rows run from 1 to m. Each cell is read as a C string, and a null pointer
                    // stays null in the value array instead of becoming an empty string.
                    for (k = 1; k <= m; k++) {
                        string[] buffer2 = new string[n];
                        for (i = 1; i <= n; i++) {
                            var cstring = CubeSQL.CursorCstring(_connection.SqlDB, iBuffer, k, i);
                            buffer2[i - 1] = cstring == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_connection.SqlDB, iBuffer, k, i));
                        }

                        // LoadDataRow with true marks the loaded rows as Unchanged. A table
                        // without a primary key gets each result as a new row.
                        dataTable.LoadDataRow(buffer2, true);
                    }
                    // Releases the native cursor once all rows are copied.
                    CubeSQL.CursorFree(_connection.SqlDB, iBuffer);
                } else if (SelectCommand.CommandText.ToUpper().StartsWith("PRAGMA")) {
                    iBuffer = CubeSQL.Select(_connection.SqlDB, SelectCommand.CommandText);
                    if (iBuffer < 0) {
                        _connection.checkState();
                        return -1;
                    }
                    n = CubeSQL.CursorNumColumns(_connection.SqlDB, iBuffer);
                    m = CubeSQL.CursorNumRows(_connection.SqlDB, iBuffer);
                    for (i = 1; i <= n; i++) {
                        buffer = Marshal.PtrToStringAnsi(CubeSQL.CursorField(_connection.SqlDB, iBuffer, 0, i, 0));
                        dataTable.Columns.Add(new DataColumn(buffer));
                    }
                    for (k = 1; k <= m; k++) {
                        string[] buffer2 = new string[n];
                        for (i = 1; i <= n; i++) {
                            var cstring = CubeSQL.CursorCstring(_connection.SqlDB, iBuffer, k, i);
                            buffer2[i - 1] = cstring == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_connection.SqlDB, iBuffer, k, i));
                        }

                        dataTable.LoadDataRow(buffer2, true);
                    }
                    CubeSQL.CursorFree(_connection.SqlDB, iBuffer);

                } else if (_connection.State == ConnectionState.Closed) {
                    _connection.Open();

                    iBuffer = CubeSQL.Select(_connection.SqlDB, SelectCommand.CommandText);
					if (iBuffer < 0) {
                        _connection.checkState();
                        return -1;
                    }
                    n = CubeSQL.CursorNumColumns(_connection.SqlDB, iBuffer);
                    m = CubeSQL.CursorNumRows(_connection.SqlDB, iBuffer);
                    for (i = 1; i <= n; i++) {
                        buffer = Marshal.PtrToStringAnsi(CubeSQL.CursorField(_connection.SqlDB, iBuffer, 0, i, 0));
						dataTable.Columns.Add(new DataColumn(buffer));
                    }
                    for (k = 1; k <= m; k++) {
                        string[] buffer2 = new string[n];
                        for (i = 1; i <= n; i++) {
                            var cstring = CubeSQL.CursorCstring(_connection.SqlDB, iBuffer, k, i);
                            buffer2[i - 1] = cstring == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_connection.SqlDB, iBuffer, k, i));
                        }

                        dataTable.LoadDataRow(buffer2, true);
                    }
                    CubeSQL.CursorFree(_connection.SqlDB, iBuffer);
                    _connection.Close();
                } else {
                    iBuffer = CubeSQL.Select(_connection.SqlDB, SelectCommand.CommandText);
					if (iBuffer < 0) {
                        _connection.checkState();
                        return -1;
                    }
                    n = CubeSQL.CursorNumColumns(_connection.SqlDB, iBuffer);
                    m = CubeSQL.CursorNumRows(_connection.SqlDB, iBuffer);
                    for (i = 1; i <= n; i++) {
                        buffer = Marshal.PtrToStringAnsi(CubeSQL.CursorField(_connection.SqlDB, iBuffer, 0, i, 0));
						dataTable.Columns.Add(new DataColumn(buffer));
                    }
                    for (k = 1; k <= m; k++) {
                        string[] buffer2 = new string[n];
                        for (i = 1; i <= n; i++) {
                            var cstring = CubeSQL.CursorCstring(_connection.SqlDB, iBuffer, k, i);
                            buffer2[i - 1] = cstring == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_connection.SqlDB, iBuffer, k, i));
                        }
                        dataTable.LoadDataRow(buffer2, true);
                    }
                    CubeSQL.CursorFree(_connection.SqlDB, iBuffer);
                }

            } catch (Exception ex) {
                Utils.LogWrite(LogEventType.Error, "CubeSQLAdapter.Fill exception: ");
                strErrorMsg = CubeSQL.Utf8PtrToString(CubeSQL.Errmsg(_connection.SqlDB));
                Utils.LogWrite(LogEventType.Error, "Fill: " + strErrorMsg);
            }

            // The result is the total row count of the table after loading.
            return dataTable?.Rows.Count ?? -1;
        }

        /// <summary>
        /// Builds the sound-list query from up to four field/value pairs and the current settings,
        /// stores the count query in _countCommand, sets the select as SelectCommand, clears the
        /// table's rows and returns Fill's result. A limit of -1 leaves out the LIMIT clause, and
        /// sortColName is put into ORDER BY as given.
        /// </summary>
        public int FillBy(ref DataTable dataTable, string field1, string val1, string field2, string val2, string field3, string val3, string field4, string val4, int limit, bool hideRecordsGT1, int importCount, List<string> importIds_Tree_Show, List<string> groupname_toShow,
            string sortColName = "", Xceed.Wpf.DataGrid.SortDirection sortDirection = Xceed.Wpf.DataGrid.SortDirection.None) {
            // For example, limit 500 gives " LIMIT 500" and limit -1 gives an empty string.
            string strlimit = " LIMIT " + limit.ToString();
            if (limit == -1)
                strlimit = "";

            // With the thesaurus setting on, two filled pairs on the same column become one
            // search. val1 takes val2's text with ") (" turned into ")AND(", and field2 is cleared
            // so the second pair is skipped. For example, val2 "(a b) (c)" becomes "(a b)AND(c)".
            if (WindowMain.settings.bThesaurus) {
                if (field1 != "" && field1 != null && field2 != "" && field2 != null) {
                    if (field1 == field2) {
                        if (val1 != "" && val1 != null && val2 != "" && val2 != null) {

                            val1 = val2.Replace(") (", ")AND(");
                            field2 = "";
                        }
                    }
                }
            }
            // Collects the WHERE clause. Each later filter adds " WHERE " when it is still empty
            // and " AND " otherwise.
            string searchParamwithAnd = "";
            bool IsSearch = false;


            // Without full-text search, SqlBuilder gathers the pairs and GetSearchParams turns
            // them into the clause. Quotes are doubled in every value and in the names of the
            // first two fields, and a set field needs a non-null value, because Replace is called
            // on it.
            if (!WindowMain.settings.IsEnableFullTextSearch) {
                SqlBuilder sqlquery = new SqlBuilder();
                if (field1 != "" && field1 != null) {
                    sqlquery.AddSearchParam(field1.Replace("'", "''"), val1.Replace("'", "''"));
                }

                if (field2 != "" && field2 != null) {
                    sqlquery.AddSearchParam(field2.Replace("'", "''"), val2.Replace("'", "''"));
                }

                if (field3 != "" && field3 != null) {
                    sqlquery.AddSearchParam(field3, val3.Replace("'", "''"));
                }

                if (field4 != "" && field4 != null) {
                    sqlquery.AddSearchParam(field4, val4.Replace("'", "''"));
                }


                // The category filter is text split on ":::", with empty pieces removed.
                // "Drums:::Kick" adds category Drums and subcategory Kick, while "Drums" adds only
                // the category.
                if (WindowMain.self.category_subcategory_search != "") {
                    string[] element = WindowMain.self.category_subcategory_search.Split(new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries);
                    if (element.Length > 1) {
                        sqlquery.AddSearchParam("category", element[0]);
                        sqlquery.AddSearchParam("subcategory", element[1]);

                    } else {
                        sqlquery.AddSearchParam("category", element[0]);

                    }


                }

                searchParamwithAnd = sqlquery.GetSearchParams();
            } else {
                System.Collections.Generic.Dictionary<string, string> colData = new System.Collections.Generic.Dictionary<string, string>();
                QueryBuilder sqlquery = new QueryBuilder();

                val1 = sqlquery.removeIllegalCharacter(val1);
                val2 = sqlquery.removeIllegalCharacter(val2);
                val3 = sqlquery.removeIllegalCharacter(val3);
                val4 = sqlquery.removeIllegalCharacter(val4);

                string field1TextBox1 = field1.Replace("'", "''").Trim().ToLower();
                string field1AllWordTextBox1 = val1.Replace("'", "''").Trim();

                string field2TextBox2 = field2.Replace("'", "''").Trim().ToLower();
                string field2AllWordTextBox2 = val2.Replace("'", "''").Trim();

                string field3TextBox3 = field3.Replace("'", "''").Trim().ToLower();
                string field3AllWordTextBox3 = val3.Replace("'", "''").Trim();

                string coulmn4 = field4.Replace("'", "''").Trim().ToLower();
                string col4val4 = val4.Replace("'", "''").Trim();



                // A value that IsOnlyNotQuery accepts is kept out of the MATCH expression and
                // stored in colData, to be added later as its own condition. Other values go into
                // the MATCH expression.
                if (QueryBuilder.IsOnlyNotQuery(field1AllWordTextBox1)) {

                    // colData is keyed by the lowercased field name, so two only-NOT values on the
                    // same field name make Add throw ArgumentException.
                    colData.Add(field1TextBox1, field1AllWordTextBox1);

                } else {
                    sqlquery.AddSearchParam(field1TextBox1, field1AllWordTextBox1);
                }



                if (QueryBuilder.IsOnlyNotQuery(field2AllWordTextBox2)) {

                    colData.Add(field2TextBox2, field2AllWordTextBox2);

                } else {
                    sqlquery.AddSearchParam(field2TextBox2, field2AllWordTextBox2);
                }


                if (QueryBuilder.IsOnlyNotQuery(field3AllWordTextBox3)) {

                    colData.Add(field3TextBox3, field3AllWordTextBox3);

                } else {
                    sqlquery.AddSearchParam(field3TextBox3, field3AllWordTextBox3);
                }


                if (QueryBuilder.IsOnlyNotQuery(col4val4)) {

                    colData.Add(coulmn4, col4val4);

                } else {
                    sqlquery.AddSearchParam(coulmn4, col4val4);
                }




                // Same category and subcategory split as the non-full-text path, but each piece is
                // also passed through removeIllegalCharacter.
                if (WindowMain.self.category_subcategory_search != "") {
                    string[] element = WindowMain.self.category_subcategory_search.Split(new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries);
                    if (element.Length > 1) {
                        sqlquery.AddSearchParam("category", sqlquery.removeIllegalCharacter(element[0]));
                        sqlquery.AddSearchParam("subcategory", sqlquery.removeIllegalCharacter(element[1]));

                    } else {
                        sqlquery.AddSearchParam("category", sqlquery.removeIllegalCharacter(element[0]));

                    }


                }

                // Each only-NOT pair becomes one condition from AddSearchParamForNotQuery, and the
                // conditions are joined with " AND ". The final five characters, the trailing "
                // AND ", are then cut off, so two entries give "c1 AND c2".
                string tempstrParamwithOr = "";
                if (colData.Count > 0) {

                    foreach (var item in colData.Keys) {
                        var item1 = colData[item].ToString();
                        tempstrParamwithOr = tempstrParamwithOr + sqlquery.AddSearchParamForNotQuery(item, item1) + " AND ";

                    }
                    if (tempstrParamwithOr.EndsWith(" AND "))
                        tempstrParamwithOr = tempstrParamwithOr.Substring(0, tempstrParamwithOr.Length - 5);
                }


                string matchparam = sqlquery.GetSearchParams();

                // For example, a MATCH expression x with one NOT condition c1 gives " WHERE
                // v_sound match 'x' AND c1".
                if (matchparam.Length > 0) {
                    searchParamwithAnd = " WHERE v_sound match '" + matchparam + "'";
                }

                if (searchParamwithAnd.Length > 0 && tempstrParamwithOr.Length > 0)
                    searchParamwithAnd = searchParamwithAnd + " AND " + tempstrParamwithOr;
                else if (tempstrParamwithOr.Length > 0)
                    searchParamwithAnd = "WHERE " + tempstrParamwithOr;

            }


            // Both flags are taken before the settings filters are appended, so those filters
            // never count as a search. IsSearch ignores whitespace, while isDefaultQuery needs an
            // exactly empty string.
            IsSearch = searchParamwithAnd.Trim().Length > 0;
            bool isDefaultQuery = searchParamwithAnd == "";
            string sortString = "";
            // Direction None adds neither ASC nor DESC, so the database's default order for the
            // column applies.
            if (sortColName != "") {
                sortString = " Order by " + sortColName;
                if (sortDirection == Xceed.Wpf.DataGrid.SortDirection.Ascending) {
                    sortString += " ASC";
                } else if (sortDirection == Xceed.Wpf.DataGrid.SortDirection.Descending) {
                    sortString += " DESC";
                }
            }
            //if user is browsing db without doing any search
            //then do not perform sorting, as it is way
            //to time consuming for biger db
            if (val1.Length <= 1 && val2.Length <= 1 && val3.Length <= 1 && val4.Length <= 1) {
                // Sorting is dropped only when all four values are at most one character long and
                // GetCurrentDBSize returns more than 1024; otherwise the requested order is kept.
                if (WindowMain.self.GetCurrentDBSize() > 1024L) {
                    sortString = "";//dont show default sort
                }
            }


            // Column list shared by all three final selects. Empty start, bit_depth, channels,
            // sample_rate and sync_point read as 0, an empty rating reads as 3, and NULL hide_me,
            // timecode and is_edited read as 0. index is cast to int, and colorcode is looked up
            // in groups by the row's group name. Fill creates DataTable columns in this order.
            var commandSQL = "SELECT id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode ";

            // Only whether this list is empty is used below; the actual filter uses its own
            // subquery. Errors leave it empty. A NULL result from group_concat, when no import is
            // dimmed, also converts to an empty string.
            string getImportIds = "";
            try {
                DbCommand cmd1 = clsGetConnection.GetCommand(_connection);
                cmd1.CommandText = "select group_concat(idImport, ',') from imports where isDimmed = 1";
                cmd1.Connection = _connection;
                cmd1.ExecuteScalar();
                getImportIds = Convert.ToString(cmd1.ExecuteScalar());
            } catch (Exception e1) {

            }

            //get group names
            //should be hidden from search as well
            string groupNamesToBeHidden = "";
            try {
                DbCommand cmd1 = clsGetConnection.GetCommand(_connection);
                // Builds a ready quoted list of dimmed group names for NOT IN: backspace
                // characters are removed and quotes doubled. For example, names A and B'C give
                // 'A','B''C'. Errors or no dimmed groups leave it empty, so no group is hidden.
                cmd1.CommandText = "select  ''''||group_concat(replace(replace(GroupName,'\u0008',''),'''',''''''),''',''')||'''' from groups where isDimmed=1";
                cmd1.Connection = _connection;
                cmd1.ExecuteScalar();
                groupNamesToBeHidden = Convert.ToString(cmd1.ExecuteScalar());
            } catch (Exception e1) {

            }

            // With ShowExtraSplitChannels off, file names containing .r., .c., .lfe., .ls. or .rs.
            // are left out, whatever their case, because of the lower() call.
            if (WindowMain.settings.ShowExtraSplitChannels == false) {
                searchParamwithAnd = searchParamwithAnd + (searchParamwithAnd.Length == 0 ? " WHERE " : " AND ") + "(lower(filename) not like '%.r.%' and lower(filename) not like '%.c.%' and lower(filename) not like '%.lfe.%' and lower(filename) not like '%.ls.%' and lower(filename) not like '%.rs.%')";
            }
            if (groupNamesToBeHidden != "") {
                searchParamwithAnd = searchParamwithAnd + (searchParamwithAnd.Length == 0 ? " WHERE " : " AND ") + "(ifnull([group], '')) not in (" + groupNamesToBeHidden + ")";
            }



            // Path without search terms: the query reads the sound table directly, and the filters
            // below depend on the tree and library selections.
            if ((IsSearch == false)) {
                //if search nothing perform zero search
                //apply zero search filters

                //hide reimport groups
                if (getImportIds != "") {
                    // Hides sounds that belong to dimmed imports, through a subquery rather than
                    // the id list read above.
                    searchParamwithAnd = searchParamwithAnd + (searchParamwithAnd.Length == 0 ? " WHERE " : " AND ") + "[id] not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1))";
                }
                //this in case of zeo seach
                if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {

                    // With groups selected as well, an opening parenthesis is left unclosed here.
                    // The group step below closes it with "OR ... )", so rows in the imports or in
                    // the groups both show, as in "([id] in (...) OR (ifnull([group], '')) in
                    // ('A'))".
                    if (searchParamwithAnd.Length == 0) {
                        if (groupname_toShow != null && groupname_toShow.Count > 0) {//we need to show selected import as well as group
                            searchParamwithAnd = " WHERE ([id] in (select idSound from imports_sound where idImport IN (" + String.Join(",", importIds_Tree_Show) + "))";
                        } else {
                            searchParamwithAnd = " WHERE [id] in (select idSound from imports_sound where idImport IN (" + String.Join(",", importIds_Tree_Show) + "))";
                        }

                    } else {
                        if (groupname_toShow != null && groupname_toShow.Count > 0) {
                            searchParamwithAnd = searchParamwithAnd + " AND ([id] in (select idSound from imports_sound where idImport IN (" + String.Join(",", importIds_Tree_Show) + "))";
                        } else {
                            searchParamwithAnd = searchParamwithAnd + " AND [id] in (select idSound from imports_sound where idImport IN (" + String.Join(",", importIds_Tree_Show) + "))";
                        }
                    }


                }
                //show groups or else empty groups will be hind
                //once checking the checkboxes
                if (groupname_toShow != null && groupname_toShow.Count > 0) {

                    // JoinGroupNames supplies the inner separators and the quotes around the whole
                    // list are added here, so ["A","B"] gives in ('A','B'). Rows with no group
                    // compare as an empty name.
                    if (searchParamwithAnd.Length == 0) {
                        searchParamwithAnd = " WHERE (ifnull([group], '')) in ('" + JoinGroupNames(groupname_toShow) + "')";
                    } else {

                        if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0)
                            searchParamwithAnd = searchParamwithAnd + " OR (ifnull([group], '')) in ('" + JoinGroupNames(groupname_toShow) + "'))";
                        else
                            searchParamwithAnd = searchParamwithAnd + " AND (ifnull([group], '')) in ('" + JoinGroupNames(groupname_toShow) + "')";
                    }

                }

                // Both settings strings are inserted as they are and must already be SQL value
                // lists. The filter is added only when both are non-empty.
                if (WindowMain.settings.fileNamesToShow_LIB.Length > 0 &&
                    WindowMain.settings.foldersToShow_LIB.Length > 0) {
                    searchParamwithAnd = searchParamwithAnd +
                        (searchParamwithAnd.Length == 0 ? " WHERE [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")" :
                        " AND [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")");
                }

                //this is for delete mark files after scan, we need to hide those
                //else it will show deleted files when we are using library tab
                if (!String.IsNullOrEmpty(WindowMain.self.strShowFolderContent)) {
                    // The folder name goes through SqlBuilderParameter before it is put in quotes.
                    searchParamwithAnd = searchParamwithAnd +
                      (searchParamwithAnd.Length == 0 ?
                      " WHERE [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'" :
                      " AND [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'");
                }

                // The last character of resultedIdsGlobal is dropped as a trailing separator, so
                // "3,7," gives " where id in (3,7)". This replaces every filter built so far; only
                // hideRecordsGT1 is added after it.
                if (!String.IsNullOrEmpty(WindowMain.self.resultedIdsGlobal)) {
                    String temp1 = WindowMain.self.resultedIdsGlobal.Substring(0, WindowMain.self.resultedIdsGlobal.Length - 1);
                    searchParamwithAnd = " where id in (" + temp1 + ")";

                }


                // Keeps only rows whose index, cast to int, is at most 1.
                if (hideRecordsGT1) {
                    searchParamwithAnd = searchParamwithAnd + (searchParamwithAnd.Length == 0 ?
                      "  WHERE cast([index] as int) <= 1 " :
                      " AND cast([index] as int) <= 1 ");
                }
                // The count uses the same clause as the select, without sort or limit. When no
                // search clause existed at the start, it counts the whole sound table without the
                // filters appended since.
                if (!isDefaultQuery) {
                    _countCommand = "SELECT COUNT(*) FROM sound nolock " + searchParamwithAnd;
                } else {
                    _countCommand = "SELECT COUNT(*) FROM sound nolock";
                }
                commandSQL += " FROM sound nolock " + searchParamwithAnd + sortString + strlimit;
            } else // if user searches something
              {
                // Path with search terms: the search clause runs against v_sound. hiddenGroup
                // becomes an inner select over sound whenever imports are dimmed or chosen in the
                // tree.
                string hiddenGroup = "";
                if (getImportIds != "") {
                    //filter data tobe shown to user if there is hidden imports
                    hiddenGroup = "select * from sound where id not in (select idSound from imports_sound where idImport IN (select idImport from imports where isDimmed=1)) ";
                }
                if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {
                    // With a group list too, the rows of those groups are taken as well: "in these
                    // imports OR in these groups", as on the path without search terms.
                    string groupsToo = (groupname_toShow != null && groupname_toShow.Count > 0) ? " OR (ifnull([group], '')) in ('" + JoinGroupNames(groupname_toShow) + "')" : "";
                    if (hiddenGroup.Length == 0) {
                        // With no dimmed imports, the inner select holds only the chosen imports,
                        // plus the chosen groups through the OR part.
                        hiddenGroup = "select * from sound where id in (select idSound from imports_sound where idImport IN (" + String.Join(",", importIds_Tree_Show) + "))" + groupsToo;
                    } else {
                        // The chosen imports and groups are put in parentheses so the OR does not
                        // get round the dimmed-import exclusion before it.
                        hiddenGroup = hiddenGroup + " and (id in (select idSound from imports_sound where idImport IN(" + String.Join(",", importIds_Tree_Show) + "))" + groupsToo + ")";
                    }
                }
                //show groups or else empty groups will be hind
                //once checking the checkboxes
                if (groupname_toShow != null && groupname_toShow.Count > 0) {

                    if (searchParamwithAnd.Length == 0) {
                        searchParamwithAnd = " WHERE (ifnull([group], '')) in ('" + JoinGroupNames(groupname_toShow) + "')";
                    } else {

                        // Groups are added to the search clause only when no imports were chosen;
                        // otherwise the inner select above already includes them.
                        if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0) {
                            // The groups are already part of the import select above.
                        } else
                            searchParamwithAnd = searchParamwithAnd + " AND (ifnull([group], '')) in ('" + JoinGroupNames(groupname_toShow) + "')";
                    }

                }

                // Same library file and folder filter as the path without search terms.
                if (WindowMain.settings.fileNamesToShow_LIB.Length > 0 &&
                    WindowMain.settings.foldersToShow_LIB.Length > 0) {
                    searchParamwithAnd = searchParamwithAnd +
                        (searchParamwithAnd.Length == 0 ? " WHERE [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")" :
                        " AND [filename] in (" + WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + WindowMain.settings.foldersToShow_LIB + ")");
                }

                //this is for delete mark files after scan, we need to hide those
                //else it will show deleted files when we are using library tab
                if (!String.IsNullOrEmpty(WindowMain.self.strShowFolderContent)) {
                    // Same folder filter as the path without search terms, again passed through
                    // SqlBuilderParameter.
                    searchParamwithAnd = searchParamwithAnd +
                      (searchParamwithAnd.Length == 0 ?
                      " WHERE [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'" :
                      " AND [folder]='" + SqlBuilder.SqlBuilderParameter(WindowMain.self.strShowFolderContent) + "'");
                }

                if (!String.IsNullOrEmpty(WindowMain.self.resultedIdsGlobal)) {
                    String temp1 = WindowMain.self.resultedIdsGlobal.Substring(0, WindowMain.self.resultedIdsGlobal.Length - 1);
                    // Uses rowid because this clause is applied to v_sound, and like the other
                    // path it replaces the whole clause built so far.
                    searchParamwithAnd = " where rowid in (" + temp1 + ")";
                }


                // Same index limit as the path without search terms, added after any id list.
                if (hideRecordsGT1) {
                    searchParamwithAnd = searchParamwithAnd + (searchParamwithAnd.Length == 0 ?
                      "  WHERE cast([index] as int) <= 1 " :
                      " AND cast([index] as int) <= 1 ");
                }


                // Without an inner select, rows come straight from v_sound and its rowid is
                // returned as id. With one, the outer select reads the filtered sound rows and
                // keeps those whose id appears among the matching v_sound rowids, and sort and
                // limit apply to that outer result.
                if (hiddenGroup.Length == 0) {
                    commandSQL = "SELECT rowid as id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM v_sound nolock " + searchParamwithAnd + sortString + strlimit;
                    _countCommand = "SELECT COUNT(*) FROM v_sound nolock " + searchParamwithAnd;
                } else {
                    commandSQL = "SELECT id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM (" + hiddenGroup + ") where id in (select rowid from v_sound nolock " + searchParamwithAnd + ")" + sortString + strlimit;
                    _countCommand = "SELECT COUNT(*) FROM (" + hiddenGroup + ") where id in (select rowid from v_sound nolock " + searchParamwithAnd + ")";
                }
            }



            // Assigning through the SelectCommand setter also points the stored command text at
            // this query and reads the connection back from the command.
            CubeSqlCommand cmd = new CubeSqlCommand();
            cmd.Connection = _connection;
            cmd.CommandText = commandSQL;
            cmd.CommandType = CommandType.Text;
            SelectCommand = cmd;

            // Rows are cleared first, so the count Fill returns covers only this result.
            dataTable.Rows.Clear();
            int _count = Fill(ref dataTable);

            return _count;
        }

        /// <summary>
        /// Each row is copied into a new table with ImportRow, which keeps its values and state,
        /// and the copy is passed to Update(DataTable).
        /// </summary>
        public int Update(DataRow[] dataRows) {
            DataTable dataTable = new DataTable();
            for (int i = 0; i < dataRows.Length; i++) {
                dataTable.ImportRow(dataRows[i]);
            }

            return Update(dataTable);
        }

        /// <summary>
        /// Only one of InsertCommand, DeleteCommand or UpdateCommand may be set; only whether each
        /// is set matters, and its text is never run. The mode is chosen by comparing dataTable's
        /// row count with the schema table read from the select command, and the statements are
        /// built from the table name found in the stored command text.
        /// </summary>
        public int Update(DataTable dataTable) {
            string strErrorMsg = "";

            // Any two of the three set at once clears all three and returns -1.
            if (UpdateCommand != null && InsertCommand != null) {
                ClearCommands();
                return -1;
            } else if (UpdateCommand != null && DeleteCommand != null) {
                ClearCommands();
                return -1;
            } else if (DeleteCommand != null && InsertCommand != null) {
                ClearCommands();
                return -1;
            }

            DataTable sData;

            bool b = true;
            // A closed connection is opened for this call, and b = false records that it must be
            // closed again at the end.
            if (_connection.State == ConnectionState.Closed) {
                _connection.Open();
                sData = SelectCommand.ExecuteReader().GetSchemaTable();
                b = false;
            } else {
                sData = SelectCommand.ExecuteReader().GetSchemaTable();
            }

            int idx;

            // Both tables have to exist before any statement is built; otherwise all commands are
            // cleared and -1 is returned.
            if (sData == null || dataTable == null) {
                ClearCommands();
                return -1;
            }

            // Insert mode requires dataTable to have more rows than sData, and its rows past
            // sData's count are treated as new. For example, 3 against 5 inserts rows 3 and 4.
            if (InsertCommand != null) {
                if (sData.Rows.Count - dataTable.Rows.Count >= 0) {
                    ClearCommands();
                    return -1;
                }
                string[] s = new string[dataTable.Rows.Count - sData.Rows.Count];
                DataTableReader o = dataTable.CreateDataReader();
                for (int i = 0; i < s.Length; i++) {
                    // The last two characters, ", ", are cut after the column names. After the
                    // values, the last three characters are cut, which keeps the closing quote.
                    // Columns a, b with values x and y'z give INSERT INTO t (a, b) VALUES ('x',
                    // 'y''z');
                    s[i] = "INSERT INTO " + GetTableName() + " (";
                    for (int j = 0; j < o.FieldCount; j++) {
                        s[i] += o.GetName(j) + ", ";
                    }

                    s[i] = s[i].Substring(0, s[i].Length - 2);

                    s[i] += ") VALUES ('";

                    for (int j = 0; j < o.FieldCount; j++) {
                        s[i] += dataTable.Rows[sData.Rows.Count + i][j].ToString().Replace("'", "''") + "', '";
                    }

                    s[i] = s[i].Substring(0, s[i].Length - 3);

                    s[i] += ");";
                }

                // Each statement is prepared and executed on its own. A failed prepare returns -1
                // at once, before Commit and before the commands are cleared, and the VM is closed
                // only when execution returns a non-negative value.
                for (int i = 0; i < s.Length; i++) {
                    int iBuffer = CubeSQL.VMPrepare(_connection.SqlDB, s[i]);
                    if (iBuffer < 0) {
                        _connection.checkState();
                        return -1;
                    }

                    idx = CubeSQL.VMExecute(_connection.SqlDB, iBuffer);
                    if (idx >= 0) {
                        CubeSQL.VMClose(_connection.SqlDB, iBuffer);
                    }
                }

                CubeSQL.Commit(_connection.SqlDB);

            } else if (DeleteCommand != null) {
                // Delete mode requires dataTable to have fewer rows than sData. An empty table
                // deletes every row of the target table in one statement.
                if (sData.Rows.Count - dataTable.Rows.Count <= 0) {
                    ClearCommands();
                    return -1;
                }

                if (dataTable.Rows.Count == 0) {
                    string s = "DELETE FROM " + GetTableName() + ";";

                    int iBuffer = CubeSQL.VMPrepare(_connection.SqlDB, s);

                    if (iBuffer < 0) {
                        _connection.checkState();
                        return -1;
                    }
                    idx = CubeSQL.VMExecute(_connection.SqlDB, iBuffer);
                    if (idx >= 0) {
                        CubeSQL.VMClose(_connection.SqlDB, iBuffer);
                        CubeSQL.Commit(_connection.SqlDB);
                    }
                } else {
                    // Walks sData with i and dataTable with j, expecting the kept rows in the same
                    // order. A sData row that differs from the current table row, or any row left
                    // once the table is used up, is deleted, and j steps back so the same table
                    // row is compared with the next sData row. For example, sData A, B, C against
                    // A, C deletes only B.
                    DataTableReader oData;
                    string s;

                    oData = sData.CreateDataReader();
                    int i = 0, j = 0;

                    while (i < sData.Rows.Count) {

                        oData.Read();

                        s = "DELETE FROM " + GetTableName() + " WHERE ";

                        if (j >= dataTable.Rows.Count || !CompareDataRow(sData.Rows[i], dataTable.Rows[j])) {
                            for (int k = 0; k < oData.FieldCount; k++) {
                                // The WHERE clause matches every column of the sData row by its
                                // string value. The trailing " AND ", five characters, is then
                                // removed.
                                s += oData.GetName(k) + " = '" + oData.GetString(k).Replace("'", "''") + "' AND ";
                            }

                            s = s.Substring(0, s.Length - 5) + ";";
                            int iBuffer = CubeSQL.VMPrepare(_connection.SqlDB, s);
                            if (iBuffer < 0) {
                                _connection.checkState();
                                return -1;
                            }
                            idx = CubeSQL.VMExecute(_connection.SqlDB, iBuffer);
                            if (idx >= 0) {
                                CubeSQL.VMClose(_connection.SqlDB, iBuffer);
                            }

                            j--;
                        }

                        i++;
                        j++;
                    }

                    CubeSQL.Commit(_connection.SqlDB);

                }

            } else if (UpdateCommand != null) {
                // Update mode requires equal row counts and compares rows position by position.
                if (sData.Rows.Count - dataTable.Rows.Count != 0) {
                    ClearCommands();
                    return -1;

                }

                string s;

                DataTableReader oData = sData.CreateDataReader();
                DataTableReader dData = dataTable.CreateDataReader();

                for (int i = 0; i < sData.Rows.Count; i++) {
                    // Both readers advance together with i, so each reader sits on row i when its
                    // names and values are read.
                    dData.Read();
                    oData.Read();

                    if (!CompareDataRow(sData.Rows[i], dataTable.Rows[i])) {
                        s = "UPDATE " + GetTableName() + " SET ";

                        // SET takes every column of the table row, WHERE matches every column of
                        // the old row, and ", " and " AND " are trimmed from the ends. A row that
                        // equals its counterpart produces no statement.
                        for (int j = 0; j < dData.FieldCount; j++) {
                            s += dData.GetName(j) + " = '" + dData.GetString(j).Replace("'", "''") + "', ";
                        }

                        s = s.Substring(0, s.Length - 2) + " WHERE ";

                        for (int j = 0; j < oData.FieldCount; j++) {
                            s += oData.GetName(j) + " = '" + oData.GetString(j).Replace("'", "''") + "' AND ";
                        }

                        s = s.Substring(0, s.Length - 5) + ";";
                        int iBuffer = CubeSQL.VMPrepare(_connection.SqlDB, s);
                        if (iBuffer < 0) {
                            _connection.checkState();
                            return -1;
                        }
                        idx = CubeSQL.VMExecute(_connection.SqlDB, iBuffer);
                        if (idx >= 0) {
                            CubeSQL.VMClose(_connection.SqlDB, iBuffer);
                        }
                    }
                }
                CubeSQL.Commit(_connection.SqlDB);

            } else {
                return -1;
            }

            // After the native Commit, a transaction is begun and committed at once through the
            // connection object.
            _connection.BeginTransaction().Commit();

            // Closes the connection only if this call opened it.
            if (b == false) {
                _connection.Close();
            }

            ClearCommands();

            // Returns the row count of the table that was passed in, not the number of statements
            // run.
            return dataTable.Rows.Count;
        }

        /// <summary>
        /// Closes the connection even when it was supplied by the caller, so a shared connection is
        /// closed for all its users.
        /// </summary>
        public void Dispose() {
            _connection.Close();
            
        }

        /// <summary>
        /// Takes the text after the last case-sensitive "FROM", skips that word and its space, and
        /// trims spaces and trailing semicolons. "SELECT a FROM t;" gives "t", but "SELECT * FROM t
        /// WHERE x=1" gives "t WHERE x=1". Text with no "FROM" makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string GetTableName() {
            string tbname = _strcommand.Substring(_strcommand.LastIndexOf("FROM"));
            tbname = tbname.Substring(5).Trim().TrimEnd(';').Trim();

            return tbname;
        }

        /// <summary>
        /// Doubles quotes in each name and joins the names with "','", and callers add the outer
        /// quotes: ["A","O'B"] gives A','O''B. A null name becomes an empty entry.
        /// </summary>
        private static string JoinGroupNames(List<string> names) {
            return String.Join("','", names.Select(n => n?.Replace("'", "''")));
        }

        /// <summary>
        /// Resets all three commands, so the next Update call needs one set again. This runs on the
        /// row-count checks and at the end of a successful update.
        /// </summary>
        private void ClearCommands() {
            UpdateCommand = null;
            InsertCommand = null;
            DeleteCommand = null;
        }

        /// <summary>
        /// Compares the two rows column by column by their ToString text over row1's columns, so 1
        /// and "1" count as equal, and DBNull equals an empty string. row2 needs at least as many
        /// columns as row1.
        /// </summary>
        private bool CompareDataRow(DataRow row1, DataRow row2) {
            bool r = true;
            for (int i = 0; i < row1.ItemArray.Length; i++) {
                if (row1[i].ToString() != row2[i].ToString()) {
                    r = false;
                    break;
                }
            }

            return r;
        }
    }
}
