/*
 * Runs searches on the sound database and loads their rows into the main window's results grid.
 * FillResults chooses the cubeSQL or SQLite path from clsGetConnection.whichCon, and
 * FillResultsForLM loads every record of a database file at a given path. Each path fills a
 * DataTable through an adapter and reads a total match count, then passes both to
 * NeedToRunAfterSearch. That method sorts and converts the rows and copies them into
 * _SoundDataTable and _backSoundDataTable, then writes the record count label.
 * updateShowHideMeInGrid later rebuilds _SoundDataTable from the full _backSoundDataTable using
 * the tree's show and hide filters, and the remaining methods switch the search mode, the record
 * limit and the boxes' suggestion lists.
 */
using ElveZo.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Xceed.Wpf.DataGrid;
using DataRow = System.Data.DataRow;

namespace ElveZo
{
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window
    {
        #region Internal Methods

        /// <summary>
        /// Fills the data grid with Cube-Sql results.
        /// </summary>
        public string FillResultForCubeDB(int importCount = 0, List<string> importIds_Tree_Show = null, List<string> groupname_toShow = null)
        {
            int count = 0;
            int searchCount;
            bool isDBFetched = true;
            DatabaseController commonDBController;
            // While an import runs on ImportWorker, a separate controller checks the server's
            // connection count first; if the limit is reported reached, a message is shown and the
            // search is dropped.
            if(ImportWorker != null && ImportWorker.IsBusy == true)
            {
                commonDBController = new DatabaseController();
                if (commonDBController.Open() == true)
                {
                    if (commonDBController.checkNumberOfConnections() == true)
                    {
                        ShowMessage(LogEventType.Error, "Maximum Server Connections Reached!!......Please wait till importing is finished.", null, null);
                        isDBFetched = false;
                    }
                }
            }
            else
            {
                commonDBController = new DatabaseController();
            }
            // isDBFetched is false only when the connection check above failed, so without a
            // running import the search always goes ahead.
            if (isDBFetched == true)
            {
                if (commonDBController.Open() == true)
                {
                    // The cast requires the controller's dbConnection to be a CubeSqlConnection;
                    // the adapter runs its queries on that connection.
                    CubeSqlAdapter adapter = new CubeSqlAdapter();
                    adapter.setConnection((CubeSqlConnection)commonDBController.dbConnection);

                    DataTable dt = new DataTable();
                    try
                    {
                        // The four field/text pairs come straight from the combo and text boxes,
                        // even in simple mode, and no sort column is passed (""/None); the rows
                        // are sorted afterwards in NeedToRunAfterSearch.
                        adapter.FillBy(ref dt, cboSearch1.Text, txtBoxSearch1.Text, cboSearch2.Text, txtBoxSearch2.Text, cboSearch3.Text, txtBoxSearch3.Text, cboSearch4.Text, txtBoxSearch4.Text, settings.iMaxRecords, settings.hideRecordsWithIndexGt1, importCount, importIds_Tree_Show, groupname_toShow, "", SortDirection.None);
                    }
                    catch (Exception ex)
                    {
                        // Both result tables are emptied on failure so the grid does not keep rows
                        // from an earlier search; the message shown is picked by looking for the
                        // connection-limit text in the exception message.
                        Utils.LogWrite(LogEventType.Error, "FillResultsForCubeDB: " + ex.ToString());
                        if (ex.Message.Contains("maximum number of allowed connections"))
                        {
                            ShowMessage(LogEventType.Error, "Maximum cubeSQL Server Connections Reached! Please try again later!", null, null);
                        }
                        else
                        {
                            ShowMessage(LogEventType.Error, "The cubeSQL Server can NOT be reached!!\r\nIf you are using an evaluation version, it might be time to restart the service!", null, null);
                        }
                        _SoundDataTable.Rows.Clear();
                        _backSoundDataTable.Rows.Clear();
                        commonDBController.Close(1);
                        return "";
                    }
                    count = dt.Rows.Count;
                    CubeSqlCommand cmd = (CubeSqlCommand)clsGetConnection.GetCommand(commonDBController.dbConnection);

                    // CountCommand is the adapter's count query for the same search; its scalar is
                    // the number of all matches, which can be larger than the rows fetched under
                    // settings.iMaxRecords.
                    cmd.CommandText = adapter.CountCommand;
                    cmd.Connection = commonDBController.dbConnection;

                    try
                    {
                        searchCount = Convert.ToInt32((cmd.ExecuteScalar()).ToString());
                        // The total is also kept in searching_count for use outside this method.
                        searching_count = searchCount;
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("maximum number of allowed connections"))
                        {
                            ShowMessage(LogEventType.Error, "Maximum cubeSQL Server Connections Reached! Please try again later!", null, null);
                        }
                        else
                        {
                            ShowMessage(LogEventType.Error, "The cubeSQL Server can NOT be reached!!\r\nIf you are using an evaluation version, it might be time to restart the service!!", ex.ToString(), null);
                        }
                        return "";
                    }
                    finally
                    {
                        // The connection is closed on the success and failure paths alike, before
                        // the fetched rows are processed.
                        commonDBController.Close(1);
                    }

                    count = dt.Rows.Count;
                    // The scalar total goes in as totalCount and the fetched row count as
                    // searchCount; NeedToRunAfterSearch recounts the rows itself, so only the
                    // total matters there.
                    return NeedToRunAfterSearch(dt, searchCount, count);
                }
                // Reached when the second Open fails; an empty id list means nothing was loaded.
                return "";
            }
            else
            {
                commonDBController.Close(1);
                return "";
            }
        }
        
        #region Local Manager --- First Check fo DBVersion

        /// <summary>
        /// Loads all records of the database file at dbPath through FillResultForLMEx, selects the
        /// first row, and returns true only when the grid ends up with at least one item.
        /// </summary>
        public bool FillResultsForLM( string dbPath, string company = "", string libraryName = "", string sku = "" )
       {
            bool result1 = false;
            // These flags are reset here, but FillResultForLMEx sets IsUnPurchasedCP to true
            // again, so rows loaded this way are never shown dimmed.
            SKUForCP = "";
            IsUnPurchasedCP = false;
            IsCPMasterDBFiles = false;

            #region Drag Drop
            // enable drag and force extended selectionmode
            dataGridResults.AllowDrag = true;
            dataGridResults.SelectionMode = SelectionMode.Extended;
            #endregion

            // The wait window appears only before the first search (bSearched false); the finally
            // block closes it whatever happens.
            WindowPleaseWait wpw = new WindowPleaseWait();
            Cursor prevCursor = Cursor;

            try
            {
                if (bSearched == false)
                {
                    wpw.txtProgress.Text = "Loading Database...";
                    wpw.txtProgressLabel.Content = "";
                    if (wpw.IsVisible == false)
                    {
                        wpw.Show();
                    }
                }

                // A load still running on loadResult is asked to cancel and both tables are
                // emptied, so its rows cannot mix with the new ones.
                if (loadResult != null)
                {
                    loadResult.CancelAsync();
                    _SoundDataTable.Rows.Clear();
                    _backSoundDataTable.Rows.Clear();
                }
                SelectResult.isUpdatePeakTree = false;

                // The ids of dimmed records carry over to the next search only while the
                // retain-dimmed menu item is checked.
                if (mnuRetainDimmedRecords.IsChecked == false)
                {
                    dimmedRecords = new List<string>();
                }

                lastPlayedRecord = -1;

                _SoundPlayer.Pause();

                Cursor = Cursors.Wait;

                // Start clock for searching time
                HideMru();
                string resultedIds = "";
                // startTime is read at the end of NeedToRunAfterSearch to show the elapsed search
                // time.
                startTime = DateTime.Now.TimeOfDay;

                try
                {
                    // A failed load is only logged, so the rest of the method still runs against
                    // whatever the grid holds.
                    resultedIds = FillResultForLMEx(dbPath, company, libraryName);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, ex.ToString());
                    Console.WriteLine(ex.Message);
                }
                ClearDetails();
                // Before the first search the start screen is still up; firstsearch swaps it for
                // the working panels.
                if (bSearched == false)
                {
                    firstsearch();
                }

                if (dataGridResults.Items.Count > 0)
                {
                    result1 = true;
                    DataGridRow row;
                    try
                    {
                        bFirstAutoPlay = false;
                        // UpdateLayout lets the grid create its row containers so that row 0 can
                        // be selected, brought into view and focused; any failure here is ignored.
                        dataGridResults.UpdateLayout();
                        dataGridResults.Focus();
                        row = (DataGridRow)dataGridResults.GetContainerFromIndex(0);
                        var v = dataGridResults.Items[0];
                        dataGridResults.SelectedItem = v;
                        dataGridResults.BringItemIntoView(v);
                        if(row != null)
                            row.MoveFocus(new TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // With no rows, the peek tree selection is cleared so that no tree entry looks
                    // like the source of an empty grid.
                    TreeViewItem peakTreeSelectedItem = treePeekTree.SelectedItem as TreeViewItem;
                    if (peakTreeSelectedItem != null)
                    {
                        peakTreeSelectedItem.IsSelected = false;
                    }
                }

                bDrawWaveForm = false; // ensure playback will not draw the play head
                lblWaveForm.Visibility = Visibility.Visible; // turn the button back on
                HideMarkers();
                SelectFirstIndex();

                // The grid's own ScrollViewer is found in its visual tree and moved to the top so
                // the new list starts at its first row.
                ScrollViewer sv = this.FindVisualChild<ScrollViewer>(dataGridResults);
                if (sv != null)
                {
                    sv.ScrollToTop();
                }

                resultedIdsGlobal = "";
                bInit = false;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.ToString());
            }
            finally
            {
                if (wpw.IsVisible == true)
                {
                    wpw.Close();
                }
                Cursor = prevCursor;
            }
            return result1;
        }


        /// <summary>
        /// Rebuilds _SoundDataTable from _backSoundDataTable with the tree filters: rows of the
        /// imports in importIds_Tree_Show or of the groups in groupname_toShow are kept, then rows
        /// of the imports in importIds_Tree_Hide or the groups in groupname_toHide are removed, and
        /// the grid is refreshed.
        /// </summary>
        public void updateShowHideMeInGrid(string type = "")
        {

            List<int> divInt_show = new List<int>();
            List<int> divInt_hide = new List<int>();
          
            DatabaseController commonDBController = new DatabaseController();
            // The file id lists are read only when the controller opens; otherwise both lists stay
            // empty and only the group filters take effect.
            if (commonDBController.Open() == true)
            {
                foreach (string id in importIds_Tree_Show)
                {
                    // dbc.GetFileIds gives a comma-separated id list; for example, "12,15,,20"
                    // becomes 12, 15 and 20 because empty entries are dropped, while a piece that
                    // is not a number makes int.Parse throw.
                    divInt_show = divInt_show.Concat(Array.ConvertAll(dbc.GetFileIds(id).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries), int.Parse)).ToList();
                }
                foreach (string id in importIds_Tree_Hide)
                {
                    divInt_hide = divInt_hide.Concat(Array.ConvertAll(dbc.GetFileIds(id).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries), int.Parse)).ToList();
                }
                commonDBController.Close(1);
            }
  
            // Both lists are sorted because List.BinarySearch below only finds items in a sorted
            // list.
            divInt_show.Sort();
            divInt_hide.Sort();
            _SoundDataTable.Rows.Clear();

            // With no show imports and no show groups, every row of the full table is taken before
            // the hide step.
            if (importIds_Tree_Show.Count == 0 && groupname_toShow.Count == 0)
            {
                foreach (DataRow _backSound in _backSoundDataTable.Rows)
                {
                    _SoundDataTable.ImportRow(_backSound);
                }
            }
            else
            { 
                foreach (DataRow _backsound in _backSoundDataTable.Rows)
                {
                    // BinarySearch returns a non-negative index only when the id is in the list,
                    // so a non-negative result means the row belongs to a shown import.
                    int search_int = divInt_show.BinarySearch(Convert.ToInt32(_backsound["id"]));
                    if (search_int >= 0 && search_int < divInt_show.Count())
                    {
                        _SoundDataTable.ImportRow(_backsound);
                    }
                    else
                    {
                        foreach (string groupname in groupname_toShow)
                        {
                            // Group names are compared case-insensitively through ToLower, and the
                            // break makes sure a row is imported only once even if several groups
                            // match.
                            if ( Convert.ToString(_backsound["group"]).ToLower().Equals(groupname.ToLower()))
                            {
                                _SoundDataTable.ImportRow(_backsound);
                                break;
                            }
                        }
                    }
                }
            }
            // Rows to drop are collected first and removed afterwards, because removing rows from
            // a DataRowCollection while enumerating it throws an InvalidOperationException.
            List<DataRow> datarow_remove = new List<DataRow>();
            foreach (DataRow _sound in _SoundDataTable.Rows)
            {
                // The hide step runs after the show step, so a row that is both shown and hidden
                // ends up hidden.
                int search_int = divInt_hide.BinarySearch(Convert.ToInt32(_sound["id"]));
                if (search_int >= 0 && search_int < divInt_hide.Count())
                {
                    datarow_remove.Add(_sound);
                }
                else
                {
                    foreach (string groupname in groupname_toHide)
                    {
                        if (Convert.ToString(_sound["group"]).ToLower().Equals(groupname.ToLower()))
                        {
                            datarow_remove.Add(_sound);
                            break;
                        }
                    }
                }

            }

            foreach (DataRow _sound in datarow_remove)
            {
                _SoundDataTable.Rows.Remove(_sound);
            }
            
            self.dataGridResults.Items.Refresh();
        }

        /// <summary>
        /// Loads up to settings.iMaxRecords rows of the database file at dbPath through
        /// dbc.FillDataForCPM, counts all its sound rows on a separate connection, fills blank
        /// library and manufacturer cells, and passes the result on to NeedToRunAfterSearch.
        /// </summary>
        public string FillResultForLMEx(string dbPath, string company = "", string libraryName = "")
        {
            // IsUnPurchasedCP true stops NeedToRunAfterSearch from marking any of these rows as
            // dimmed.
            IsUnPurchasedCP = true;
            IsCPMasterDBFiles = false;
            // The search boxes are emptied because this load does not use them.
            txtBoxSearch1.Text = "";
            txtBoxSearch2.Text = "";
            txtBoxSearch3.Text = "";
            txtBoxSearch4.Text = "";

            grdMediaEdited.Visibility = Visibility.Hidden;
            int searchCount, totalCounter = 0;
            DataTable dt = dbc.FillDataForCPM(dbPath, settings.iMaxRecords);
            searchCount = dt.Rows.Count;

            DbCommand cmd = clsGetConnection.GetCommand(clsGetConnection.GetConnection(dbPath));
            cmd.CommandText = "select count(id) from sound nolock";
            using (cmd)
            {
                // A connection for dbPath is set on the command and opened explicitly; the using
                // block disposes the command when the count has been read.
                cmd.Connection = clsGetConnection.GetConnection(dbPath);
                cmd.Connection.Open();
                totalCounter = Convert.ToInt32(cmd.ExecuteScalar().ToString());
            }

            // The blanks are filled only when both company and libraryName are given; rows with id
            // 0 are skipped by the "id<>0" filter, and a row whose cells cannot be set is left as
            // it is.
            if (company != string.Empty && libraryName != string.Empty)
            {
                var _t = dt.Select("id<>0").ToList();
                _t.ForEach(r => {
                    try
                    {
                        if (r["library"].ToString() == string.Empty)
                            r["library"] = libraryName;
                        if (r["manufacturer"].ToString() == string.Empty)
                            r["manufacturer"] = company;
                    }
                    catch{};
                });
            }

            // Here the file's total row count is passed as totalCount and the loaded row count as
            // searchCount.
            return NeedToRunAfterSearch(dt, totalCounter, searchCount);
        }

        /// <summary>
        /// Gets the current sorting column and direction
        /// </summary>
        /// <param name="sortDirection">output direction of sorting</param>
        /// <returns>Name of the column on which the dataGridResults is sorted</returns>
        public string GetSortColumnName(out SortDirection sortDirection)
        {
            sortDirection = SortDirection.None;
            string fieldName = "";
            // The first visible column with a sort direction wins; if no column is sorted, "" and
            // SortDirection.None are returned.
            foreach (var col in dataGridResults.Columns)
            {
                if (col.Visible && col.SortDirection != SortDirection.None)
                {
                    sortDirection = col.SortDirection;
                    fieldName = col.FieldName;
                    break;
                }
            }
            return fieldName;
        }

        /// <summary>
        /// Collects the Id of every top-level treeCloud item whose isMissing is MISSING_STATE.NONE;
        /// gives an empty list when treeCloud is null.
        /// </summary>
        private List<string> getIDsForCloudPack()
        {
            List<string> idsAdded = new List<string>();

            if(treeCloud != null)
            {
                foreach (TreeItemCloud itemCloud in treeCloud.Items)
                {
                    if (itemCloud.isMissing == MISSING_STATE.NONE)
                    {
                        idsAdded.Add(itemCloud.Id);
                    }
                }
            }

            return idsAdded;
        }

        public string FillResultForSqlite(int importCount = 0, List<string> importIds_Tree_Show = null, List<string> groupname_toShow = null)
        {
            ElveZoData.soundDataTable SoundTable = new ElveZoData.soundDataTable();
            ElveZo.ElveZoDataTableAdapters.soundTableAdapter adapter = new ElveZo.ElveZoDataTableAdapters.soundTableAdapter();
            adapter.Connection = (System.Data.SQLite.SQLiteConnection)clsGetConnection.GetConnection();
            // The adapter's connection is opened only when it is closed, so a connection that is
            // already open is reused as it is.
            if (adapter.Connection.State == ConnectionState.Closed)
            {
                adapter.Connection.Open();
            }
            int totalCount = 0, searchCount = 0;
            SortDirection sortDirection;
            // Unlike the cubeSQL path, the grid's current sort column and direction go to the
            // adapter with the query.
            string fieldName = GetSortColumnName(out sortDirection);
            
            string searchText1 = txtBoxSearch1.Text;
            string searchIn1 = cboSearch1.Text;
            string searchText2 = txtBoxSearch2.Text;
            string searchIn2 = cboSearch2.Text;
            string searchText3 = txtBoxSearch3.Text;
            string searchIn3 = cboSearch3.Text;
            string searchText4 = txtBoxSearch4.Text;
            string searchIn4 = cboSearch4.Text;

            // Simple mode searches box 2's text across the text fields and blanks boxes 1, 3 and
            // 4; for example, with the thesaurus on, box 1 "rain" and an empty box 2, the text
            // "rain" is searched.
            if (isAdvancedSearchMode == false)
            {
                searchIn2 = "filename+description+subcategory+category+keywords+comments+notes";
                // With the thesaurus on, box 1's words are searched when box 2 got no synonyms.
                if (chkThesaurus.IsChecked == true && searchText2.Trim() == "")
                    searchText2 = searchText1;
                searchText1 = "";
                searchText3 = "";
                searchText4 = "";
            }
            if (IsFreeEdition == false)
            {
                // The full editions run one limited query and then the adapter's count query for
                // the total.
                adapter.FillBy(SoundTable, searchIn1, searchText1, searchIn2, searchText2, searchIn3, searchText3, searchIn4, searchText4, settings.iMaxRecords, settings.hideRecordsWithIndexGt1, importCount, importIds_Tree_Show, groupname_toShow, fieldName, sortDirection);
                searchCount = SoundTable.Rows.Count;


                DbCommand cmd = clsGetConnection.GetCommand(adapter.Connection);
                cmd.CommandText = adapter.CountCommand;
                using (cmd)
                {
                    // The command gets the shared connection from GetConnection() before it runs;
                    // the using block disposes the command afterwards.
                    cmd.Connection = clsGetConnection.GetConnection();
                    totalCount = Convert.ToInt32((cmd.ExecuteScalar()).ToString());
                }
                searching_count = totalCount;
            }
            else
            {
                // In the Free edition, the shown import ids are split against the cloud pack ids:
                // ids that are not cloud ids go to idstoMerge, and the two flags end true only for
                // a non-empty list whose ids are all cloud ids (Exists) or all non-cloud ids
                // (NotExists).
                List<string> idsAdded = getIDsForCloudPack();
                List<string> idstoMerge = new List<string>();

                bool isImportTree_Exists = importIds_Tree_Show.Count > 0 ? true : false;
                bool isImportTree_NotExists = importIds_Tree_Show.Count > 0 ? true : false;
                foreach (string id in importIds_Tree_Show)
                {
                    if (idsAdded.Contains(id) == false)
                    {
                        idstoMerge.Add(id);
                        isImportTree_Exists = false;
                    }
                    else
                    {
                        isImportTree_NotExists = false;
                    }
                }

                var searchInSQLite = cboSearch2.Text;
                if (isAdvancedSearchMode == false)
                {
                    searchInSQLite = "filename + description + subcategory + category + keywords";
                }
                // Example: show ids [a, b] with cloud ids [b] give idstoMerge [a] and both flags
                // false, so both queries below run; an empty show list also leaves Exists false,
                // so the first query runs.
                if (isImportTree_Exists == false)
                {
                    // The final flag argument is false here and true in the second query, which
                    // selects the ids given in idstoMerge and idsAdded respectively.
                    adapter.FillByForIsFree(SoundTable, searchIn1, searchText1, searchIn2, searchText2, searchIn3, searchText3, searchIn4, searchText4, idstoMerge,false);
                    searchCount = SoundTable.Rows.Count;
                }
                // The second query runs unless every shown id is a non-cloud id, and only when
                // cloud ids exist; if every shown id is a cloud id, the shown list replaces the
                // full cloud list.
                if (isImportTree_NotExists == false && idsAdded.Count() > 0)
                {
                    ElveZoData.soundDataTable soundTable1 = new ElveZoData.soundDataTable();
                    if (isImportTree_Exists == true)
                    {
                        idsAdded = importIds_Tree_Show;
                    }
                    adapter.FillByForIsFree(soundTable1, searchIn1, searchText1, searchIn2, searchText2, searchIn3, searchText3, searchIn4, searchText4, idsAdded,true);
                    // searchCount becomes the second query's row count, but NeedToRunAfterSearch
                    // recounts the rows anyway, and totalCount stays 0 on this path.
                    searchCount = soundTable1.Rows.Count;
                    if (isImportTree_Exists == true)
                    {
                        // When only cloud ids are shown, the second result replaces the first
                        // table entirely.
                        SoundTable = (ElveZoData.soundDataTable)soundTable1.Copy();
                    }
                    else
                    {
                        // ToTable copies the rows in view order, and they are then appended column
                        // by column to SoundTable until it holds settings.iMaxRecords rows; a row
                        // that cannot be copied is skipped.
                        DataTable tempdt = soundTable1.DefaultView.ToTable();
                        for (int j = 0; j < tempdt.Rows.Count; j++)
                        {
                            if (SoundTable.Rows.Count >= settings.iMaxRecords)
                            {
                                break;
                            }
                            try
                            {
                                DataRow tempdr = tempdt.Rows[j];
                                DataRow newdr = SoundTable.NewRow();
                                foreach (DataColumn columnName in SoundTable.Columns)
                                {
                                    string name = columnName.ColumnName;
                                    newdr[name] = tempdr[name];
                                }
                                SoundTable.Rows.Add(newdr);
                            }
                            catch (Exception ex)
                            {

                            }
                        }
                    }
                }
            }
            return NeedToRunAfterSearch(SoundTable, totalCount, searchCount);
        }

        /// <summary>
        /// Turns a stored folder back into a local path by replacing the first drive key it starts
        /// with; for example, with "&lt;-1234&gt;::\" mapped to "E:\", the folder
        /// "&lt;-1234&gt;::\Sounds" becomes "E:\Sounds", and a folder that matches no key comes
        /// back unchanged.
        /// </summary>
        public string GetFolderName(string folder, Dictionary<string, string> drives)
        {
            string directory = folder;
            foreach (var VARIABLE in drives)
            {
                if (directory.StartsWith(VARIABLE.Key))
                {
                    return directory.Replace(VARIABLE.Key, VARIABLE.Value);
                }
            }
            return folder;
        }

        /// <summary>
        /// A local folder in the form the sound table stores it, the inverse of GetFolderName:
        /// with drive ids on (settings.useDriveId) the drive of a mounted volume becomes its
        /// "&lt;-serial&gt;::\" prefix; otherwise the folder stays as it is.
        /// </summary>
        public static string EncodePath(string folder)
        {
            // A null folder comes back as "", and with drive ids off the folder is returned as it
            // is.
            if (string.IsNullOrEmpty(folder) || settings.useDriveId == 0)
                return folder ?? "";
            // The same lock on volumes is taken in NeedToRunAfterSearch when it builds the drive
            // map.
            lock (volumes)
            {
                foreach (MountedVolume volume in volumes)
                {
                    // Volumes without a serial are skipped, the drive match ignores case and the
                    // first match wins; for example, "e:\Sounds\Rain" on drive "E:\" with serial
                    // "1234" gives "<-1234>::\Sounds\Rain".
                    if (!string.IsNullOrEmpty(volume.Serial) && folder.StartsWith(volume.Drive, StringComparison.OrdinalIgnoreCase))
                        return "<-" + volume.Serial + ">::\\" + folder.Substring(volume.Drive.Length).TrimStart('\\');
                }
            }
            return folder;
        }
        /// <summary>
        /// Parses a stored date first with the current culture, then with the invariant culture
        /// allowing whitespace, and last with Convert.ToDateTime, which throws when the text is not
        /// a date.
        /// </summary>
        public DateTime getCorrectDate(string value)
        {
            DateTime today = DateTime.UtcNow;
            DateTime dobInChosenFormat;
            if (DateTime.TryParse(value, out dobInChosenFormat) == false)
            {
                // if it could not be parsed then....
                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dobInChosenFormat) == true)
                    dobInChosenFormat = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                else
                {
                    dobInChosenFormat = Convert.ToDateTime(value);
                }
            }
            // ToLocalTime treats a parsed value whose Kind is Unspecified as UTC, so the stored
            // time is shifted by the local offset.
            DateTime localDobInChosenFormat = dobInChosenFormat.ToLocalTime();
            return localDobInChosenFormat;
        }
        /// <summary>
        /// Sorts the fetched rows, converts each one for display, copies it into _SoundDataTable
        /// and _backSoundDataTable, sets the record count label and the elapsed time, and returns
        /// the ids loaded as a comma-terminated list.
        /// </summary>
        public string NeedToRunAfterSearch(DataTable SoundDataTable, int totalCount, int searchCount)
        {
            // The two int columns are added when the source table lacks them, so the reads of
            // colorcode and isdimmed below do not throw; an added colorcode is DBNull, which
            // becomes "" and then 0.
            if (!SoundDataTable.Columns.Contains("colorcode"))
            {
                DataColumn colorcodeColumn = new DataColumn();
                colorcodeColumn.DataType = System.Type.GetType("System.Int32");
                colorcodeColumn.ColumnName = "colorcode";
                SoundDataTable.Columns.Add(colorcodeColumn);
            }
            if (!SoundDataTable.Columns.Contains("isdimmed"))
            {
                DataColumn isDimmedColumn = new DataColumn();
                isDimmedColumn.DataType = System.Type.GetType("System.Int32");
                isDimmedColumn.ColumnName = "isdimmed";
                SoundDataTable.Columns.Add(isDimmedColumn);
            }
            string outString = "";
            int iTemp;
            long templong;
            StringBuilder processedIdentifiers = new StringBuilder();
            // The drive map goes from the stored "<-serial>::\" prefix to the volume's drive; both
            // branches assign, so a later volume with the same serial overwrites an earlier one.
            Dictionary<string, string> drives = new Dictionary<string, string>();

            lock (volumes)
            {
                foreach (MountedVolume volume in volumes)
                {
                    string key = "<-" + volume.Serial + ">::\\";
                    if (drives.ContainsKey(key) == false)
                    {
                        drives[key] = volume.Drive;
                    }
                    else
                    {
                        drives[key] = volume.Drive;
                    }
                }
            }
                
            _SoundDataTable.Rows.Clear();
            _backSoundDataTable.Rows.Clear();
            // The caller's searchCount is replaced by the number of rows actually fetched.
            searchCount = SoundDataTable.Rows.Count;
            try
            {
                string columnName = null;
                SortDirection? direction = null;
                int tempCounter = 0;
                //there is no selected sort on columns. But settings file has some sorting enables and table is binded to those rows
                foreach (var col in dataGridResults.Columns)
                {
                    tempCounter++;
                    if (col.Visible && col.SortDirection != SortDirection.None)
                    {
                        direction = col.SortDirection;
                        columnName = col.FieldName;
                        break;
                    }
                }
                if (!direction.HasValue && !bSearched)
                {
                    foreach (var item in settings.resultColumns)
                    {
                        string temp = item.Key.Replace("[", "").Replace("]", "");
                        if (item.Value.SortDir != SortDirection.None)
                        {
                            direction = item.Value.SortDir;
                            columnName = temp;
                            break;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(columnName) && direction != null)
                {
                    var sortDirStr = "desc";
                    if (direction == SortDirection.Ascending)
                        sortDirStr = "asc";
                    // The sort string is, for example, "length desc"; it is set on the source view
                    // and both tables' views, and any failure, such as an unknown column, is
                    // swallowed and leaves the rows unsorted.
                    SoundDataTable.DefaultView.Sort = columnName + " " + sortDirStr;
                    _SoundDataTable.DefaultView.Sort = columnName + " " + sortDirStr;
                    _backSoundDataTable.DefaultView.Sort = columnName + " " + sortDirStr;
                }
            }
            catch (Exception e)
            {
            }

            // ToTable materialises the rows in view order, so they are added to the result tables
            // already sorted.
            DataTable tempdt = SoundDataTable.DefaultView.ToTable();

            #region DebugUse
            Stopwatch sw = new Stopwatch();
            sw.Start();
            var t = sw.ElapsedMilliseconds;

            #endregion

            #region loading all df results in temp;

            for (int j = 0; j < tempdt.Rows.Count; j++)
            {
                try
                {
                    DataRow dr = tempdt.Rows[j];
                    DataRow _dr = _SoundDataTable.NewRow();
                    long syncPoint = 0;
                    try
                    {
                        // A sync_point that is outside 0 to Int32.MaxValue or cannot be converted
                        // is set to 0 in the source copy; for example, -5 and 3000000000 both
                        // become 0.
                        syncPoint = Convert.ToInt64(dr["sync_point"]);
                        if (syncPoint < 0 || syncPoint > Int32.MaxValue)
                        {
                            dr["sync_point"] = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        dr["sync_point"] = 0;
                    }
                    foreach (KeyValuePair<string, SettingsDataGridColumn> item in settings.resultColumns)
                    {
                        string columnName = item.Key;
                        // Each column named in settings.resultColumns must exist in both tables; a
                        // missing name throws and the catch below rethrows it.
                        _dr[columnName] = dr[columnName];
                    }
                    // length and start are read as invariant-culture numbers, truncated to long
                    // and formatted by Utils.StringTime; an empty length cannot be converted and
                    // throws.
                    double dLength = Convert.ToDouble((Convert.ToString(dr["length"]).Trim()), CultureInfo.InvariantCulture);
                    _dr["start"] = Utils.StringTime((long)Convert.ToDouble(Convert.ToString(dr["start"]), CultureInfo.InvariantCulture));
                    _dr["rating"] = Convert.ToDecimal(Convert.ToString(dr["rating"]), CultureInfo.InvariantCulture);
                    _dr["length"] = Utils.StringTime((long)dLength);
                    try
                    {
                        // The timecode is read in samples and shown in seconds, rounded to the
                        // nearest: for example, 96000 at 48000 Hz gives 2.0 + 0.5 = 2 seconds; a
                        // negative timecode counts as 0, and a sample rate that is zero, negative
                        // or unreadable shows "0".
                        int iSampleRate = Int32.TryParse(Convert.ToString(_dr["sample_rate"]), out iTemp) ? Convert.ToInt32(Convert.ToString(_dr["sample_rate"])) : 0; 
                        if (iSampleRate > 0)
                        {
                            Int64 iTimecode = Int64.TryParse(Convert.ToString(_dr["timecode"]), out templong) ? Convert.ToInt64(Convert.ToString(_dr["timecode"])) : 0; 
                            iTimecode = iTimecode < 0 ? 0 : iTimecode;  
                            _dr["timecode"] = Utils.StringTime2((long)(((double)iTimecode / (double)iSampleRate) + 0.5));
                        }
                        else
                        {
                            _dr["timecode"] = "0";
                        }
                    }
                    catch
                    {
                        _dr["timecode"] = "0";
                    }
                    // Stored drive-id prefixes are turned back into local drive paths with the map
                    // built above.
                    _dr["folder"] = GetFolderName(Convert.ToString(dr["folder"]), drives);
                    _dr["date_added"] = getCorrectDate(Convert.ToString(dr["date_added"]));

                    _dr["colorcode"] = Convert.ToString(dr["colorcode"]) != "" ? Convert.ToInt32(dr["colorcode"]) : 0;
                    // A row is dimmed only when its id is in dimmedRecords and the rows do not
                    // come from the file-path load, which sets IsUnPurchasedCP.
                    if (dimmedRecords.Contains(Convert.ToString(dr["id"])) && IsUnPurchasedCP == false)
                    {
                        _dr["isdimmed"] = 1;
                    }
                    else
                    {
                        _dr["isdimmed"] = 0;
                    }
                    // Every loaded id is followed by a comma, for example "12,15,", and this
                    // string is the method's return value.
                    processedIdentifiers.AppendFormat("{0},", Convert.ToString(dr["id"]));
                    _SoundDataTable.Rows.Add(_dr);
                    _backSoundDataTable.ImportRow(_dr);
                }
                catch (Exception e)
                {
                    // An error in any row ends the whole load; rows added before it stay in both
                    // tables.
                    throw e;
                }
            }

            #endregion

            outString = processedIdentifiers.ToString();
            t = sw.ElapsedMilliseconds - t;
            sw.Stop();
            // Example: a limit of 500 with 500 rows fetched and 1200 matches gives "Displaying 500
            // of 1200 Records"; the Free edition always shows the plain row count, and a forced
            // show-all (limit -1) shows the total once and then clears the flag.
            if (searchCount > 0)
            {
                if (IsFreeEdition == true || ((settings.iMaxRecords > 0) && (searchCount == totalCount)))
                {
                    lblWaveForm.Content = string.Format("Displaying {0} Records", searchCount);
                }
                else if (IsForceShowAllRecords)
                {
                    lblWaveForm.Content = string.Format("Displaying {0} Records", totalCount);
                    IsForceShowAllRecords = false;
                }
                else if ((settings.iMaxRecords > 0) && (searchCount > totalCount))
                {
                    lblWaveForm.Content = string.Format("Displaying {0} of {1} Records found", searchCount, totalCount);
                }
                else if (totalCount > settings.iMaxRecords)
                {
                    lblWaveForm.Content = string.Format("Displaying {0} of {1} Records", searchCount, totalCount);
                }
                else
                {
                    lblWaveForm.Content = string.Format("Displaying {0} Records", searchCount);
                }
            }
            else
            {
                lblWaveForm.Content = "No Records Found!";
            }
            mrkPlayHead.Visibility = Visibility.Hidden;
            lblSearchTime.Visibility = Visibility.Visible;
            var total = DateTime.Now.TimeOfDay;
            // The elapsed time since startTime is shown as minutes, seconds and hundredths.
            lblSearchTime.Content = "Total Search :" + total.Subtract(startTime).ToString("mm\\:ss\\:ff");
            bIsResultsLoading = false;
            return outString;
        }

        #endregion

        #endregion


        #region Search entry

        /// <summary>
        /// True while FillResults runs; the finally block there resets it even when the search
        /// throws.
        /// </summary>
        public bool bIsResultsLoading = false;
        /// <summary>
        /// Cleared once a search shows at least one row.
        /// </summary>
        public bool bFirstAutoPlay = true;
        /// <summary>
        /// Set by the first call of firstsearch, so later calls return at once.
        /// </summary>
        private bool _firstSearchShown = false;

        /// <summary>
        /// Runs the current search (the four search boxes, the tree filters and the category
        /// filter) on the open database and shows the rows in the results grid. addToRecent puts
        /// the search into the recent searches of the peek tree; importCount limits the rows to
        /// the last imported records.
        /// </summary>
        public void FillResults(bool addToRecent = false, int importCount = 0)
        {
            // Resetting IsUnPurchasedCP lets dimming work again after a load from a file path.
            SKUForCP = "";
            IsUnPurchasedCP = false;
            IsCPMasterDBFiles = false;

            dataGridResults.AllowDrag = true;
            dataGridResults.SelectionMode = SelectionMode.Extended;

            Cursor prevCursor = Cursor;
            try
            {
                bIsResultsLoading = true;
                // The ids of dimmed records carry over only while the retain-dimmed menu item is
                // checked.
                if (mnuRetainDimmedRecords.IsChecked == false)
                {
                    dimmedRecords = new List<string>();
                }
                lastPlayedRecord = -1;
                _SoundPlayer.Pause();
                Cursor = Cursors.Wait;
                HideMru();
                startTime = DateTime.Now.TimeOfDay;

                string resultedIds = "";
                try
                {
                    // Any connection kind other than "cube" uses the SQLite path; a failure is
                    // logged and reported in the waveform label rather than thrown.
                    if (clsGetConnection.whichCon == "cube")
                        resultedIds = FillResultForCubeDB(importCount, importIds_Tree_Show, groupname_toShow);
                    else
                        resultedIds = FillResultForSqlite(importCount, importIds_Tree_Show, groupname_toShow);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "FillResults: " + ex);
                    lblWaveForm.Content = "Search failed!";
                }
                ClearDetails();

                if (addToRecent)
                {
                    try
                    {
                        // The four field names, the four texts and the loaded id list go to the
                        // recent searches; a failure there is only logged.
                        ptH.AddRecentSearchTerms(new[] { cboSearch1.Text, cboSearch2.Text, cboSearch3.Text, cboSearch4.Text },
                            new[] { txtBoxSearch1.Text, txtBoxSearch2.Text, txtBoxSearch3.Text, txtBoxSearch4.Text }, resultedIds);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, "FillResults: recent searches " + ex.Message);
                    }
                }
                // Each box's text goes first in the list its autocomplete offers.
                string[] texts = { txtBoxSearch1.Text, txtBoxSearch2.Text, txtBoxSearch3.Text, txtBoxSearch4.Text };
                // Example: with a cap of 3, searching "b" turns [a, b, c] into [b, a, c], and then
                // "d" turns it into [d, b, a]; the comparison is exact and case-sensitive, blank
                // boxes are skipped, and a cap of 0 or less keeps every entry.
                List<storedSearchValue>[] values = { settings.Search1Values, settings.Search2Values, settings.Search3Values, settings.Search4Values };
                for (int n = 0; n < texts.Length; n++)
                {
                    if (string.IsNullOrWhiteSpace(texts[n]))
                        continue;
                    values[n].RemoveAll(v => v.SearchTerms == texts[n]);
                    values[n].Insert(0, new storedSearchValue { SearchTerms = texts[n] });
                    if (settings.iPeekTreeMaxRecentSearches > 0 && values[n].Count > settings.iPeekTreeMaxRecentSearches)
                        values[n].RemoveRange(settings.iPeekTreeMaxRecentSearches, values[n].Count - settings.iPeekTreeMaxRecentSearches);
                }
                // bSearched becomes true only after the first search has run, so
                // NeedToRunAfterSearch's fallback to the settings' sort applies only to that first
                // search.
                if (bSearched == false)
                {
                    firstsearch();
                }
                bSearched = true;
                setGroupColor();

                if (dataGridResults.Items.Count > 0)
                {
                    try
                    {
                        bFirstAutoPlay = false;
                        // UpdateLayout builds the row containers before the first row is selected
                        // and scrolled into view; any failure is ignored.
                        dataGridResults.UpdateLayout();
                        var first = dataGridResults.Items[0];
                        dataGridResults.SelectedItem = first;
                        dataGridResults.BringItemIntoView(first);
                    }
                    catch
                    {
                    }
                }
                bDrawWaveForm = false;
                lblWaveForm.Visibility = Visibility.Visible;
                HideMarkers();

                // The grid's ScrollViewer is found in its visual tree and scrolled back to the top
                // for the new results.
                ScrollViewer sv = this.FindVisualChild<ScrollViewer>(dataGridResults);
                if (sv != null)
                {
                    sv.ScrollToTop();
                }
                bInit = false;
            }
            finally
            {
                bIsResultsLoading = false;
                Cursor = prevCursor;
            }
        }

        /// <summary>
        /// The first search on a loaded database: the panels hidden on the start screen are shown
        /// and the start panel goes away. Later calls do nothing.
        /// </summary>
        public void firstsearch()
        {
            if (_firstSearchShown)
                return;
            _firstSearchShown = true;
            grdStartDatabases.Visibility = Visibility.Hidden;
            grdCommandBar.Visibility = Visibility.Visible;
            grdTransport.Opacity = 1;
            expLeft.Visibility = Visibility.Visible;
            expRight.Visibility = Visibility.Visible;
            lblMenu.Visibility = Visibility.Visible;
            stackMenuButtons.Visibility = Visibility.Visible;
            grdPeekTree.Visibility = Visibility.Visible;
            grdQuickAccess.Visibility = Visibility.Visible;
            expQAP.Visibility = Visibility.Visible;
            lblWaveForm.Content = "";
            // The peek tree is filled once its panel becomes visible.
            PeekTreeFill(0);
        }

        /// <summary>
        /// Empties the four search boxes and the tree and category filters, then shows every
        /// record again.
        /// </summary>
        public void ClearAllSearchBoxes()
        {
            txtBoxSearch1.Text = "";
            txtBoxSearch2.Text = "";
            txtBoxSearch3.Text = "";
            txtBoxSearch4.Text = "";
            category_subcategory_search = "";
            HideMru();
            // In simple mode only box 2 is visible, so the focus goes there.
            Keyboard.Focus(isAdvancedSearchMode ? txtBoxSearch1 : txtBoxSearch2);
            // The search runs again only after a first search; before that, clearing keeps the
            // start screen up.
            if (bSearched)
                FillResults(false);
        }

        /// <summary>
        /// Four search boxes, each with its own field.
        /// </summary>
        public void AdvancedSearchMode()
        {
            if (isAdvancedSearchMode)
                return;
            isAdvancedSearchMode = true;
            // These are the controls SimpleSearchMode hides; cboSearch2 is shown by this list and
            // enabled again on the next line.
            foreach (UIElement element in new UIElement[] { txtBoxSearch1, txtBoxSearch3, txtBoxSearch4, cboSearch1, cboSearch2, cboSearch3, cboSearch4 })
                element.Visibility = Visibility.Visible;
            cboSearch2.IsEnabled = true;
            mnuAdvancedSearchMode.IsChecked = true;
        }

        /// <summary>
        /// One search box (box 2) that searches all text fields at once.
        /// </summary>
        public void SimpleSearchMode()
        {
            if (!isAdvancedSearchMode)
                return;
            isAdvancedSearchMode = false;
            // Box 2 stays visible, but its field combo is hidden and disabled, because in simple
            // mode the field list is fixed in FillResultForSqlite.
            foreach (UIElement element in new UIElement[] { txtBoxSearch1, txtBoxSearch3, txtBoxSearch4, cboSearch1, cboSearch3, cboSearch4 })
                element.Visibility = Visibility.Collapsed;
            cboSearch2.Visibility = Visibility.Collapsed;
            cboSearch2.IsEnabled = false;
            mnuAdvancedSearchMode.IsChecked = false;
            // Text left in the hidden boxes would not be searched; clear it so what is shown is
            // what is searched. Box 1 stays while the thesaurus is on: it feeds box 2.
            if (chkThesaurus.IsChecked == true)
                txtBoxSearch1.Visibility = Visibility.Visible;
            else
                txtBoxSearch1.Text = "";
            // Boxes 3 and 4 are always cleared, since simple mode never searches them.
            txtBoxSearch3.Text = "";
            txtBoxSearch4.Text = "";
        }

        /// <summary>
        /// Ctrl+Shift+F: the next search shows every matching record, above the record limit.
        /// </summary>
        private void mnuForceShowAllRecords_Click(object sender, RoutedEventArgs e)
        {
            if (IsFreeEdition)
            {
                IsFreeEditionMessage("'Show All Records'");
                return;
            }
            // The limit is set to -1 only for this one search and put back in the finally block,
            // even when FillResults throws; IsForceShowAllRecords is read and cleared by the label
            // code in NeedToRunAfterSearch.
            int limit = settings.iMaxRecords;
            IsForceShowAllRecords = true;
            settings.iMaxRecords = -1;
            try
            {
                FillResults(false);
            }
            finally
            {
                settings.iMaxRecords = limit;
            }
        }

        /// <summary>
        /// The record limit of the searches (the item's Tag: a row count, -1 for all), saved at
        /// once.
        /// </summary>
        private void cmbMaxRecords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem item = cmbMaxRecords.SelectedItem as ComboBoxItem;
            if (item == null)
                return;
            // The item's Tag must convert to an int or Convert.ToInt32 throws; for example, a Tag
            // of -1 means no limit, which the Free edition then lowers to maxRecords.
            settings.iMaxRecords = Convert.ToInt32(item.Tag);
            // The Free edition never shows more rows than its record cap.
            if (IsFreeEdition && (settings.iMaxRecords < 0 || settings.iMaxRecords > maxRecords))
                settings.iMaxRecords = maxRecords;
            settings.SaveWindowSettings();
        }

        /// <summary>
        /// Closes the suggestion lists of the search boxes.
        /// </summary>
        public void HideMru()
        {
            // Managers that are null or already closed are skipped.
            foreach (AutoCompleteManager acm in new[] { _searchAutoComplete1, _searchAutoComplete2, _searchAutoComplete3, _searchAutoComplete4 })
            {
                if (acm != null && acm.IsOpen)
                    acm.Close();
            }
        }

        /// <summary>
        /// Enter in a search box runs the search (a suggestion taken with Enter is in the box by
        /// then).
        /// </summary>
        private void txtBoxSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter runs the search with addToRecent set, and Handled stops the key from being
                // processed any further.
                FillResults(true);
                e.Handled = true;
            }
        }

        #endregion Search entry

    }
}
