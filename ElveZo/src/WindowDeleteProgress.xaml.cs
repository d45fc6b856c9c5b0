/*
 * Deletes a set of selected sound records on a BackgroundWorker while this window shows the
 * progress. DeleteParams carries the rows, counters and the reselect target, and it is shared
 * between the worker and the UI handlers. ProgressFiles opens the database and deletes all ids in
 * one batch call. It then goes through the rows, optionally removing each row's file and the cache
 * file, and drops the matching row from WindowMain's shared data table on the UI thread. When the
 * worker finishes, the completion handler logs the outcome, reselects a grid row, closes the
 * database connection, commits table changes and closes the window.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO;

namespace ElveZo
{
    /// <summary>
    /// Input and running state for one delete run, passed by reference into the window and used as
    /// the worker argument and progress state.
    /// </summary>
    public class DeleteParams : IDisposable
    {
        public System.Collections.Generic.List<SelectedRow> deletedRows;
        /// <summary>
        /// Id of the grid row to reselect afterwards, used only when bFound2 is true.
        /// </summary>
        public int id;
        public bool bDeleteFiles;
        /// <summary>
        /// Chooses how the grid selection is restored after the run: the row whose id equals id,
        /// otherwise the first item in the grid.
        /// </summary>
        public bool bFound2;
        /// <summary>
        /// Count of rows processed so far, incremented once per row after its file and table work.
        /// It is also the worker's return value.
        /// </summary>
        public int iFile;
        public int selectedIndex;

        public DeleteParams()
        {
            this.deletedRows = new System.Collections.Generic.List<SelectedRow>();
            this.id = -1;
            this.bDeleteFiles = false;
            this.bFound2 = false;
            this.iFile = 0;
            this.selectedIndex = 0;
        }

        /// <summary>
        /// Explicit implementation, so it is reachable only through IDisposable, for example a
        /// using block. It empties the row list but leaves the counters alone.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (this.deletedRows != null)
                this.deletedRows.Clear();
        }
    }

    /// <summary>
    /// Interaction logic for WindowDeleteProgress.xaml
    /// </summary>
    public partial class WindowDeleteProgress : System.Windows.Window {
        private readonly BackgroundWorker backgroundWorker1;
        public ElveZoResults Results;
        private readonly int rfiles;
        private readonly DeleteParams rparams;

        /// <summary>
        /// The worker starts at the end of the constructor, before the window is shown. Results
        /// stays UNDEFINED until the completion handler sets it.
        /// </summary>
        public WindowDeleteProgress(ref DeleteParams parm) {
            InitializeComponent();
            this.Results = ElveZoResults.UNDEFINED;
            this.txtProgress.Text = "Initialization...";
            this.txtDetail.Text = "";
            this.rparams = parm;
            this.backgroundWorker1 = new BackgroundWorker();
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            this.backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerAsync(this.rparams); 
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e) {
            var worker = sender as BackgroundWorker;
            // Runs off the UI thread, and whatever ProgressFiles returns becomes e.Result.
            e.Result = ProgressFiles((DeleteParams)e.Argument, worker, e);
        }

        /// <summary>
        /// Runs on the thread that created the worker. An exception thrown in DoWork, such as the
        /// rethrown batch delete failure, arrives here as e.Error and is checked before
        /// cancellation.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e) {
            string s;
            if (e.Error is { }) {
                s = e.Error.Message + "";
                WindowMain.ShowError("WindowDeleteProgress.backgroundWorker1_RunWorkerCompleted", s);
                Utils.LogWrite(LogEventType.Error, "backgroundWorker1: " + s);
                this.Results = ElveZoResults.ERROR;
            } else if (e.Cancelled) {
                s = "User cancel delete operation";
                Utils.LogWrite(LogEventType.Warning, s);
                this.Results = ElveZoResults.CANCEL;
            } else {
                s = "Delete operation succesfully completed";
                Utils.LogWrite(LogEventType.Information, s);
                this.Results = ElveZoResults.OK;
            }

            var s1 = this.rparams.bDeleteFiles ? "file(s)" : "record(s)";
            s = "Succesfully delete " + (this.rfiles + 1).ToString() + " " + s1;
            Utils.LogWrite(LogEventType.Information, s);

            try {
                // Any exception while selecting a grid row is swallowed, so the cleanup below
                // still runs.
                if (this.rparams.bFound2) {
                    foreach (DataRowView drv in WindowMain.self.dataGridResults.Items) {
                        DataRow row = drv.Row;
                        var id = Convert.ToInt32(row["id"].ToString());
                        if (id == this.rparams.id) {
                            WindowMain.self.dataGridResults.SelectedItem = drv;
                            break;
                        }
                    }
                }
                else {
                    // The loop breaks at once, so only the first item in the grid is selected.
                    foreach (DataRowView drv in WindowMain.self.dataGridResults.Items) {
                        WindowMain.self.dataGridResults.SelectedItem = drv;
                        break;
                    }
                }
            }catch (Exception ) {
            }


            // The connection opened in ProgressFiles is closed here on every outcome: error,
            // cancel or success.
            WindowMain.self.dbc.Close(1);

            // Commits all pending changes in the shared table after the rows have been removed.
            WindowMain.self._SoundDataTable.AcceptChanges();

            WindowMain.self.dataGridResults.Focus();
            this.Close();
        }


        /// <summary>
        /// UserState is the same DeleteParams object the worker updates. For example, 3 rows at 67%
        /// show "Delete record(s): x/3" with "Progress 67%".
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object? sender, ProgressChangedEventArgs e) {
            DeleteParams parms = (DeleteParams)e.UserState;
            var s = parms.bDeleteFiles ? "file(s)" : "record(s)";
            this.txtProgress.Text = "Delete " + s + ": " + (parms.iFile + 1).ToString() + "/" +
                                parms.deletedRows.Count.ToString();
            this.txtDetail.Text = "Progress " + e.ProgressPercentage.ToString() + "%";
            this.progressBar1.Value = e.ProgressPercentage;
        }

        private void CancelProgress(object sender, System.Windows.RoutedEventArgs e) {
            // Only sets a flag, which ProgressFiles polls before building the id list, before the
            // batch delete and at the start of each row.
            this.backgroundWorker1.CancelAsync();
        }

        /// <summary>
        /// Cancelling after the batch delete stops file and table work for the remaining rows only,
        /// since their records are already gone from the database.
        /// </summary>
        public long ProgressFiles(DeleteParams parms, BackgroundWorker worker, DoWorkEventArgs? e) {
            string methodName = "WindowProgressDelete.ProgressFiles";
            e.Result = parms;


            // The controller is created lazily on WindowMain, so the completion handler's Close
            // call can use it.
            if (WindowMain.self.dbc == null) {
                WindowMain.self.dbc = new DatabaseController();
            }

            // On this path Cancel is never set and nothing throws, so the completion handler takes
            // its success branch.
            if (!WindowMain.self.dbc.Open()) {
                WindowMain.ShowError(methodName, "\r\nCouldn't open current database");
                return parms.iFile;
            }

            int[] selectedIds = new int[parms.deletedRows.Count];
            var i = 0;
            foreach (var row in parms.deletedRows) {
                if (worker.CancellationPending) {
                    e.Cancel = true;
                    return parms.iFile;
                }

                selectedIds[i] = row.id;
                i++;
            }

            try {
                if (worker.CancellationPending) {
                    e.Cancel = true;
                    return parms.iFile;
                }

                // A failure is logged and passed on, so no rows are removed and no files deleted.
                WindowMain.self.dbc.Delete(selectedIds);
            }
            catch (Exception ex) {
                Utils.LogWrite(LogEventType.Warning, methodName + ": " + ex.Message);
                throw;
            }

            // A failure for one row is logged and the loop goes on to the next row.
            foreach (SelectedRow row in parms.deletedRows)
            {
                if (worker.CancellationPending) {
                    e.Cancel = true;
                    return parms.iFile;
                }

                try
                {
                    if (parms.bDeleteFiles)
                    {
                        try {
                            // If the file cannot be deleted, its path is handed to WindowMain's
                            // list on the UI thread through Dispatcher.Invoke, because this code
                            // runs on the worker thread.
                            if (File.Exists(row.sFullPath!))
                            {
                                File.Delete(row.sFullPath!);
                            }
                        }
                        catch (Exception ) {
                            this.Dispatcher.Invoke(() => {
                                WindowMain.self.addFilePathToToBeExecutedList(row.sFullPath);
                                WindowMain.self.ShowInfoStripMessage("Added to Kill List!");
                            });
                        }
                        

                        // For every row, the file at WindowMain's sCachePath is deleted if it
                        // exists. A failed delete is listed the same way as above.
                        if (WindowMain.self.sCachePath != null)
                        {
                            //delete cache file
                            string cacheFile = WindowMain.self.sCachePath;
                            try {
                                if (File.Exists(cacheFile))
                                {
                                    File.Delete(cacheFile);
                                }
                            }
                            catch (Exception ) {
                                this.Dispatcher.Invoke(() => {
                                    WindowMain.self.addFilePathToToBeExecutedList(cacheFile);
                                    WindowMain.self.ShowInfoStripMessage("Added to Kill List!");
                                });
                                
                            }
                        }
                    }

                    // The shared table is bound to the UI, so its rows are changed only on the
                    // dispatcher thread. An exception inside Invoke reaches the catch below.
                    this.Dispatcher.Invoke(() => {
                        // Find searches by the table's primary key. Select then fetches the row
                        // with that id so it can be removed.
                        if (WindowMain.self._SoundDataTable.Rows.Find(row.id) != null)
                        {
                            DataRow[] rows = WindowMain.self._SoundDataTable.Select("id = " + row.id);
                            if ((rows is {Length: > 0}))
                                WindowMain.self._SoundDataTable.Rows.Remove(rows[0]);
                        }
                    });
                }
                catch (Exception ex) {
                    Utils.LogWrite(LogEventType.Warning, methodName + ": " + ex.Message);
                }

                parms.iFile++;
                // The integer division happens before the 0.05 is added. For example, with iFile 1
                // of 3 rows, 100 / 3 gives 33, and 33.05 is cast to 33. The last row always gives
                // 100.
                var percent = (int)(0.05 + (parms.iFile * 100) / parms.deletedRows.Count);
                worker.ReportProgress(percent, parms);
            }

            return parms.iFile;
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            // Positions this window centred near the top of the main window.
            WindowMain.setWindowPositionCenterTop(WindowMain.self, this);
        }

        private void Window_Closed(object? sender, EventArgs e) {
        }

        private void Window_Closing(object? sender, CancelEventArgs e) {
        }
    }
}
