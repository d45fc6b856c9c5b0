namespace ElveZo.ElveZoCubeDataTableAdapters {
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.ComponentModel.ToolboxItem(true)]
    [System.ComponentModel.DataObjectAttribute(true)]
    [System.ComponentModel.DesignerAttribute("Microsoft.VSDesigner.DataSource.Design.TableAdapterDesigner, Microsoft.VSDesigner" +
        ", Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
    public class soundTableAdapter : System.ComponentModel.Component {
        private global::System.Data.Odbc.OdbcDataAdapter _adapter;

        private global::System.Data.Odbc.OdbcConnection _connection;

        private global::System.Data.Odbc.OdbcTransaction _transaction;

        private global::System.Data.Odbc.OdbcCommand[] _commandCollection;

        private bool _clearBeforeFill;

        private string _countCommand;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        public soundTableAdapter() {
            this.ClearBeforeFill = true;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        protected internal string CountCommand {
            get {
                return this._countCommand;
            }
        }

        protected internal global::System.Data.Odbc.OdbcDataAdapter Adapter {
            get {
                if ((this._adapter == null)) {
                    this.InitAdapter();
                }
                return this._adapter;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        internal global::System.Data.Odbc.OdbcConnection Connection {
            get {
                if ((this._connection == null)) {
                    this.InitConnection();
                }
                return this._connection;
            }
            set {
                this._connection = value;
                if ((this.Adapter.InsertCommand != null)) {
                    this.Adapter.InsertCommand.Connection = value;
                }
                if ((this.Adapter.DeleteCommand != null)) {
                    this.Adapter.DeleteCommand.Connection = value;
                }
                if ((this.Adapter.UpdateCommand != null)) {
                    this.Adapter.UpdateCommand.Connection = value;
                }
                for (int i = 0; (i < this.CommandCollection.Length); i = (i + 1)) {
                    if ((this.CommandCollection[i] != null)) {
                        ((global::System.Data.Odbc.OdbcCommand)(this.CommandCollection[i])).Connection = value;
                    }
                }
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        internal global::System.Data.Odbc.OdbcTransaction Transaction {
            get {
                return this._transaction;
            }
            set {
                this._transaction = value;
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

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        protected global::System.Data.Odbc.OdbcCommand[] CommandCollection {
            get {
                if ((this._commandCollection == null)) {
                    this.InitCommandCollection();
                }
                return this._commandCollection;
            }
        }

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

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitAdapter() {
            this._adapter = new global::System.Data.Odbc.OdbcDataAdapter();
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
            this._adapter.TableMappings.Add(tableMapping);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitConnection() {
            this._connection = new global::System.Data.Odbc.OdbcConnection();
            // The account is the server login that the user gives in the server options.
            this._connection.ConnectionString = new global::System.Data.Odbc.OdbcConnectionStringBuilder("Driver={cubeSQL ODBC};database=test.db;server=localhost;includeviews=Yes") {
                ["uid"] = global::ElveZo.WindowMain.settings.strServerUser, ["pwd"] = global::ElveZo.WindowMain.settings.strServerPass }.ConnectionString;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        private void InitCommandCollection() {
            this._commandCollection = new global::System.Data.Odbc.OdbcCommand[4];
            this._commandCollection[0] = new global::System.Data.Odbc.OdbcCommand();
            this._commandCollection[0].Connection = this.Connection;
            this._commandCollection[0].CommandText = @"SELECT        id, path, filename, description, start, length, hide_me, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, 
                         originator, timecode, subcategory, category, ""index"", comments, episode, frame_rate, ""group"", library, location, project_name, rating, tape, scene, sync_point, take, 
                         track_title, composer, designer, publisher, folder, genre,[keywords],[copyright],[recordist],[manufacturer],[notes],[microphone],[has_region],[directory] ,origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited, 0) as is_edited
 FROM            sound";
            this._commandCollection[0].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[1] = new global::System.Data.Odbc.OdbcCommand();
            this._commandCollection[1].Connection = this.Connection;
            this._commandCollection[1].CommandText = "SELECT artist, bit_depth, category, subcategory, cd_title, channels, coding_histo" +
                "ry, comments, composer, date_added, description, designer, episode, filename, fol" +
                "der, frame_rate, genre, [group], id, [index], length, library, location, original" +
                "_date, originator, originator_ref, path, project_name, publisher, rating, sample_" +
                "rate, scene, sync_point, start, take, tape, timecode, track_title, type,[keyword" +
                "s],[copyright],[recordist],[manufacturer],[notes],[microphone],[has_region],[dire" +
                "ctory] FROM sound WHERE (filename LIKE @filename) AND (description LIKE @descrip" +
                "tion)";
            this._commandCollection[1].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[1].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@filename", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "filename", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[1].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@description", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "description", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[2] = new global::System.Data.Odbc.OdbcCommand();
            this._commandCollection[2].Connection = this.Connection;
            this._commandCollection[2].CommandText = @"SELECT        artist, bit_depth, category, subcategory, cd_title, channels, coding_history, comments, composer, date_added, description, designer, episode, filename, folder, 
                         frame_rate, genre, [group], id, [index], length, library, location, original_date, originator, originator_ref, path, project_name, publisher, rating, sample_rate, scene, 
                         sync_point, start, take, tape, timecode, track_title, type,[keywords],[copyright],[recordist],[manufacturer],[notes],[microphone],[has_region],[directory] 
 FROM            sound
WHERE        (filename LIKE @filename) AND (description LIKE @description) LIMIT @limit";
            this._commandCollection[2].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[2].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@filename", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "filename", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[2].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@description", global::System.Data.Odbc.OdbcType.VarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "description", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[2].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@limit", global::System.Data.Odbc.OdbcType.Int, 0, global::System.Data.ParameterDirection.Input, 0, 0, "limit", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[3] = new global::System.Data.Odbc.OdbcCommand();
            this._commandCollection[3].Connection = this.Connection;
            this._commandCollection[3].CommandText = "INSERT INTO [sound] ([folder], [filename], [description],[sample_rate]) VALUES (@" +
                "folder, @filename, @description,@sample_rate)";
            this._commandCollection[3].CommandType = global::System.Data.CommandType.Text;
            this._commandCollection[3].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@folder", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "folder", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[3].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@filename", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "filename", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[3].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@description", global::System.Data.Odbc.OdbcType.NVarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "description", global::System.Data.DataRowVersion.Current, false, null));
            this._commandCollection[3].Parameters.Add(new global::System.Data.Odbc.OdbcParameter("@sample_rate", global::System.Data.Odbc.OdbcType.VarChar, 0, global::System.Data.ParameterDirection.Input, 0, 0, "sample_rate", global::System.Data.DataRowVersion.Current, false, null));
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, true)]
        public virtual int Fill(ElveZoCubeData.soundDataTable dataTable) {
            this.Adapter.SelectCommand = this.CommandCollection[0];
            if ((this.ClearBeforeFill == true)) {
                dataTable.Clear();
            }
            int returnValue = this.Adapter.Fill(dataTable);
            return returnValue;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Select, true)]
        public virtual ElveZoCubeData.soundDataTable GetData() {
            this.Adapter.SelectCommand = this.CommandCollection[0];
            ElveZoCubeData.soundDataTable dataTable = new ElveZoCubeData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [System.ComponentModel.DataObjectMethodAttribute(System.ComponentModel.DataObjectMethodType.Fill, false)]
        public virtual int FillBy(ElveZoCubeData.soundDataTable dataTable,string field1,string val1, string field2, string val2,  string field3, string val3, string field4, string val4, int limit, bool hideRecordsGT1, int importCount, System.Collections.Generic.List<string> importIds_Tree_Show, System.Collections.Generic.List<string> groupname_toShow, string sortColName="", Xceed.Wpf.DataGrid.SortDirection sortDirection = Xceed.Wpf.DataGrid.SortDirection.None)
        {
            string strLimit = " LIMIT " + limit.ToString();
            if (limit == -1)
            {
                strLimit = "";
            }
            if (ElveZo.WindowMain.settings.bThesaurus && field1 != "" && field1 != null && field2 != "" && field2 != null && field1 == field2 && val1 != "" && val1 != null && val2 != "" && val2 != null)
            {
                val1 = val2.Replace(") (", ")AND(");
                field2 = "";
            }
            string strWhereClause = "";
            string strPrefix = "id";
            string strTableName = "sound";
            bool bFullText = false;
            if (!ElveZo.WindowMain.settings.IsEnableFullTextSearch)
            {
                var sqlBuilder = new SqlBuilder();
                if (field1 != "" || field1 == null)
                    sqlBuilder.AddSearchParam(field1.Replace("\'", "\'\'"), val1.Replace("\'", "\'\'"), "AND");
                if (field2 != "" || field2 == null)
                    sqlBuilder.AddSearchParam(field2.Replace("\'", "\'\'"), val2.Replace("\'", "\'\'"), "AND");
                if (field3 != "" || field3 == null)
                    sqlBuilder.AddSearchParam(field3.Replace("\'", "\'\'"), val3.Replace("\'", "\'\'"), "AND");
                if (field4 != "" || field4 == null)
                    sqlBuilder.AddSearchParam(field4.Replace("\'", "\'\'"), val4.Replace("\'", "\'\'"), "AND");
                strWhereClause = sqlBuilder.GetSearchParams();
            }
            else
            {
                var queryBuilder = new QueryBuilder();
                strTableName = "v_sound";
                strPrefix = "rowid";
                string tmp1 = field1.Replace("\'", "\'\'").Trim().ToLower();
                string tmp2 = val1.Replace("\'", "\'\'").Trim();
                string tmp3 = field2.Replace("\'", "\'\'").Trim().ToLower();
                string tmp4 = val2.Replace("\'", "\'\'").Trim();
                string tmp5 = field3.Replace("\'", "\'\'").Trim().ToLower();
                string tmp6 = val3.Replace("\'", "\'\'").Trim();
                string tmp7 = field4.Replace("\'", "\'\'").Trim().ToLower();
                string tmp8 = val4.Replace("\'", "\'\'").Trim();
                queryBuilder.AddSearchParam(tmp1, tmp2 , "AND");
                queryBuilder.AddSearchParam(tmp3, tmp4 , "AND");
                queryBuilder.AddSearchParam(tmp5, tmp6 , "AND");
                queryBuilder.AddSearchParam(tmp7, tmp8 , "AND");
                string searchParams = queryBuilder.GetSearchParams();
                bFullText = queryBuilder.hasParameter;
                if (searchParams.Length > 0)
                    strWhereClause = " WHERE v_sound match '" + searchParams + "'";
            }

            string orderByClause = "";
            if (sortColName != "")
            {
                orderByClause = " Order by " + sortColName;
                if (sortDirection == Xceed.Wpf.DataGrid.SortDirection.Ascending) orderByClause += " ASC";
                else if (sortDirection == Xceed.Wpf.DataGrid.SortDirection.Descending) orderByClause += " DESC";
            }
             
            string strImportTreeVisibles="";
            string strImportSettingsToProhibit = WindowMain.self.dbc.ReturnDisabledimportFileIdReords();
            string strGroupnameSettingsToProhibit = WindowMain.self.dbc.ReturnDisabledGroupNames();
            if (!WindowMain.settings.ShowExtraSplitChannels)
            {
                strWhereClause += strWhereClause.Length==0 ? " WHERE (lower(filename) not like '%.r.%' and lower(filename) not like '%.c.%' and lower(filename) not like '%.lfe.%' and lower(filename) not like '%.ls.%' and lower(filename) not like '%.rs.%')" : " AND (lower(filename) not like '%.r.%' and lower(filename) not like '%.c.%' and lower(filename) not like '%.lfe.%' and lower(filename) not like '%.ls.%' and lower(filename) not like '%.rs.%')";
            }
            if (strGroupnameSettingsToProhibit != "")
            {
                strWhereClause += strWhereClause.Length == 0 ? " WHERE [group] not in (" + strGroupnameSettingsToProhibit + ")" : " AND [group] not in (" + strGroupnameSettingsToProhibit + ")";
            }
            if (strImportSettingsToProhibit != "")
            {
                if (!bFullText)
                {
                    strWhereClause += strWhereClause.Length == 0 ? " WHERE [id] not in (select idSound from imports_sound where idImport IN (" + strImportSettingsToProhibit + "))" : " AND [id] not in (select idSound from imports_sound where idImport IN (" + strImportSettingsToProhibit + "))";
                }
                else
                {
                    strWhereClause += strWhereClause.Length == 0 ? " WHERE [rowid] not in (select idSound from imports_sound where idImport IN (" + strImportSettingsToProhibit + "))" : " AND [rowid] not in (select idSound from imports_sound where idImport IN (" + strImportSettingsToProhibit + "))";
                }
            }

            if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0)
            {
                if (strWhereClause.Length == 0)
                {
                    if (groupname_toShow != null && groupname_toShow.Count > 0)
                    {
                        if (!bFullText)
                        {
                            strWhereClause = " WHERE ([id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                        else
                        {
                            strWhereClause = " WHERE ([rowid] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                    }
                    else
                    {
                        if (!bFullText)
                        {
                            strWhereClause = " WHERE [id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                        else
                        {
                            strWhereClause = " WHERE [rowid] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                    }
                }
                else
                {
                    if (groupname_toShow != null && groupname_toShow.Count > 0)
                    {
                        if (!bFullText)
                        {
                            strWhereClause = strWhereClause + " AND ([id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                        else
                        {
                            strWhereClause = strWhereClause + " AND ([rowid] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                    }
                    else
                    {
                        if (!bFullText)
                        {
                            strWhereClause = strWhereClause + " AND [id] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                        else
                        {
                            strWhereClause = strWhereClause + " AND [rowid] in (select idSound from imports_sound where idImport IN (" + string.Join(",", importIds_Tree_Show) + "))";
                        }
                    }
                }
            }
            if (groupname_toShow != null && groupname_toShow.Count > 0)
            {
                string strGroupsToShow = string.Join("','", System.Linq.Enumerable.Select(groupname_toShow, g => (g ?? "").Replace("\'", "\'\'")));
                if (strWhereClause.Length == 0)
                {
                    strWhereClause = " WHERE [group] in ('" + strGroupsToShow + "')";
                }
                else
                {
                    if (importIds_Tree_Show != null && importIds_Tree_Show.Count > 0)
                        strWhereClause = strWhereClause + " OR [group] in ('" + strGroupsToShow + "'))";
                    else
                        strWhereClause = strWhereClause + " AND [group] in ('" + strGroupsToShow + "')";
                }
            }
            if (ElveZo.WindowMain.settings.fileNamesToShow_LIB.Length > 0 && ElveZo.WindowMain.settings.foldersToShow_LIB.Length > 0)
            {
                strWhereClause += strWhereClause.Length==0 ? " WHERE [filename] in (" + ElveZo.WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + ElveZo.WindowMain.settings.foldersToShow_LIB + ")" : " AND [filename] in (" + ElveZo.WindowMain.settings.fileNamesToShow_LIB + ") AND [folder] in (" + ElveZo.WindowMain.settings.foldersToShow_LIB + ")";
            }
            if (!string.IsNullOrEmpty(ElveZo.WindowMain.self.strShowFolderContent))
            {
                strWhereClause += strWhereClause.Length==0 ? " WHERE [folder]='" + ElveZo.SqlBuilder.SqlBuilderParameter(ElveZo.WindowMain.self.strShowFolderContent) + "'": " AND [folder]='" + ElveZo.SqlBuilder.SqlBuilderParameter(ElveZo.WindowMain.self.strShowFolderContent) + "'";
            }
            if (!string.IsNullOrEmpty(ElveZo.WindowMain.self.resultedIdsGlobal))
            {
                string tmpIds = ElveZo.WindowMain.self.resultedIdsGlobal.Substring(0, ElveZo.WindowMain.self.resultedIdsGlobal.Length - 1);
                if (!bFullText)
                {
                    strWhereClause = " where id in (" + tmpIds + ")";
                }
                else
                {
                    strWhereClause = " where rowid in (" + tmpIds + ")";
                }

            }
            if (hideRecordsGT1)
            {
                strWhereClause += strWhereClause.Length==0 ? "  WHERE cast([index] as int) <= 1 " : " AND cast([index] as int) <= 1 ";
            }
            if (importCount > 0)
            {
                strWhereClause = "";
                strImportTreeVisibles = "";
                if (!bFullText)
                {
                    strWhereClause += strWhereClause.Length == 0 ? " WHERE id>(select max(id)-" + importCount.ToString() + " from sound nolock) " : " AND id>(select max(id)-" + importCount.ToString() + " from sound nolock)";
                }
                else
                {
                    strWhereClause += strWhereClause.Length == 0 ? " WHERE rowid>(select max(rowid)-" + importCount.ToString() + " from v_sound nolock) " : " AND rowid>(select max(rowid)-" + importCount.ToString() + " from v_sound nolock)";
                }
            }

            if (strImportTreeVisibles.Length > 0)
            {
                if (!bFullText)
                {
                    _countCommand = strImportTreeVisibles + "SELECT id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock " + strWhereClause;
                }
                else
                {
                    _countCommand = strImportTreeVisibles + "SELECT rowid,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM v_sound nolock " + strWhereClause;
                }
            }
            else
            {
                if (!bFullText)
                {
                    _countCommand = "SELECT COUNT(*) FROM sound nolock " + strWhereClause;
                }
                else
                {
                    _countCommand = "SELECT COUNT(*) FROM v_sound nolock " + strWhereClause;
                }
            }
            global::System.Data.Odbc.OdbcCommand command = new global::System.Data.Odbc.OdbcCommand();
            command.Connection = this.Connection;
            command.CommandText = "SELECT " + strPrefix + " as id,path,filename,description,case when [start]='' or [start]=null then 0 else start end as [start],length,case when bit_depth='' or bit_depth=null then 0 else bit_depth end as bit_depth,case when channels='' or channels=null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate=null then 0 else sample_rate end as sample_rate,type,ifnull(hide_me,0) as hide_me, cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category,cast([index] as int) as [index], comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating=null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point=null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,has_region,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,ifnull(is_edited,0) as is_edited,(select color from groups where groupname=[group]) as colorcode  FROM " + strTableName + " nolock " + strWhereClause + orderByClause + strLimit;
            command.CommandType = global::System.Data.CommandType.Text;
            if ((this.ClearBeforeFill == true))
            {
                dataTable.Rows.Clear();
            }
            using (global::System.Data.Odbc.OdbcDataReader reader = command.ExecuteReader())
            {
                dataTable.Load(reader);
            }
            if (bFullText)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        public void GetUnique(string field, System.Windows.Controls.ListBox lst)
        {
            string str_field = field.ToLower();
            switch (str_field)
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

                default:
                    field = field.Replace(" ", "_");
                    lst.Items.Clear();
                    using (System.Data.Odbc.OdbcCommand command2 = new System.Data.Odbc.OdbcCommand())
                    {
                        command2.Connection = this.Connection;
                        global::System.Data.ConnectionState previousConnectionState = command2.Connection.State;
                        if (((command2.Connection.State & global::System.Data.ConnectionState.Open) 
                                    != global::System.Data.ConnectionState.Open)) {
                            command2.Connection.Open();
                        }
                        string quotedField = "[" + field.Replace("]", "]]") + "]";
                        command2.CommandText = "SELECT DISTINCT " + quotedField + " FROM sound ORDER BY " + quotedField;
                        command2.CommandType = System.Data.CommandType.Text;
                        try
                        {
                            using (System.Data.Odbc.OdbcDataReader reader = command2.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string str = reader[0].ToString();
                                    if (str.Length > 0)
                                    {
                                        lst.Items.Add(str.ToString());
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if ((previousConnectionState == global::System.Data.ConnectionState.Closed)) {
                                command2.Connection.Close();
                            }
                        }
                    }
                    lst.Visibility = System.Windows.Visibility.Visible;
                    if (lst.Items.Count > 0)
                    {
                        lst.SelectedIndex = 0;
                    }
                    lst.Focus();
                    break;
            }
        }
        public virtual int FillByFolder(ElveZoCubeData.soundDataTable dataTable, string folder, int limit)
        {
            string strLimit = " LIMIT " + limit.ToString();
            if (limit == -1)
            {
                strLimit = "";
            }
            var sqlBuilder = new SqlBuilder();
            string strCmd = "SELECT * FROM sound";
            string searchParams = sqlBuilder.GetSearchParams();
            if (searchParams.Length > 0)
                strCmd += searchParams + " AND folder = ?";
            else
                strCmd += " WHERE folder = ?";
            strCmd += strLimit + ";";


            System.Data.Odbc.OdbcCommand cmd = new global::System.Data.Odbc.OdbcCommand();
            cmd.Connection = this.Connection;
            cmd.CommandText = strCmd;
            cmd.Parameters.Add(new System.Data.Odbc.OdbcParameter("@folder", (object)folder ?? System.DBNull.Value));

            this.Adapter.SelectCommand = cmd;
            if ((this.ClearBeforeFill == true))
            {
                dataTable.Clear();
            }
            int returnValue = this.Adapter.Fill(dataTable);
            return returnValue;
        }
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [System.ComponentModel.DataObjectMethodAttribute(System.ComponentModel.DataObjectMethodType.Select, false)]
        public virtual ElveZoCubeData.soundDataTable GetDataBy(string filename, string description) {
            this.Adapter.SelectCommand = this.CommandCollection[1];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("@filename");
            }
            else {
                this.Adapter.SelectCommand.Parameters[0].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("@description");
            }
            else {
                this.Adapter.SelectCommand.Parameters[1].Value = ((string)(description));
            }
            ElveZoCubeData.soundDataTable dataTable = new ElveZoCubeData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Fill, false)]
        public virtual int FillByLimit(ElveZoCubeData.soundDataTable dataTable, string filename, string description, int limit) {
            this.Adapter.SelectCommand = this.CommandCollection[2];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("@filename");
            }
            else {
                this.Adapter.SelectCommand.Parameters[0].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("@description");
            }
            else {
                this.Adapter.SelectCommand.Parameters[1].Value = ((string)(description));
            }
            this.Adapter.SelectCommand.Parameters[2].Value = ((int)(limit));
            if ((this.ClearBeforeFill == true)) {
                dataTable.Clear();
            }
            int returnValue = this.Adapter.Fill(dataTable);
            return returnValue;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Select, false)]
        public virtual ElveZoCubeData.soundDataTable GetDataByLimit(string filename, string description, int limit) {
            this.Adapter.SelectCommand = this.CommandCollection[2];
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("@filename");
            }
            else {
                this.Adapter.SelectCommand.Parameters[0].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("@description");
            }
            else {
                this.Adapter.SelectCommand.Parameters[1].Value = ((string)(description));
            }
            this.Adapter.SelectCommand.Parameters[2].Value = ((int)(limit));
            ElveZoCubeData.soundDataTable dataTable = new ElveZoCubeData.soundDataTable();
            this.Adapter.Fill(dataTable);
            return dataTable;
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Design.TypedDataSetGenerator", "4.0.0.0")]
        [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.TableAdapter")]
        [global::System.ComponentModel.DataObjectMethodAttribute(global::System.ComponentModel.DataObjectMethodType.Insert, false)]
        public virtual int InsertQuery(string folder, string filename, string description, string sample_rate) {
            global::System.Data.Odbc.OdbcCommand command = this.CommandCollection[3];
            if ((folder == null)) {
                throw new global::System.ArgumentNullException("@folder");
            }
            else {
                command.Parameters[0].Value = ((string)(folder));
            }
            if ((filename == null)) {
                throw new global::System.ArgumentNullException("@filename");
            }
            else {
                command.Parameters[1].Value = ((string)(filename));
            }
            if ((description == null)) {
                throw new global::System.ArgumentNullException("@description");
            }
            else {
                command.Parameters[2].Value = ((string)(description));
            }
            if ((sample_rate == null)) {
                throw new global::System.ArgumentNullException("@sample_rate");
            }
            else {
                command.Parameters[3].Value = ((string)(sample_rate));
            }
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
                if ((previousConnectionState == global::System.Data.ConnectionState.Closed)) {
                    command.Connection.Close();
                }
            }
            return returnValue;
        }
    }
}
