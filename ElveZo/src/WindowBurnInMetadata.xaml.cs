/*
 * Runs the burn-in of metadata into audio files as a modal dialog over the main window. The user
 * picks a scope (entire database, selected records or the rows shown in the grid) and the chunk
 * types to write; btnBurn_Click builds a list of SelectedRow records and hands it to a
 * BackgroundWorker. On the worker thread BurnInMetadata filters each record and calls
 * BurnInMetadataForFile, which reads the record's fields from the database on the UI thread and
 * runs the enabled writers. The counters searched and processed are shared between the worker and
 * the UI handlers that show progress and the final tally. The static _IsBurnIn flag gates
 * writeLogFile, so lines reach BurnIn.log only between the start of a burn and its end.
 */
using ElveZo.Chunks.Writers;
using Sid.Windows.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowBurnInMetadata.xaml
    /// </summary>
    public partial class WindowBurnInMetadata : Window
    {
        /// <summary>
        /// Set to true at the end of backgroundWorker_RunWorkerCompleted, whether the run
        /// succeeded, failed or was cancelled.
        /// </summary>
        private        bool                  _IsBurned      ;
        
        /// <summary>
        /// True while a burn is running, and writeLogFile returns without writing when it is false.
        /// It is set in btnBurn_Click and cleared on each early return there or at the end of
        /// backgroundWorker_DoWork.
        /// </summary>
        private static bool                  _IsBurnIn      ;
        
        /// <summary>
        /// Full path of the log, built by createLogFile from the documents folder and a file name;
        /// it stays empty until the first createLogFile call.
        /// </summary>
        private static string                _LogPath  = "";


        /// <summary>
        /// Non-null only from the start of a run until RunWorkerCompleted finishes.
        /// btnClose_Clicked uses this to decide between cancelling and closing.
        /// </summary>
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Copies of the four menu checks, taken in btnBurn_Click before the menus are disabled.
        /// BurnInMetadataForFile reads them on the worker thread, and setViewState(false) resets
        /// them to false.
        /// </summary>
        private bool             isBext;
        /// <summary>
        /// Set by btnClose_Clicked when a run is stopped; the loop itself checks the worker's
        /// CancellationPending instead.
        /// </summary>
        public  bool             isCancelled;

        private bool                    isID3;

        private bool isIXML;

        private bool isLIST;

        /// <summary>
        /// Number of files for which BurnInMetadataForFile returned 1, updated from the worker
        /// thread after every file.
        /// </summary>
        public int                         processed;

        /// <summary>
        /// The list built by btnBurn_Click and passed to the worker; it is set to null after each
        /// completed run.
        /// </summary>
        private List<SelectedRow> records;

        /// <summary>
        /// Number of records that passed the cloud, existence and audio-format checks and were sent
        /// to BurnInMetadataForFile. Searched minus processed is the failure count shown to the
        /// user.
        /// </summary>
        public int searched;
        
        /// <summary>
        /// Record count of the current run, set just before the worker starts.
        /// </summary>
        public int total;
        /// <summary>
        /// Starts with all counters at zero, no worker and all chunk flags off, so the first
        /// Window_Loaded call hides the progress controls.
        /// </summary>
        public WindowBurnInMetadata()
        {
            InitializeComponent();

            total       = searched = processed = 0;
            isCancelled = false;
            backgroundWorker = null;
            records          = null;
            isIXML           = isBext = isLIST = isID3 = false;
        }
        /// <summary>
        /// Dims the main window for the life of this dialog (undone in Window_Closing) and lifts
        /// this window 100 units. It then calls setViewState(false); with both counters at zero,
        /// that hides the labels and progress bar and enables every option.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowMain.self.BlackOut(true);
            Window.Top = Window.Top - 100;
            lblInfo1.Content = lblInfo1.ToolTip = "";
            lblInfo2.Content = lblInfo2.ToolTip = "";
            setViewState(false);
        }
        /// <summary>
        /// Sets the owner before opening modally; the call returns only after the dialog closes.
        /// </summary>
        public void ShowDialog(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

        /// <summary>
        /// Also opens the dialog modally, the same as ShowDialog(owner), so it does not return
        /// until the window closes.
        /// </summary>
        public void Show(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

        /// <summary>
        /// While a run is active this only requests cancellation and restores the button look, and
        /// the window stays open. Once backgroundWorker is null (no run yet, or after completion)
        /// the same button closes the window.
        /// </summary>
        private void btnClose_Clicked(object sender, RoutedEventArgs e)
        {
            if (backgroundWorker != null)
            {
                isCancelled = true;
                backgroundWorker.CancelAsync();

                btnClose.Content = "Close";
                btnBurn.Opacity  = 1.0F;
            }
            else
            {
                Close();
            }
        }

        private void lblMoreInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            txtInfo.Visibility = Visibility.Visible;
        }

        private void lblMoreInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            txtInfo.Visibility = Visibility.Hidden;
        }



        /// <summary>
        /// Escape closes the window and marks the key handled; every other key is left for normal
        /// handling.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
            if (key != Key.Escape)
                return;
            Close();
            e.Handled = true;
        }

        /// <summary>
        /// Switches the dialog between running and idle states. The true branch locks the scope
        /// radios, chunk menus and burn button, resets the progress bar to a 0 to 100 range, and
        /// clears the counters, cancel flag and worker reference, so a caller must create its
        /// worker after this call. The false branch re-enables those controls and clears the chunk
        /// flags.
        /// </summary>
        private void setViewState(bool beforeBurning = true)
        {
            if (beforeBurning)
            {
                lblInfo1.Visibility = Visibility.Visible;
                lblInfo2.Visibility = Visibility.Visible;

                progressBar.Minimum = 0.0F;
                progressBar.Maximum = 100.0F;
                progressBar.Value   = 0.0F;
                progressBar.Visibility = Visibility.Visible;

                rb_ShownRecords.Focusable   = rb_ShownRecords.IsHitTestVisible       = false;
                rb_SelectedRecords.Focusable = rb_SelectedRecords.IsHitTestVisible   = false;
                rb_EntireDatabase.Focusable = rb_EntireDatabase.IsHitTestVisible     = false;

                mnuItemIXML.IsEnabled      = false;
                mnuBext.IsEnabled          = false;
                mnuLIST.IsEnabled          = false;
                mnuID3.IsEnabled           = false;

                btnBurn.IsEnabled          = false;

                total = searched = processed = 0;
                isCancelled       = false;
                backgroundWorker = null;
            }
            else
            {
                // With results, shows success and failure counts: searched 5 and processed 3 give
                // "3 Files Injected" and "2 Files Failed". When no file was attempted, the
                // progress controls are hidden instead.
                if (processed > 0 || searched > 0)
                {
                    lblInfo1.Content = lblInfo1.ToolTip =  processed == 1 ? string.Format("{0} File Injected", processed) : string.Format("{0} Files Injected", processed);

                    int count = searched - processed;
                    lblInfo2.Content = lblInfo2.ToolTip = count == 1 ? string.Format("{0} File Failed", count) : string.Format("{0} Files Failed", count);
                    
                    
                    btnClose.Content = "Close";
                    btnBurn.Opacity  = 1.0F;
                }
                else
                {
                    lblInfo1.Visibility = Visibility.Hidden;
                    lblInfo2.Visibility = Visibility.Hidden;
                    progressBar.Visibility = Visibility.Hidden;
                }
                rb_ShownRecords.Focusable      = rb_ShownRecords.IsHitTestVisible       = true;
                rb_SelectedRecords.Focusable    = rb_SelectedRecords.IsHitTestVisible   = true;
                rb_EntireDatabase.Focusable    = rb_EntireDatabase.IsHitTestVisible     = true;

                mnuItemIXML.IsEnabled          = true;
                mnuBext.IsEnabled              = true;
                mnuLIST.IsEnabled              = true;
                mnuID3.IsEnabled               = true;

                btnBurn.IsEnabled              = true;

                isIXML =isBext = isLIST = isID3 = false;
            }
        }

        /// <summary>
        /// Empties or creates the log in the folder returned by GetMyDocPath, naming it by only the
        /// file-name part of path. It writes a banner of 80 asterisks and a blank line, creating
        /// the folder first if it is missing. Any I/O failure here is swallowed.
        /// </summary>
        public static void createLogFile(string path)
        {
            string myDocPath = WindowMain.self.GetMyDocPath();
            if (!Directory.Exists(myDocPath))
            {
                Directory.CreateDirectory(myDocPath);
            }
            _LogPath = myDocPath + Path.GetFileName(path);
            try
            {
                using (FileStream fs = new FileStream(_LogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    // Truncating the opened stream clears the log of an earlier run while keeping
                    // the same file.
                    fs.SetLength(0);
                }
                string _separator = string.Empty;
                _separator = _separator.PadLeft(80, '*');
                
                using (StreamWriter w = File.AppendText(_LogPath))
                {
                    w.WriteLine(_separator);
                    w.WriteLine("");
                    w.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps an event type to the one-character tag used in each log line; any other value gives
        /// "?".
        /// </summary>
        public static string GetMark(LogEventType _let)
        {
            switch (_let)
            {
                case LogEventType.Information:
                    return "i";

                case LogEventType.Warning:
                    return "!";

                case LogEventType.Error:
                    return "e";
            }

            return "?";
        }

        /// <summary>
        /// Appends one line of the form "[current time] [mark] message" to _LogPath, but only while
        /// _IsBurnIn is true. Calls made before a burn starts or after it ends are dropped, and
        /// write errors are ignored.
        /// </summary>
        public static void writeLogFile(LogEventType eventtype, string msg)
        {
            if (!_IsBurnIn)
            {
                return;
            }
            try
            {
                using (StreamWriter w = File.AppendText(_LogPath))
                {
                    string text = string.Format("[{0}] [{1}] {2}", DateTime.Now, GetMark(eventtype), msg);
                    w.WriteLine(text);
                    w.Close();
                }
            }
            catch (Exception)
            {   
            }
        }
        /// <summary>
        /// Builds the record list for the chosen scope, checking the radios in the order entire
        /// database, selected records, shown records, then starts the worker. The log is recreated
        /// on every click, before any question is asked.
        /// </summary>
        private void btnBurn_Click(object sender, RoutedEventArgs e)
        {
            _IsBurnIn = true;
            WindowMain.self._SoundPlayer.KillBASS();

            bool bEntireDatabase  = rb_EntireDatabase.IsChecked ?? false;
            bool bSelectedRecords = rb_SelectedRecords.IsChecked ?? false;
            bool bShownRecords    = rb_ShownRecords.IsChecked ?? false;

            lblInfo1.Content  = lblInfo1.ToolTip = "Please wait...";
            lblInfo2.Content  = lblInfo2.ToolTip = "Create file list";

            bool bCancelled   = false;

            createLogFile("BurnIn.log");
            writeLogFile(LogEventType.Information,   "Starting BurnIn...");
            if (bEntireDatabase)
            {
                // get id, description, samplerate, index, bits and syncpoint from the database
                if (WindowMain.ShowQuestion(                    
                    "Are you sure you want to Burn In Metadata for ALL the files in your Database??",
                    "When was the last time you backed up your audio files?  ;-)") == TaskDialogResult.Yes)
                {
                    // Only a Yes answer loads records; if the database fails to open, records is
                    // not assigned here.
                    DatabaseController dbc = new DatabaseController();
                    if (dbc.Open())
                    {
                        records = dbc.GetEntireDatabaseFileInfo();
                        dbc.Close();
                    }
                }
                else
                {
                    bCancelled = true;
                }
            }
            else if (bSelectedRecords)
            {
                // Uses the main window's own list of selected files.
                records = WindowMain.self.GetFilesInfo();
            }
            else if (bShownRecords)
            {
                // get id, description, samplerate, index, bits and syncpoint from the datagrid
                records = new List<SelectedRow>();
                // Rebuilds a SelectedRow from the columns of each row currently in the results
                // grid.
                foreach (DataRowView datarowView in WindowMain.self.dataGridResults.Items)
                {
                    DataRow dataRow    = datarowView.Row;
                    SelectedRow record = new SelectedRow();

                    record.id            = Convert.ToInt32(dataRow["id"].ToString());
                    record.sDescription  = dataRow["description"].ToString();
                    record.samplerate    = Convert.ToInt32(dataRow["sample_rate"].ToString());
                    record.index         = Convert.ToInt32(dataRow["index"].ToString());
                    record.bits          = Convert.ToInt32(dataRow["bit_depth"].ToString());
                    // A stored bit depth of 0 is treated as 16.
                    record.bits          = record.bits == 0? 16 : record.bits;
                    record.syncpoint     = Convert.ToInt64(dataRow["sync_point"].ToString());
                    record.has_region    = Convert.ToInt32(dataRow["has_region"].ToString());
                    record.sOriginator   = Convert.ToString(dataRow["originator"]);

                    records.Add(record);
                    record.channels      = Convert.ToInt32(dataRow["channels"].ToString());
                    record.sTrackTitle   = Convert.ToString(dataRow["track_title"]);

                    // A reversed or extracted preview points every row at the same temporary file
                    // in the app-data temp folder instead of the row's own file.
                    if (WindowMain.self.IsReversed)
                    {
                        record.sFolder     = WindowMain.self.substPath(WindowMain.self.appDataTemp);
                        record.sSourceFilename = WindowMain.self.strTempReversedFile;
                    }
                    else if (WindowMain.self.IsExtracted)
                    {
                        record.sFolder         = WindowMain.self.substPath(WindowMain.self.appDataTemp);
                        record.sSourceFilename = WindowMain.self.strTempExtractedFile;
                    }
                    else
                    {
                        record.sSourceFilename = dataRow["filename"].ToString();

                        // With a local cloud view and exactly one selected grid item, the folder
                        // is the cloud folder, which BurnInMetadata later skips. Otherwise the
                        // stored folder is decrypted and passed through substPath.
                        if (WindowMain.self.isLocalCloud && WindowMain.self.dataGridResults.SelectedItems.Count == 1)
                        {
                            record.sFolder = WindowMain.self.appDataCloud;
                        }
                        else
                        {
                            record.sFolder = WindowMain.self.substPath(Encryption.Decrypt(dataRow["folder"].ToString()));
                        }
                    }
                }
            }

            if (bCancelled)
            {
                writeLogFile(LogEventType.Information, "User is cancelled this operation");
                writeLogFile(LogEventType.Information, "End BurnIn");
                _IsBurnIn = false;
                return;
            }

            // An empty or missing list ends the attempt with an info-strip message and a beep.
            // _IsBurnIn is cleared on both early returns, so later log calls are dropped.
            if (records == null || records.Count == 0)
            {
                writeLogFile(LogEventType.Information, "Nothing found to Burn!!");
                writeLogFile(LogEventType.Information, "End BurnIn");
                WindowMain.self.ShowInfoStripMessage("Nothing found to Burn!!");
                SystemSounds.Beep.Play();
                _IsBurnIn = false;
                return;
            }

            // Reads the chunk choices now, before setViewState(true) disables the menus; the
            // worker sees only these copies.
            isIXML  = mnuItemIXML.IsChecked;
            isBext  = mnuBext.IsChecked;
            isLIST  = mnuLIST.IsChecked;
            isID3   = mnuID3.IsChecked;

            btnClose.Content    = "Cancel";
            btnBurn.Opacity     = 0.4;

            // This must come before the worker is created, since it sets backgroundWorker to null
            // and zeroes the counters.
            setViewState(true);

            lblInfo1.Content = lblInfo1.ToolTip = "Burning in Metadata ...";
            lblInfo2.Content = lblInfo2.ToolTip = "";
            
            total = records.Count;
            backgroundWorker                    = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.WorkerReportsProgress      = true;
            
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork             += backgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
            backgroundWorker.ProgressChanged    += backgroundWorker_ProgressChanged;
            
            // The list reaches BurnInMetadata through DoWorkEventArgs.Argument.
            backgroundWorker.RunWorkerAsync(records);
        }

        /// <summary>
        /// Runs on a pool thread. The return value of BurnInMetadata becomes the Result read on
        /// success. The summary line is logged before _IsBurnIn is cleared, so it is the last entry
        /// written.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            e.Result            = BurnInMetadata((List<SelectedRow>)e.Argument, bw, e);

            writeLogFile(LogEventType.Information, string.Format("End BurnIn {0} Successful, {1} Failed",
                                                             processed, searched - processed));

            _IsBurnIn = false;
          }

        /// <summary>
        /// Runs on the UI thread. UserState carries the file name reported by the loop, shortened
        /// to 32 characters for the label.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string s = (string)e.UserState;
            progressBar.Value = e.ProgressPercentage;
            lblInfo2.Content = Utils.TruncatePath(s, 32);
        }

        /// <summary>
        /// Walks the records in order, skipping without counting any that are in the cloud folder,
        /// missing on disk, or not WAV, AIFF or MP3. Cancellation is checked only for records past
        /// the first two checks; it then sets e.Cancel and stops. Progress is searched over the
        /// full record count, so skipped records keep it under 100: with 4 records of which 1 is
        /// missing, the last report is 3 * 100 / 4 = 75.
        /// </summary>
        private int BurnInMetadata(List<SelectedRow> records, BackgroundWorker worker, DoWorkEventArgs e)
        {
            int burned = 0;
            int count  = records.Count;
            List<SelectedRow> failedrec = new List<SelectedRow>();

            foreach (var record in records)
            {
                if (record.sFolder == WindowMain.self.appDataCloud)
                {
                    writeLogFile(LogEventType.Information, record.sFolder + " is Local cloud folder!");
                    continue;
                }
                if (!File.Exists(record.sFullPath))
                {
                    writeLogFile(LogEventType.Information, "There is no " + record.sFullPath);
                    continue;
                }

                if (worker.CancellationPending)
                {
                    writeLogFile(LogEventType.Information, "User is cancelled this operation!");
                    e.Cancel = true;
                    return searched;
                }

                var path   = record.sFullPath;
                bool bWAV  = Utils.isWaveFile(path);
                bool bAIF  = Utils.isAiffFile(path);
                bool bMP3  = Utils.isMP3File(path);

                if (!bWAV && !bAIF && !bMP3)
                {
                    writeLogFile(LogEventType.Information, path + " is not the Audio Format file.");
                    continue;
                }

                // Each attempted file counts once in searched, while burned grows only by a result
                // of 1, so searched minus burned is the failure count.
                searched++;
                int fileResult = BurnInMetadataForFile(record);
                burned += fileResult;
                processed = burned;
                double percentage = searched * 100.0 / count;

                worker.ReportProgress((int)percentage, record.sFilenameOnly);

                writeLogFile(LogEventType.Information, path + (fileResult == 1 ? " - Successful!" : " - Failed!"));
            }
            return burned;
        }

        /// <summary>
        /// Runs on the UI thread after the loop ends, and setViewState(false) fills the labels from
        /// the counters as they were updated during the loop. On error or cancellation
        /// backgroundWorker is still set, so btnClose_Clicked takes its cancel branch and only
        /// resets the button; the window stays open.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            setViewState(false);

            if (e.Error != null)
            {
                Utils.LogWrite(LogEventType.Information, "BurnInMetadata error " + e.Error.Message);
                btnClose_Clicked(null, null);
            }
            else if (e.Cancelled)
            {
                Utils.LogWrite(LogEventType.Warning, "BurnInMetadata cancelled");
                btnClose_Clicked(null, null);
            }
            else
            {
                // Result is read only on the success path, because reading it after an error or
                // cancellation throws.
                processed = (int)e.Result;
                Utils.LogWrite(LogEventType.Information, "BurnInMetadata finished");

                System.Media.SystemSounds.Beep.Play();
            }

            btnClose.Content = "Close";

            // Clearing these makes the Close button close the window again, and the next click
            // builds a fresh list.
            backgroundWorker = null;
            records          = null;

            if (processed < searched)   // There are some error(s) when burnInMetadata occurs.
            {
                string container = "BurnIn Complete! with a few errors ... 8(" + 
                    "\r\n\r\nYou can view the BurnIn.log at " + WindowMain.self.GetMyDocPath() + 
                    "\r\n\r\nOR just hold 'Ctrl' when clicking 'OK' to view it now.";

                MessageBoxResult _mr = MessageBox.Show(container);
                
                if (_mr == MessageBoxResult.OK)
                {
                    // Holding Ctrl while confirming opens the same BurnIn.log that createLogFile
                    // wrote, since both build the path from GetMyDocPath and "BurnIn.log".
                    bool bCtrlKeyDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

                    if (bCtrlKeyDown)
                    {
                        Process.Start("notepad.exe", string.Format("{0}", WindowMain.self.GetMyDocPath() + "BurnIn.log"));
                    }
                }
            }

            _IsBurned = true;
        }

        /// <summary>
        /// Returns 1 if at least one enabled writer counted as done, otherwise 0. Paths containing
        /// "dropbox" or "google drive" in any letter case return 0 at once, and so count as
        /// failures in BurnInMetadata.
        /// </summary>
        private int BurnInMetadataForFile(SelectedRow si)
        {
            bool return_value = true;
            {
                if (si.sFolder == WindowMain.self.appDataCloud)
                {
                    return 0;
                }
                string path = si.sFullPath;

                if (path.ToLower().Contains("dropbox") || 
                    path.ToLower().Contains("google drive"))
                {
                    writeLogFile(LogEventType.Information, path + " contains \"dropbox\" or \"google drive\".");
                    return 0;
                }

                bool bWAV  = Utils.isWaveFile(path);
                bool bAIF  = Utils.isAiffFile(path);
                bool bMP3  = Utils.isMP3File(path);

                Dictionary<string, string> record = null;                
                // The database read runs synchronously on the UI thread, so the worker waits until
                // it has the record.
                System.Windows.Application.Current.Dispatcher.Invoke((System.Action)(() =>
                {
                    DatabaseController dbc = new DatabaseController();
                    if(dbc.Open())
                    {
                        record = dbc.getRecordFromDB(si.id);
                        dbc.Close();
                    }
                }));

                // A missing or empty database record counts as a failure.
                if (record == null || record.Keys.Count == 0)
                {
                    writeLogFile(LogEventType.Information, "There is no " + path + " in Database!");
                    return 0;
                }

                // return_value is always true here, so each "|=" simply marks the file as done.
                // Bext and iXML apply only to WAV and AIFF, ID3 to all three formats. A writer
                // whose Open fails adds nothing, while a false FillFromRecord marks the file done
                // just like a successful write.
                bool return_ok = false;
                try
                {
                    if ((isBext && (bWAV || bAIF)))
                    {
                        using (BextTransferWriter tw = new BextTransferWriter())
                        {
                            if (tw.Open(path))
                            {
                                bool ret = tw.FillFromRecord(record);
                                if (ret == false)
                                {
                                    return_ok |= return_value;
                                }
                                else if (tw.Write())
                                {
                                    return_ok |= return_value;
                                }
                            }
                        }
                    }
                    if ((isID3 && (bWAV || bAIF || bMP3)))
                    {
                        using (ID3ChunkWriter mp3Writer = new ID3ChunkWriter(path))
                        {
                            bool ret = mp3Writer.FillFromRecord(record);
                            if (ret == false)
                            {
                                return_ok |= return_value;
                            }
                            else if (mp3Writer.Save())
                            {
                                return_ok |= return_value;
                            }
                        }
                    }
                    if ((isIXML && (bWAV || bAIF)))
                    {
                        using (iXMLTailWriter tw = new iXMLTailWriter())
                        {
                            if (tw.Open(path))
                            {
                                bool ret = tw.FillFromRecord(record);
                                if (ret == false)
                                {
                                    return_ok |= return_value;
                                }
                                else if (tw.Write())
                                {
                                    return_ok |= return_value;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception from a writer is logged to both the burn log and the
                    // application log. The file then returns 0, even if an earlier writer had
                    // already written.
                    writeLogFile(LogEventType.Information, String.Format("BurnInMetadataForFile :  Couldn't save metadata to file {0}\r\n{1}",
                                                             Path.GetFileName(path), e.ToString()));

                    Utils.LogWrite(LogEventType.Error, String.Format("BurnInMetadataForFile :  Couldn't save metadata to file {0}\r\n{1}",
                                                                 Path.GetFileName(path), e.ToString()));
                    return 0;
                }

                // With no chunk type enabled nothing sets return_ok, so every file counts as
                // failed.
                if (return_ok == false)
                    return 0;
                else
                    return 1;                
            }
        }
        /// <summary>
        /// Restores the main window dimmed in Window_Loaded, whichever way the dialog closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WindowMain.self.BlackOut(false);
        }
    }
}
