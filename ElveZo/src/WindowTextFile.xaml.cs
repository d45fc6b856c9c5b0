/*
 * Runs a dialog that exports database records to a delimited text file and imports such a file
 * back into the database. Export queries a DataTable on the UI thread, and then a BackgroundWorker
 * writes it through ToFile. Import parses the chosen file with ConvertFiletoDataTable, checks and
 * trims its columns with ValidateFile and btnImport_Click, and hands the table to a
 * BackgroundWorker that calls the database layer. Both paths share one static log file gated by
 * _IsImportAndExport, report progress into the same labels and progress bar, and restore the
 * buttons when their worker completes. Combo box choices are saved back to WindowMain.settings
 * once the window has loaded.
 */
using ElveZo.Configuration;
using Microsoft.Win32;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowTextFile.xaml
    /// </summary>
    public partial class WindowTextFile
    {

        #region General Routines

        /// <summary>
        /// Full path picked in btnChooseFile_Click. It is empty until then, and btnImport_Click
        /// refuses to start while it is empty.
        /// </summary>
        private string fileNameToImport = "";
        /// <summary>
        /// Static switch for writeLogFile: log lines are written only while it is true. Each
        /// operation sets it before createLogFile and clears it when its worker's DoWork ends, or
        /// when an import stops early after setting it.
        /// </summary>
        private static bool _IsImportAndExport = false;
        /// <summary>
        /// Remembers which operation finished last in this window: 1 after an import, 2 after an
        /// export, 0 before either. btnClose_Clicked uses it to pick which log to reveal when Ctrl
        /// is held.
        /// </summary>
        private int _IsCurrentState = 0;
        /// <summary>
        /// Full path of the current log file. createLogFile sets it, and every writeLogFile call
        /// uses it, including calls from worker threads.
        /// </summary>
        static private string _LogPath = "";
        public WindowTextFile()
        {
            InitializeComponent();
            // Windows Forms timer with an interval of 5000 ms. The Tick handler disables it, so
            // each time Enabled is set to true the progress display is reset once after the delay.
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 5000; // 5 secs
            _timer.Tick += new EventHandler(_timer_Tick);
            ignoreList = new List<string>();
        }

        /// <summary>
        /// Hides and clears the status labels and progress bar five seconds after a successful
        /// operation, then turns the timer off so it fires only once per start.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            lblInfo1.Visibility = Visibility.Hidden;
            lblInfo2.Visibility = Visibility.Hidden;
            progressBar.Visibility = Visibility.Hidden;
            progressBar.Value = 0;
            lblInfo1.Content = "";
            lblInfo2.Content = "";
            _timer.Enabled = false;
        }

        private readonly System.Windows.Forms.Timer _timer;

        #endregion

        #region EXPORT Routines

        /// <summary>
        /// Starts an export. It checks for a blocking state, resets ExportTextFile.log, and queries
        /// the rows on the UI thread behind a wait window. It then normalises the length column,
        /// asks for a target file, and hands the table to a BackgroundWorker. Nothing more happens
        /// if the query returns no rows or the save dialog is cancelled, although the log has
        /// already been reset by then.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Export is refused entirely while WindowMain reports this state. Nothing is logged
            // because the log has not been opened yet.
            if (WindowMain.self.IsUnPurchasedCP)
            {
                WindowMain.ShowMessage(LogEventType.Warning, "Window Text Import/Export", "An Unpurchased CloudPack is currently shown in the Results List.  Exporting is denied until that is cleared!", null);
                return;
            }

            lblInfo1.Content = "";
            lblInfo2.Content = "";
            progressBar.Value = 0;
            // Must be set before createLogFile and writeLogFile, because writeLogFile drops every
            // message while the flag is false.
            _IsImportAndExport = true;
            createLogFile("ExportTextFile.log");
            writeLogFile(LogEventType.Information, "Starting Export");

            WindowPleaseWait w = new WindowPleaseWait();
            w.txtProgress.Text = "Collecting Data...";
            w.Show();
            // Runs synchronously on the UI thread. The two combo values choose which records and
            // which fields the database layer returns.
            DataTable dtExport = WindowMain.self.dbc.SelectDataForExport(cmbRecords.SelectedValue.ToString(), cmbFields.SelectedValue.ToString());
            w.Close();

            if (dtExport.Rows.Count > 0)
            {
                #region Fix length For CSV Files - Start
                if (dtExport.Columns.Contains("length"))
                {
                    // Each non-empty length cell is rewritten. A value that already contains a
                    // colon is kept, except that a leading colon gets "00" in front (":30" becomes
                    // "00:30"). A value without a colon is parsed as an invariant-culture number,
                    // truncated to long and formatted by Utils.StringTimeForExport.
                    dtExport.Select("[length]<>''").ToList().ForEach(r => r["length"] = (System.Convert.ToString(r["length"]).Contains(":")) ? (System.Convert.ToString(r["length"]).Trim().StartsWith(":")) ? "00" + System.Convert.ToString(r["length"]).Trim() : r["length"] : Utils.StringTimeForExport((long)System.Convert.ToDouble(System.Convert.ToString(r["length"]), CultureInfo.InvariantCulture)));
                }
                #endregion Fix length For CSV Files - Start

                SaveFileDialog dlg = new SaveFileDialog();
                string selected = cmbFormat.SelectedValue.ToString();
                // Only the default extension and the filter follow the format. The separator is
                // chosen separately below, and a format value outside these three leaves the
                // dialog without a filter.
                switch (selected)
                {
                    case "csv":
                        dlg.DefaultExt = ".csv";
                        dlg.Filter = "CSV files (*.csv)|*.csv";
                        break;
                    case "tsv":
                        dlg.DefaultExt = ".tsv";
                        dlg.Filter = "TSV files (*.tsv)|*.tsv";
                        break;
                    case "txt":
                        dlg.DefaultExt = ".txt";
                        dlg.Filter = "TXT files (*.txt)|*.txt";
                        break;
                }

                bool? result = dlg.ShowDialog();
                // ShowDialog returns true only when the user confirmed a file name, so cancelling
                // ends the export here.
                if ((bool)result)
                {
                    string selectedSep = "";
                    string selectedSepseletedValue = cmbSeparator.SelectedValue.ToString();
                    // Maps the combo value to the separator text. An unknown value leaves the
                    // separator empty, and ToFile then writes that empty string between fields.
                    switch (selectedSepseletedValue)
                    {
                        case "comma":
                            selectedSep = ",";
                            break;
                        case "tab":
                            selectedSep = "\t";
                            break;
                        case "semicolon":
                            selectedSep = ";";
                            break;
                    }
                    // This wait window is passed to the worker inside the parameters so that the
                    // completion handler can close it on the UI thread.
                    WindowPleaseWait progressBarPopup = new WindowPleaseWait();
                    progressBarPopup.txtProgress.Text = "Exporting File...";
                    progressBarPopup.Show();
                    BackgroundWorker backgroundWorker = new BackgroundWorker();
                    backgroundWorker.WorkerReportsProgress = true;
                    backgroundWorker.WorkerSupportsCancellation = true;
                    backgroundWorker.DoWork += backgroundWorkerExport_DoWork;
                    backgroundWorker.RunWorkerCompleted += backgroundWorkerExport_RunWorkerCompleted;
                    backgroundWorker.ProgressChanged += backgroundWorkerExport_ProgressChanged;
                    lblInfo1.Visibility = Visibility.Visible;
                    lblInfo2.Visibility = Visibility.Visible;
                    progressBar.Visibility = Visibility.Visible;
                    // Only the export button is disabled here; the completion handler re-enables
                    // both buttons.
                    btnExport.IsEnabled = false;
                    btnExport.Opacity = .2;
                    // The ExportImportParams instance is shared. ToFile updates its successCount
                    // and passes the same instance both to ReportProgress and back as the result.
                    backgroundWorker.RunWorkerAsync(new ExportImportParams { data = dtExport, seperator = selectedSep, filePath = dlg.FileName, waitWindow = progressBarPopup });
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress call from ToFile. The count is read from
        /// the shared parameter object, so it can already be ahead of the percentage reported with
        /// it.
        /// </summary>
        private void backgroundWorkerExport_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var parms = (ExportImportParams)e.UserState;
            lblInfo1.Content = $"{parms.successCount} records Exported!!";
            lblInfo2.Content = $"Progress {e.ProgressPercentage}%";
            progressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Closes the wait window, then reports the outcome. An error is shown and written to the
        /// application log, a cancellation is only logged, and a success shows the count, starts
        /// the five-second reset timer and opens Explorer with the file selected. Afterwards both
        /// buttons are restored, and if any rows failed the user is told where ExportTextFile.log
        /// is.
        /// </summary>
        private void backgroundWorkerExport_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //this is the UI thread
            var parm = (ExportImportParams)e.Result;
            if (parm != null)
            {
                parm.waitWindow.Close();
            }
            SystemSounds.Beep.Play();
            string resultMessage;
            if (e.Error != null)
            {
                resultMessage = e.Error.Message ?? "";
                WindowMain.ShowError("WindowTextFile.backgroundWorker_RunWorkerCompleted", resultMessage);
                Utils.LogWrite(LogEventType.Error,
                    "WindowTextFile.backgroundWorker_RunWorkerCompleted: " + resultMessage);
            }
            else if (e.Cancelled)
            {
                resultMessage = @"User cancel delete operation";
                Utils.LogWrite(LogEventType.Warning, resultMessage);
            }
            else
            {
                resultMessage = @"Export operation succesfully completed";
                Utils.LogWrite(LogEventType.Information, resultMessage);
                lblInfo1.Visibility = Visibility.Visible;
                lblInfo1.Content = $"{parm.successCount} records Exported!!";
                _timer.Enabled = true;
                WindowMain.self.ShowInfoStripMessage("File Exported!!");
                // The /select switch makes Explorer open the containing folder with the file
                // highlighted. The path is quoted so that spaces in it survive.
                Process.Start("explorer.exe", string.Format("/select, \"{0}\"", parm.filePath));
            }
            btnImport.IsEnabled = true;
            btnImport.Opacity = 1;
            btnExport.IsEnabled = true;
            btnExport.Opacity = 1;
            if (parm.failureCount > 0)
            {
                string resultMessageIconFont = "Text File Export Complete! with a few errors" + " ... 8" + "(" + "\r\n\r\nYou can view the ExportTextFile.log file at " + WindowMain.self.GetMyDocPath() +
                                               "\r\n\r\nOR just hold 'Ctrl' when clicking 'OK' to view it now.";

                // The Ctrl key state is read after the message box closes, so Ctrl must still be
                // held at the moment OK is pressed.
                MessageBoxResult result = MessageBox.Show(resultMessageIconFont);
                if (result == MessageBoxResult.OK)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        Process.Start("notepad.exe", $"{WindowMain.self.GetMyDocPath() + "ExportTextFile.log"}");
                    }
                }
            }
            // Marks export as the last operation, so that Ctrl+Close reveals ExportTextFile.log.
            _IsCurrentState = 2;
        }

        /// <summary>
        /// Runs on the worker thread. ToFile handles cancellation itself and returns the parameter
        /// object, which becomes e.Result for the completion handler.
        /// </summary>
        private void backgroundWorkerExport_DoWork(object sender, DoWorkEventArgs e)
        {
            // get all the worker thread and arguments
            var worker = sender as BackgroundWorker;
            //call our export routine
            e.Result = ToFile((ExportImportParams)e.Argument, worker, e);
            // Clearing the flag here means later writeLogFile calls, from either thread, are
            // ignored until the next operation sets it again.
            writeLogFile(LogEventType.Information, "End Export");
            _IsImportAndExport = false;
        }

        #endregion

        #region IMPORT Routines

        /// <summary>
        /// Once an import worker exists, the button acts only on it. A running import is asked to
        /// cancel and the window stays open, while an idle worker lets the window close. The Ctrl
        /// branch below is reached only while no import worker has been created in this window.
        /// </summary>
        private void btnClose_Clicked(object sender, RoutedEventArgs e)
        {
            if (backgroundWorkerImport != null)
            {
                if (backgroundWorkerImport.IsBusy)
                {
                    // CancelAsync only raises CancellationPending. The window stays open, and the
                    // import completion handler later sets the button text back to Close.
                    backgroundWorkerImport.CancelAsync();
                }
                else
                {
                    Close();
                }
                return;
            }
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                string logFileName = "ImportTextFile.log";
                // Chooses the log that matches the last finished operation. State 0 gives an empty
                // name, and then nothing is opened.
                if (_IsCurrentState == 1)
                {
                    logFileName = "ImportTextFile.log";
                }
                else if (_IsCurrentState == 2)
                {
                    logFileName = "ExportTextFile.log";
                }
                else
                {
                    logFileName = "";
                }
                if (logFileName != "")
                {
                    Process.Start("explorer.exe", $"/select, {WindowMain.self.GetMyDocPath() + logFileName}");
                }
            }
            Close();
        }

        /// <summary>
        /// Resets the named log file in the folder returned by GetMyDocPath, creating that folder
        /// if needed. The folder string and the file name are joined by plain concatenation. The
        /// file is truncated to zero length and then starts with a line of 80 asterisks followed by
        /// an empty line. Any failure while writing is swallowed, so the operation goes on without
        /// a log.
        /// </summary>
        public static void createLogFile(string path)
        {
            //Prov path for Log file
            string strLogPath = WindowMain.self.GetMyDocPath();
            if (!Directory.Exists(strLogPath))
            {
                Directory.CreateDirectory(strLogPath);
            }
            // Path.GetFileName drops any directory part of the argument, so only the bare name is
            // placed in the documents folder.
            _LogPath = strLogPath + Path.GetFileName(path);
            try
            {
                using (FileStream fs = new FileStream(_LogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    // OpenOrCreate keeps an existing file, so its length is cut to zero to discard
                    // the previous run's lines.
                    fs.SetLength(0);
                }
                string seprator = string.Empty;
                // Padding an empty string to width 80 with '*' gives 80 asterisks.
                seprator = seprator.PadLeft(80, '*');
                using (StreamWriter sw = File.AppendText(_LogPath))
                {
                    sw.WriteLine(seprator);
                    sw.WriteLine("");
                    sw.Close();
                }
            }
            catch {}
        }

        /// <summary>
        /// Returns the one character written in brackets in each log line: "i", "!", "e", or "?"
        /// for any other event type.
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
                default:
                    return "?";
            }
        }

        /// <summary>
        /// Appends one line of the form "[timestamp] [mark] message" to the file at _LogPath. The
        /// timestamp is DateTime.Now in the current culture's default format. The file is opened
        /// and closed for every line, so the UI thread and the worker threads each write through a
        /// separate short-lived writer. Failures such as a locked file are ignored.
        /// </summary>
        public static void writeLogFile(LogEventType eventtype, string msg)
        {
            // Outside an import or export no line is written, even when _LogPath still names an
            // earlier file.
            if (_IsImportAndExport == false) return;

            try
            {
                using (var sw = File.AppendText(_LogPath))
                {
                    string log = $"[{DateTime.Now}] [{GetMark(eventtype)}] {msg}";
                    sw.WriteLine(log);
                    sw.Close();
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Starts an import of the chosen file. It resolves the separator, resets
        /// ImportTextFile.log and parses the file. It stops early on cancellation, on no rows, or
        /// on missing mandatory columns, reports lines that could not be parsed, and drops the
        /// columns listed by ValidateFile. Finally it runs the database insert on a
        /// BackgroundWorker. Each early return after the log flag is set also clears it.
        /// </summary>
        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(fileNameToImport))
            {
                SystemSounds.Beep.Play();
                lblFile.Content = "SELECT A FILE FIRST!!";
                WindowMain.self.SetMark("No File Selected!!");
                return;
            }
            string selectedSep = "";
            string selectedSepsSelectedValue = cmbSeparatorImport.SelectedValue.ToString();
            // Same mapping as for export. The combo value was preset by btnChooseFile_Click from
            // the extension and the first line, and for .txt files the user can change it.
            switch (selectedSepsSelectedValue)
            {
                case "comma":
                    selectedSep = ",";
                    break;
                case "tab":
                    selectedSep = "\t";
                    break;
                case "semicolon":
                    selectedSep = ";";
                    break;
            }
            _IsImportAndExport = true;
            createLogFile("ImportTextFile.log");
            writeLogFile(LogEventType.Information, "Starting Import");
            // These flags come from the header check in btnChooseFile_Click. The combo change
            // below happens after selectedSep was read, so this run still uses the separator
            // computed above.
            if (isSMShouldUsed)
            {
                WindowMain.ShowMessage(LogEventType.Information, "This looks it came from a rival program Eeeehhhh??  8) \r\nWe will try and match their fields to ours ABOOUT as close as possible...haha", "Non-Compatible fields with be ignored.", null);
                cmbSeparatorImport.SelectedValue = "tab";
                this.cmbSeparatorImport.IsEnabled = false;
                this.cmbSeparatorImport.Opacity = 0.4;
            }
            else if (isNMShouldUsed)
            {
                WindowMain.ShowMessage(LogEventType.Information, "Migration von einem 'Rival Programm Jaaaaa?   How's my German?  8) \r\nWe will try to match this 'Rival' program's fields to ours as close as possible.", "Non-Compatible fields with be ignored.", null);
            }
            List<string> listBadRows = new List<string>();
            WindowPleaseWait w = new WindowPleaseWait();
            w.txtProgress.Text = "Reading file...";
            w.Show();

            // Parsing runs on the UI thread behind a wait window. badRows receives the raw text of
            // lines that could not become a row, and bCancel is set inside the call when the user
            // cancels a folder prompt.
            var data = ConvertFiletoDataTable(fileNameToImport, selectedSep, ref listBadRows);
            w.Close();
            // A cancelled folder prompt abandons the import without a message, and no "End Import"
            // line is written.
            if (bCancel)
            {
                _IsImportAndExport = false;
                return;
            }
            if (data.Rows.Count == 0)
            {
                writeLogFile(LogEventType.Information, "Import Issue:No records found to import.");
                writeLogFile(LogEventType.Information, "End Import");
                WindowMain.ShowMessage(LogEventType.Information, "Import Issue:", "No records found to import.", null);
                _IsImportAndExport = false;
                return;
            }
            // ValidateFile also rebuilds ignoreList, which is used below, so it must run before
            // the column removal.
            if (!ValidateFile(data))
            {
                writeLogFile(LogEventType.Information, "End Import");
                if (isSMShouldUsed)
                {
                    WindowMain.ShowMessage(LogEventType.Information, "Import Issue:", "All Mandatory columns NOT Found!!\r\n\r\n[FilePath] and [Filename] are required columns from this 'Rival' program to relink files.\r\nGo back to it and show these columns before Exporting a text file to fix this problem.", null);
                }
                else if (isNMShouldUsed)
                {
                    WindowMain.ShowMessage(LogEventType.Information, "Import Issue:", "Mandatory column NOT Found!!\r\n\r\n[Path] is required column from this 'Rival' program to relink files.\r\nGo back to it and show these columns before Exporting a text file to fix this problem.", null);
                }
                else
                {
                    WindowMain.ShowMessage(LogEventType.Information, "Import Issue:", "All Mandatory columns NOT Found!!\r\n\r\n[folder] and [filename] are required columns to relink files.\r\nPerhaps you choose the wrong 'Separator'?", null);
                }
                _IsImportAndExport = false;
                return;
            }

            if (listBadRows.Count > 0)
            {
                string strMsg = string.Join(Environment.NewLine, listBadRows.ToArray());
                // For the isSMShouldUsed format, bad lines are neither logged nor shown. strMsg
                // serves only for the emptiness test.
                if (!isSMShouldUsed && strMsg.Length > 0)
                {
                    writeLogFile(LogEventType.Information, "Import Issue:" + String.Format("Following record(s) have a problem, will be skipped while importing --- \n\n{0}", string.Join(Environment.NewLine, listBadRows.ToArray())));
                    WindowMain.ShowMessage(LogEventType.Information, "Import Issue:", String.Format("Following record(s) have a problem, will be skipped while importing --- \n\n{0}", string.Join(Environment.NewLine, listBadRows.ToArray())), null);
                }
            }


            // Columns with no mapped name are dropped from the table, so the insert sees only
            // known fields. Removing "recid", "type", "start" and "isdimmed" afterwards edits only
            // the list; if those columns were listed, they have already left the table.
            if (ignoreList.Count > 0)
            {
                foreach (string column in ignoreList)
                {
                    data.Columns.Remove(column);
                }
                ignoreList.Remove("recid");
                ignoreList.Remove("type");
                ignoreList.Remove("start");
                ignoreList.Remove("isdimmed");
            }
            // Gives the close button its cancel role: while the worker is busy, btnClose_Clicked
            // calls CancelAsync instead of closing.
            btnClose.Content = "Cancel";
            
            // Add the Event Handler for Worker thread
            backgroundWorkerImport = new BackgroundWorker();
            backgroundWorkerImport.WorkerReportsProgress = true;
            backgroundWorkerImport.WorkerSupportsCancellation = true;
            backgroundWorkerImport.DoWork += backgroundWorkerImport_DoWork;
            backgroundWorkerImport.RunWorkerCompleted += backgroundWorkerImport_RunWorkerCompleted;
            backgroundWorkerImport.ProgressChanged +=
                backgroundWorkerImport_ProgressChanged;
            lblInfo1.Visibility = Visibility.Visible;
            lblInfo2.Visibility = Visibility.Visible;
            progressBar.Visibility = Visibility.Visible;
            progressBar.Value = 0;
            // importId starts at 0. The progress handler shows merge wording while it is 0 and
            // import wording once it holds any other value.
            var ImportParms = new ExportImportParams
            {
                data = data,
                importId = 0,
                filePath = fileNameToImport,
                linkOnlyFileName = chkRelinkToFilenames.IsChecked==true && chkRelinkToFilenames.Visibility==Visibility.Visible
            };
            // The "new" choice sets shouldCreateImport; any other value passes false.
            if (cmbImport.SelectedValue.ToString().Equals("new"))
            {
                ImportParms.shouldCreateImport = true;
            }
            else
            {
                ImportParms.shouldCreateImport = false;
            }

            btnImport.IsEnabled = false;
            btnImport.Opacity = .2;
            backgroundWorkerImport.RunWorkerAsync(ImportParms);
        }

        /// <summary>
        /// The UserState object is the one the worker keeps updating. The label texts are set later
        /// through WindowMain's dispatcher, so they show the counts at that later moment. The
        /// progress bar is set directly.
        /// </summary>
        private void backgroundWorkerImport_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            //this is the UI thread
            var parms = (ExportImportParams)e.UserState;
            if (parms.importId == 0)
            {
                WindowMain.self.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lblInfo1.Content = $"{parms.successCount} Records Merged";
                    lblInfo2.Content = $"{parms.failureCount} Records failed to Link.";
                }));
            }
            else
            {
                WindowMain.self.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lblInfo1.Content = $"{parms.successCount} Records Imported";
                    lblInfo2.Content = $"{parms.failureCount} Records Failed!!";
                }));
            }
            progressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Restores the close button, then handles the outcome. The result object is read only when
        /// there was neither an error nor a cancellation, and in those two cases the status display
        /// is hidden at once. On success the imports list is reloaded, results are refilled only
        /// when some file ids were updated, and the five-second reset timer starts. A failure count
        /// above zero shows an error that names ImportTextFile.log.
        /// </summary>
        private void backgroundWorkerImport_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //this is the UI thread
            btnClose.Content = "Close";
            SystemSounds.Beep.Play();
            var resultParam = (e.Error == null && !e.Cancelled) ? (ExportImportParams)e.Result : null;
            string resultMessage;
            if (e.Error != null)
            {
                resultMessage = e.Error.Message ?? "";
                WindowMain.ShowError("WindowTextFile.backgroundWorkerImport_RunWorkerCompleted", resultMessage);
                Utils.LogWrite(LogEventType.Error,
                    "backgroundWorkerImport_RunWorkerCompleted: " + resultMessage);
                lblInfo1.Visibility = Visibility.Hidden;
                lblInfo2.Visibility = Visibility.Hidden;
                progressBar.Visibility = Visibility.Hidden;
            }
            else if (e.Cancelled)
            {
                resultMessage = @"User Canceled Import operation";
                Utils.LogWrite(LogEventType.Warning, resultMessage);
                lblInfo1.Visibility = Visibility.Hidden;
                lblInfo2.Visibility = Visibility.Hidden;
                progressBar.Visibility = Visibility.Hidden;
            }
            else
            {
                resultMessage = @"Import operation succesfully completed";
                Utils.LogWrite(LogEventType.Information, resultMessage);
                _timer.Enabled = true;
                WindowMain.self.ShowInfoStripMessage("Text File imported!");
                WindowMain.self.ReadImports();
                if (resultParam.updatedFileIds.Count > 0)
                {
                    WindowMain.self.FillResults(false);
                }
            }
            btnImport.IsEnabled = true;
            btnImport.Opacity =1;
            btnExport.IsEnabled = true;
            btnExport.Opacity = 1;
            if (resultParam != null && resultParam.failureCount > 0)
            {
                string resultMessageIconFont = "Text File Importing Complete! with a few errors" + " ... 8" + "(" + "\r\n\r\nYou can view the ImportTextFile.log file at " + WindowMain.self.GetMyDocPath() +
                                               "\r\n\r\nOR just hold 'Ctrl' when clicking 'OK' to view it now.";
                WindowMain.ShowError("Text Import/Export", resultMessageIconFont);
                // Ctrl is sampled after ShowError returns, so holding it while dismissing that
                // message opens the log in Notepad.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    Process.Start("notepad.exe", $"{WindowMain.self.GetMyDocPath() + "ImportTextFile.log"}");
                }
            }
            // Marks import as the last finished operation, even after an error or a cancellation.
            _IsCurrentState = 1;
        }

        /// <summary>
        /// Runs on the worker thread. The database layer returns the parameter object with the
        /// final counts, which are logged before logging is switched off.
        /// </summary>
        private void backgroundWorkerImport_DoWork(object sender, DoWorkEventArgs e)
        {
            // get all the worker thread and arguments
            var worker = (BackgroundWorker)sender;
            //call our import routine
            e.Result = WindowMain.self.dbc.insertDataFromDataTable((ExportImportParams)e.Argument, worker, e);
            ExportImportParams parms = (ExportImportParams)e.Result;
            writeLogFile(LogEventType.Information, "End Import" + " \t\t" + parms.successCount.ToString() + " - Successful, " + parms.failureCount.ToString() + " - Failure");
            _IsImportAndExport = false;
        }

        #endregion
        #region COMMON Routines

        /// <summary>
        /// Dims the main window, moves this window up and left, and loads the combo boxes and the
        /// checkbox from WindowMain.settings. selectionShouldCall stays false until these
        /// assignments are done, so the selection handlers do not write the values straight back.
        /// cmbImport_SelectionChanged is then called once by hand to set the relink checkbox
        /// visibility.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowMain.self.BlackOut(true);
            Window.Top = Window.Top - 100;
            Window.Left = Window.Left - 20;
            txtInfo.Visibility = Visibility.Hidden;
            // The import separator is not restored from settings. It always starts as tab, and
            // btnChooseFile_Click changes it.
            cmbSeparatorImport.SelectedValue = "tab";
            cmbImport.SelectedValue = WindowMain.settings.ImportDestinationSelected;
            cmbFormat.SelectedValue = WindowMain.settings.ExportFormatSelected;
            cmbSeparator.SelectedValue = WindowMain.settings.ExportSeperatorSelected;
            cmbRecords.SelectedValue = WindowMain.settings.ExportRecordsSelected;
            cmbFields.SelectedValue = WindowMain.settings.ExportFieldsSelected;
            lblInfo1.Content = "";
            lblInfo2.Content = "";
            progressBar.Visibility = Visibility.Hidden;
            progressBar.Value = 0;
            // Init Checkbox to whats in the Settings file
            this.chkIncludeMandatory.IsChecked = WindowMain.settings.IsIncludeMandatoryColumnForExport;

            // The cases depend on the combo's item order: index 0 is txt, 1 is csv and 2 is tsv.
            // Only txt lets the user pick a separator.
            switch (cmbFormat.SelectedIndex)
            {
                case 0: // TXT
                    this.cmbSeparator.IsEnabled = true;
                    this.cmbSeparator.Opacity = 1;
                    break;
                case 1: // CSV
                    this.cmbSeparator.IsEnabled = false;
                    this.cmbSeparator.Opacity = 0.4;
                    break;
                case 2: // TSV
                    this.cmbSeparator.IsEnabled = false;
                    this.cmbSeparator.Opacity = 0.4;
                    break;
            }
            selectionShouldCall = true;

            //If the Export on 'ALL Fields is selected, then the you can't possibly UN-Include it because the user chose all.
            //Don't show the Checkbox then, otherwise show it... 
            if (WindowMain.settings.ExportFieldsSelected == "all")
            {
                // Only the opacity is set here, whereas cmbFields_SelectionChanged also toggles
                // IsEnabled.
                this.chkIncludeMandatory.Opacity = 0;
            }
            else
            {
                this.chkIncludeMandatory.Opacity = 1;
            }

            this.cmbImport_SelectionChanged(null,null);
        }

        public void ShowDialog(Window owner)
        {
            this.Owner = owner;
            base.ShowDialog();
        }
        /// <summary>
        /// Despite its name, this also calls ShowDialog, so it blocks just like ShowDialog(owner).
        /// </summary>
        public void Show(Window owner)
        {
            this.Owner = owner;
            base.ShowDialog();
        }

        /// <summary>
        /// Writes the table to param.filePath as a header line of column names joined by the
        /// separator, then one line per row. Cancellation is checked before each header column,
        /// each row and each cell; when it is set, the method sets e.Cancel and returns at once.
        /// Exceptions are logged and shown, and the same parameter object is returned in every
        /// case.
        /// </summary>
        public ExportImportParams ToFile(ExportImportParams param, BackgroundWorker worker, DoWorkEventArgs e)
        {
            // Setting the result first makes the parameter object available even when the method
            // returns early on cancellation.
            e.Result = param;
            // A column whose lowercased name is found in this comma-joined string is written as a
            // number. The test is a substring search over the whole string.
            string strTimeColumns = "start,bit_depth,channels,sample_rate,timecode,index,rating,sync_point,has_region";
            try
            {
                StreamWriter oStreamWriter = new StreamWriter(param.filePath, false);

                int progressPercentage = 0;
                int progressPercentageOld = 0;

                // export header!
                for (int i = 0; i < param.data.Columns.Count; i++)
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        return param;
                    }
                    // Header names are written as they are, without quoting, even when a name
                    // contains the separator.
                    oStreamWriter.Write(param.data.Columns[i]);
                    if (i < param.data.Columns.Count - 1)
                    {
                        oStreamWriter.Write(param.seperator);
                    }
                }
                oStreamWriter.Write(oStreamWriter.NewLine);
                // export data!
                foreach (DataRow drow in param.data.Rows)
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        writeLogFile(LogEventType.Information, "User is cancelled this operation.");
                        return param;
                    }

                    for (int i = 0; i < param.data.Columns.Count; i++)
                    {
                        if (worker.CancellationPending)
                        {
                            writeLogFile(LogEventType.Information, "User is cancelled this operation.");
                            e.Cancel = true;
                            return param;
                        }
                        // A DBNull cell writes nothing, which leaves two separators next to each
                        // other.
                        if (!Convert.IsDBNull(drow[i]))
                        {
                            string value = drow[i].ToString();
                            // Every double quote is removed, so a value wrapped in quotes below
                            // never contains a quote that would need escaping.
                            value = value.Replace("\"", ""); //first we remove any double quotes

                            //Fix for the NLE programs and their angoying time code format
                            if (strTimeColumns.Contains(param.data.Columns[i].ColumnName.ToLower()))
                            {
                                // Colons become dots before the value is parsed with the current
                                // culture. Text that still does not parse, such as "n/a", leaves
                                // val at 0 and is written as 0.
                                value = value.Replace(":", ".");
                                double val;
                                double.TryParse(value, out val);
                                value = val.ToString();
                                oStreamWriter.Write(value);
                            }
                            else if (value.Contains(param.seperator) || value.Contains("\r\n") || value.Contains("\n") || value.Contains("\r")) // then enclose in quotes if the field contains a \r, \n or \r\n
                            {
                                value = $"\"{value}\"";
                                oStreamWriter.Write(value);
                            }
                            else
                            {
                                oStreamWriter.Write(value);
                            }
                        }
                        if (i < param.data.Columns.Count - 1)
                        {
                            oStreamWriter.Write(param.seperator);
                        }
                    }
                    oStreamWriter.Write(oStreamWriter.NewLine);

                    param.successCount = param.successCount + 1;
                    // Each row is logged by its "filename" cell, or by its row number when the
                    // table has no such column.
                    writeLogFile(LogEventType.Information, (param.data.Columns.Contains("filename") ? drow["filename"]?.ToString() : "Row " + param.successCount) + " - Successful!");
                    // successCount * 100 / Rows.Count is integer division. For example, row 3 of 7
                    // gives 300 / 7 = 42; adding 0.05 gives 42.05, which the cast turns back into
                    // 42. The last row gives exactly 100.
                    progressPercentage = (int)((0.05) + (param.successCount * 100 / param.data.Rows.Count));
                    worker.ReportProgress(progressPercentage, param);

                    // The worker sleeps 1 ms only when the whole-number percentage rises, which
                    // can happen at most 100 times per export.
                    if (progressPercentageOld < progressPercentage)
                    {
                        System.Threading.Thread.Sleep(1);
                    }

                    progressPercentageOld = progressPercentage;
                }
                oStreamWriter.Close();
            }
            catch (Exception ex)
            {
                writeLogFile(LogEventType.Information, "SaveFile:Error while saving data to file" + ex.Message);
                WindowMain.ShowError("SaveFile:Error while saving data to file", ex.Message);
            }
            return param;
        }
        /// <summary>
        /// Reads only the first record of the file with TextFieldParser, honouring double-quoted
        /// fields. It returns that record's first field lowercased and trimmed, or an empty string
        /// when the record has no fields.
        /// </summary>
        public string checkFirstColumnFromFile(string strFilePath, string seperator)
        {
            var header = new StreamReader(strFilePath);
            string name = "";
            using (var parse = new Microsoft.VisualBasic.FileIO.TextFieldParser(header))
            {
                parse.HasFieldsEnclosedInQuotes = true;
                parse.SetDelimiters(seperator);
                string[] fields = parse.ReadFields();
                if (fields.Length > 0)
                {
                    name = fields[0].ToLower().Trim();
                }
            }
            return name;
        }

        /// <summary>
        /// Chooses an encoding from a byte order mark at the start of the file. A file shorter than
        /// 4 bytes keeps Encoding.Default, and a longer file without a recognised mark is treated
        /// as UTF-8. The UTF-32 marks are tested before the UTF-16 ones because the UTF-32
        /// little-endian mark FF FE 00 00 begins with the UTF-16 little-endian mark FF FE.
        /// </summary>
        public System.Text.Encoding detectTextEncoding(string filename)
        {
            Encoding enc = Encoding.Default;
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs, new ASCIIEncoding()))
            {
                // ReadBytes returns fewer than 40 bytes for a shorter file rather than failing. At
                // most the first four bytes are examined.
                byte[] BOM = br.ReadBytes(40);

                if (BOM.Length >= 4)
                {
                    if (BOM.Length >= 4 && BOM[0] == 0x00 && BOM[1] == 0x00 && BOM[2] == 0xFE && BOM[3] == 0xFF) //UTF-32BE  
                    {
                        enc = Encoding.GetEncoding("utf-32BE");
                    }
                    else if (BOM.Length >= 4 && BOM[0] == 0xFF && BOM[1] == 0xFE && BOM[2] == 0x00 && BOM[3] == 0x00) //UTF-32LE  
                    {
                        enc = Encoding.UTF32;
                    }
                    else if (BOM.Length >= 2 && BOM[0] == 0xFE && BOM[1] == 0xFF) //big-endian  
                    {
                        enc = Encoding.BigEndianUnicode;
                    }
                    else if (BOM.Length >= 2 && BOM[0] == 0xFF && BOM[1] == 0xFE) //little-endian  
                    {
                        enc = Encoding.Unicode;
                    }
                    else if (BOM.Length >= 3 && BOM[0] == 0xEF && BOM[1] == 0xBB && BOM[2] == 0xBF) //UTF-8  
                    {
                        enc = Encoding.UTF8;
                    }
                    else if (BOM.Length >= 3 && BOM[0] == 0x2B && BOM[1] == 0x2F && BOM[2] == 0x76) //UTF-7  
                    {
                        enc = Encoding.UTF7;
                    }
                    else
                    {
                        enc = Encoding.UTF8;
                    }
                }
                return enc;
            }
        }

        /// <summary>
        /// Counts the fields of a line when separators inside double-quoted text must not split a
        /// field. The line is split on every separator character. The segments from an opening
        /// quote up to the segment that balances the quote count are glued back together and
        /// counted once. For `a,"b,c",d` with a comma, the segments give counts 1 for a, 2 once c"
        /// balances the quotes, and 3 for d.
        /// </summary>
        public int GetElementNumFromQueoteString(string quoteString, string seperator)
        {
            int shouldCount = 0;
            int index = 0;
            bool hasStarted = false;
            bool isquoteFound = false;
            // Splitting on seperator.ToArray() treats each character of the separator as a
            // separator of its own.
            string[] tempArr = quoteString.Split(seperator.ToArray());
            string strTemp = "";
            foreach (string s in tempArr)
            {
                index = s.IndexOf("\"");
                if (index >= 0)
                {
                    isquoteFound = !isquoteFound;
                    if (isquoteFound)
                    {
                        hasStarted = true;
                        strTemp = s;
                        var countCurrent = strTemp.Split('\"').Length - 1;
                        // An odd quote count in the glued text means the quoted field continues
                        // into the next segment. A segment holding both quotes, such as "x", is
                        // therefore counted at once.
                        if (countCurrent % 2 != 0)
                        {
                            continue;
                        }
                        isquoteFound = false;
                    }
                    else
                    {
                        strTemp = strTemp + seperator + s;
                        var countCurrent = strTemp.Split('\"').Length - 1;
                        if (countCurrent % 2 != 0)
                        {
                            isquoteFound = true;
                            continue;
                        }
                    }
                }
                if (isquoteFound)
                {
                    strTemp = strTemp + seperator + s;
                }
                else
                {
                    if (hasStarted)
                    {
                        strTemp = strTemp.Replace("\"", "");
                        hasStarted = false;
                        isquoteFound = false;
                        strTemp = "";
                    }
                    shouldCount++;
                }
            }
            return shouldCount;
        }

        /// <summary>
        /// Walks the line exactly like GetElementNumFromQueoteString, but also stores each field in
        /// elements. A glued quoted field is stored with all its quotes removed, and a plain
        /// segment is stored as it is. Fields beyond the array length are counted but not stored,
        /// so the caller compares the returned count with the array length. For `a,"b,c",d` and
        /// three slots, the array becomes a, b,c and d, and the method returns 3.
        /// </summary>
        public int GetElementFromQueote(string quoteString, string seperator, string[] elements)
        {
            int shouldCount = 0;
            bool hasStarted = false;
            bool isquoteFound = false;
            string strTemp = "";
            string[] tempArr = quoteString.Split(seperator.ToArray());
            int index = 0;
            foreach (string s in tempArr)
            {
                index = s.IndexOf("\"");
                if (index >= 0)
                {
                    isquoteFound = !isquoteFound;
                    if (isquoteFound)
                    {
                        hasStarted = true;
                        strTemp = s;
                        var countCurrent = strTemp.Split('\"').Length - 1;
                        if (countCurrent % 2 != 0)
                        {
                            continue;
                        }
                        isquoteFound = false;
                    }
                    else
                    {
                        strTemp = strTemp + seperator + s;
                        var countCurrent = strTemp.Split('\"').Length - 1;
                        if (countCurrent % 2 != 0)
                        {
                            isquoteFound = true;
                            continue;
                        }
                    }
                }
                if (isquoteFound)
                {
                    strTemp = strTemp + seperator + s;
                }
                else
                {
                    if (shouldCount < elements.Length)
                    {
                        if (hasStarted)
                        {
                            strTemp = strTemp.Replace("\"", "");
                            elements[shouldCount] = strTemp;
                            hasStarted = false;
                            isquoteFound = false;
                            strTemp = "";
                        }
                        else
                        {
                            elements[shouldCount] = s;
                        }
                    }
                    shouldCount++;
                }
            }
            return shouldCount;
        }

        /// <summary>
        /// Parses a delimited file into a DataTable whose columns are the header names. A first
        /// pass adds each line whose plain split matches the header count and collects the other
        /// lines in badRows. A second pass glues together bad lines that form one quoted record and
        /// adds them as well. For the two flagged formats, paths are adjusted and columns are
        /// renamed. An exception outside the per-line handler is shown and yields an empty table;
        /// otherwise a length column is then dropped and blank index cells become 1.
        /// </summary>
        public DataTable ConvertFiletoDataTable(string strFilePath, string seperator, ref List<string> badRows)
        {
            // Reset on each parse. Only a cancelled folder prompt in the isSMShouldUsed branch
            // sets it.
            bCancel = false;
            DataTable dt = new DataTable();
        
            try
            {
                var fileEncoding = detectTextEncoding(strFilePath);
                // The whole file is read into memory as lines, so a record containing a line break
                // arrives here as several lines.
                var lines = File.ReadAllLines(strFilePath, fileEncoding);
                int lineNum = 0;
                string[] headers = null;
                string[] fields = null;
                foreach (var line in lines)
                {
                    if (lineNum == 0)
                    {
                        // The header line has its double quotes removed, is split without further
                        // quote handling, and fixes the field
                        // count every later line must match. Columns added by name are string
                        // columns. A duplicate header name throws, and the outer catch then
                        // returns an empty table. An empty header name gets an automatic one.
                        headers = line.Replace("\"", "").Split(seperator.ToArray());
                        foreach (string header in headers)
                        {
                            dt.Columns.Add(header);
                        }
                    }
                    else
                    {
                        try
                        {
                            // This split ignores quotes, so a line with a quoted separator yields
                            // too many fields and goes to badRows for the second pass.
                            fields = line.Split(seperator.ToArray());
                            if (headers.Length == fields.Length)
                            {
                                // Quotes are stripped from every field of a matching line, and all
                                // values are stored as strings.
                                dt.Rows.Add(fields.Select(f => f.Replace("\"", "")).ToArray());
                            }
                            else
                            {
                                writeLogFile(LogEventType.Information, lineNum + " line: the Number of Field is not Equal. " + line);
                                badRows.Add(line);
                            }
                        }
                        catch (Exception ex)
                        {
                            writeLogFile(LogEventType.Information, lineNum + " line: Reason - " + ex.Message);
                            badRows.Add(line);
                            continue;
                        }
                    }
                    lineNum++;
                }

                #region re-find the bad rows for reading it into model
                bool quoteFound = false;
                bool isquoteFound = false;
                fields = null;
                string temp = "";
                int indexRow = 0;
                int innerIndex = 0;
                List<string> uncheckRows = new List<string>();
                int countRow = 0;
                int index = -1;
                // Tries to rebuild records from the rejected lines, in order. A line that contains
                // a quote opens or closes a quoted span, and lines inside a span are joined with
                // "\r\n". Lines without any quote that fall outside a span stay in badRows. For
                // example, with three headers, `a,"b,c",d` fails the first pass with four pieces,
                // but here it completes on its own and is stored as a, b,c and d.
                foreach (var badRow in badRows)
                {
                    // innerIndex is 0 between spans, so state left by an abandoned span is cleared
                    // before a new line is examined.
                    if (innerIndex == 0)
                    {
                        quoteFound = false;
                        isquoteFound = false;
                        temp = "";
                    }

                    indexRow = indexRow + 1;
                    index = badRow.IndexOf("\"");
                    if (index >= 0)
                    {
                        isquoteFound = !isquoteFound;
                        if (isquoteFound)
                        {
                            quoteFound = true;
                            temp = badRow;
                            innerIndex++;
                            var countCurrent = temp.Split('\"').Length - 1;
                            var countSegment = temp.Split(seperator.ToArray()).Length;

                            // A single line completes a record only when its quote count is even,
                            // its plain split has at least as many pieces as headers, and its
                            // quote-aware count equals the header count exactly. Later lines of a
                            // span only need the count to reach the header count.
                            if ((countCurrent % 2 != 0) || (countSegment < headers.Length) || (GetElementNumFromQueoteString(temp, seperator) != headers.Length))
                            {
                                continue;
                            }
                            isquoteFound = false;

                        }
                        else
                        {
                            innerIndex++;
                            temp = temp + "\r\n" + badRow;

                            var countCurrent = temp.Split('\"').Length - 1;
                            var countSegment = temp.Split(seperator.ToArray()).Length;

                            if ((countCurrent % 2 != 0) || (countSegment < headers.Length) || (GetElementNumFromQueoteString(temp, seperator) < headers.Length))
                            {

                                isquoteFound = true;
                                continue;
                            }
                        }
                    }
                    if (isquoteFound)
                    {
                        innerIndex++;
                        temp = temp + "\r\n" + badRow;
                    }

                    if (quoteFound && !isquoteFound)
                    {
                        // When the plain split already matches the header count, quotes are
                        // stripped and the text is split again. With more pieces than headers, the
                        // quote-aware splitter instead fills one slot per header.
                        fields = temp.Split(seperator.ToArray());
                        if (headers.Length == fields.Length)
                        {
                            temp = temp.Replace("\"", "");
                            fields = temp.Split(seperator.ToArray());
                            dt.Rows.Add(fields);
                            int nowRow = indexRow - 1;
                            // Records the rebuilt record as "position,line count", and countRow
                            // adds up how many bad lines were used.
                            var tempValue = nowRow + "," + innerIndex;
                            uncheckRows.Add(tempValue);
                            countRow = countRow + innerIndex;
                        }

                        else if (headers.Length < fields.Length)
                        {
                            string[] elements = new string[headers.Length];

                            int shoudCount = GetElementFromQueote(temp, seperator, elements);
                            if (shoudCount == headers.Length)
                            {
                                dt.Rows.Add(elements);
                                int nowRow = indexRow - 1;
                                var tempValue = nowRow + "," + innerIndex;
                                uncheckRows.Add(tempValue);
                                countRow = countRow + innerIndex;
                            }
                            else
                            {

                                innerIndex = 0;
                                temp = "";
                            }
                        }
                        innerIndex = 0;
                        temp = "";
                    }
                }
                if (countRow > 0)
                {
                    // When every bad line has been used, the list is simply emptied, so nothing is
                    // reported as skipped.
                    if (countRow == badRows.ToArray().Length)
                    {
                        badRows.Clear();
                    }
                    else
                    {
                        var rows = uncheckRows.ToArray();
                        string[] preRow = null;
                        // Ranges are removed starting from the last one recorded, so removing a
                        // later range does not shift the start of an earlier one. A range that
                        // falls outside the list throws, and the empty catch ignores it.
                        for (int j = rows.Length - 1; j >= 0; j--)
                        {
                            preRow = rows[j].Split(',');
                            indexRow = int.Parse(preRow[0]);
                            innerIndex = int.Parse(preRow[1]);
                            try
                            {
                                badRows.RemoveRange(indexRow, innerIndex);
                            }
                            catch { }
                        }
                    }
                }
                #endregion


                // Start table Parser for Rival Program
                if (isNMShouldUsed && dt.Rows.Count>0)
                {
                    // A folder column is derived from each row's path with Path.GetDirectoryName,
                    // and an empty path gives an empty folder. ValidateFile requires folder unless
                    // relinking by file name only.
                    if (dt.Columns.Contains("path") && (!dt.Columns.Contains("folder")))
                    {
                        if (!dt.Columns.Contains("folder"))
                            dt.Columns.Add("folder");
                        foreach (DataRow drow in dt.Rows)
                        {
                            drow["folder"] = Convert.ToString(drow["path"]) != "" ? Path.GetDirectoryName(Convert.ToString(drow["path"])) : "";
                        }
                    }
                    // Each column is renamed to the BH value of the last fieldList entry whose NM
                    // equals the column name, ignoring case. Entries with an empty BH leave the
                    // name unchanged.
                    var fieldList = DBFieldsMapping.fieldList;

                    for (int i = 0; i < dt.Columns.Count; i++)
                    {
                        var matchedColumn = fieldList.FindLast(x => (x.NM.ToLower() == dt.Columns[i].ColumnName.ToLower()));
                        if ((matchedColumn != null)&& (!string.IsNullOrEmpty(matchedColumn.BH)))
                        {
                            dt.Columns[i].ColumnName = matchedColumn.BH;
                        }
                    }

                }
                // Start table Parser for SoundMiser
                else if (isSMShouldUsed && dt.Rows.Count>0)
                {
                    List<PathMapping> pathMappings = new List<PathMapping>();

                    // Paths are rewritten only when a pathname column exists, but the columns are
                    // renamed in either case.
                    if (dt.Columns.Contains("pathname"))
                    {
                        DataView view = new DataView(dt);
                        DataTable distinctValues = view.ToTable(true, "pathname");
                        // Only distinct pathname values that start with "/Volumes" are used to
                        // find volume roots.
                        var volumesRootPaths = distinctValues.AsEnumerable().Where(myRow => Convert.ToString(myRow["pathname"]).StartsWith("/Volumes")).Select(myRow => Convert.ToString(myRow["pathname"]));
                        foreach (var rootPath in volumesRootPaths)
                        {
                            var tempPath = Convert.ToString(rootPath);
                            // The root is the text up to the third slash. For
                            // "/Volumes/Disk/a/b.wav" the slashes are at positions 0, 8 and 13, so
                            // the root is "/Volumes/Disk". Each root is kept once, compared
                            // ignoring case.
                            int firstIndex = tempPath.IndexOf('/');
                            if (firstIndex < tempPath.Length - 1)
                            {
                                firstIndex = tempPath.IndexOf('/', firstIndex + 1);
                                if (firstIndex < tempPath.Length - 1)
                                {
                                    int secondIndex = tempPath.IndexOf('/', firstIndex + 1);

                                    if (!pathMappings.Exists(x => x.macPath.ToLower().Equals(tempPath.Substring(0, secondIndex).ToLower())))
                                    {
                                        pathMappings.Add(new PathMapping { macPath = tempPath.Substring(0, secondIndex), windowsPath = "" });
                                    }
                                }
                            }

                        }

                        // One folder prompt is shown per root. Cancelling any prompt sets bCancel
                        // and skips the remaining prompts, leaving their windowsPath empty so
                        // those roots are not rewritten.
                        for (int i = 0; i < pathMappings.Count; i++)
                        {
                            WindowMain.ShowMessage(LogEventType.Information, "Now select the Root path equivalent for the Volume named '" + pathMappings[i].macPath.Replace("/Volumes", "") + "' so we can relink the files.", "Fingers crossed you exported the source file correct... 8)",null);
                            Ookii.Dialogs.Wpf.VistaFolderBrowserDialog dlg = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
                            // Reset before each prompt, so bCancel ends true only when a prompt
                            // was cancelled.
                            bCancel = false;
                            bool? result = dlg.ShowDialog();
                            if ((bool)result) // Test result.
                            {
                                pathMappings[i].windowsPath = dlg.SelectedPath;
                            }
                            else
                            {
                                bCancel = true;
                                break;
                            }
                        }

                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            for (int j = 0; j < pathMappings.Count; j++)
                            {
                                if (!string.IsNullOrEmpty(pathMappings[j].windowsPath))
                                {

                                    var length = pathMappings[j].windowsPath.Length;
                                    // A three-character path such as "D:\" already ends with a
                                    // backslash, so no slash is added; any other path gets a slash
                                    // appended. "/Volumes/Disk/a/b.wav" with "E:\Audio" becomes
                                    // "E:\Audio/a/b.wav", and after the slash replacement
                                    // "E:\Audio\a\b.wav".
                                    if (length == 3)
                                    {
                                        dt.Rows[i]["pathname"] = Convert.ToString(dt.Rows[i]["pathname"]).Replace(((PathMapping)pathMappings[j]).macPath + "/", ((PathMapping)pathMappings[j]).windowsPath);
                                    }
                                    else
                                    {
                                        dt.Rows[i]["pathname"] = Convert.ToString(dt.Rows[i]["pathname"]).Replace(((PathMapping)pathMappings[j]).macPath + "/", ((PathMapping)pathMappings[j]).windowsPath + "/");
                                    }
                                    // This conversion applies to every row's pathname, matched or
                                    // not, once at least one root has a chosen folder.
                                    dt.Rows[i]["pathname"] = Convert.ToString(dt.Rows[i]["pathname"]).Replace("/", "\\");

                                }
                            }
                        }
                    }

                    // Same renaming as in the other branch, but matching on SM instead of NM.
                    var fieldList = DBFieldsMapping.fieldList;
                    for (int i = 0; i < dt.Columns.Count; i++)
                    {
                        var matchedColumn = fieldList.FindLast(x => (x.SM.ToLower() == dt.Columns[i].ColumnName.ToLower()));
                        if (matchedColumn != null && !string.IsNullOrEmpty(matchedColumn.BH))
                        {
                            dt.Columns[i].ColumnName = matchedColumn.BH;
                        }
                    }

                }
            }
            // error while converting data
            catch (Exception ex)
            {
                writeLogFile(LogEventType.Information, "ImportFile:Error while importing data " + ex.Message);
                WindowMain.ShowError("ImportFile:Error while importing data", ex.Message);
                return new DataTable();
            }


            // If the 'length' exists, remove it, ignore it from Importing it. ;
            if (dt.Columns.Contains("length"))
            {
                dt.Columns.Remove("length");
            }

            // Blank index defaults to 1
            if (dt.Columns.Contains("index"))
            {
                // The Select only tests whether any cell is exactly empty. If one is, the loop
                // also fills cells that contain only whitespace.
                string query2 = "[index] = ''";
                DataRow[] foundRows2 = dt.Select(query2);
                if (foundRows2.Length > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        if (Convert.ToString(dt.Rows[i]["index"]).Trim().Equals(""))
                        {
                            // The column holds strings, so the integer 1 is stored as "1".
                            dt.Rows[i]["index"] = 1;
                        }
                    }
                }
            }
            return dt;
        }


        #endregion


        /// <summary>
        /// Guards the selection handlers that save settings. It is false until Window_Loaded has
        /// applied the saved settings, and briefly false again while cmbFormat_SelectionChanged
        /// changes the separator.
        /// </summary>
        bool selectionShouldCall = false;
        /// <summary>
        /// Saves the chosen format and ties the separator to it. csv forces comma and tsv forces
        /// tab, both with the separator combo disabled; txt selects the first separator and lets
        /// the user change it. The guard is lowered during these changes so
        /// cmbSeparator_SelectionChanged does not run, and the resulting separator is then saved
        /// directly.
        /// </summary>
        void cmbFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!selectionShouldCall)
                return;
            WindowMain.settings.ExportFormatSelected = cmbFormat.SelectedValue.ToString();

            selectionShouldCall = false;
            if (cmbFormat.SelectedValue.ToString().Equals("csv"))
            {
                if (cmbSeparator != null)
                {
                    cmbSeparator.SelectedValue = "comma";
                    cmbSeparator.IsEnabled = false;
                    cmbSeparator.Opacity = 0.4;
                }
            }
            else if (cmbFormat.SelectedValue.ToString().Equals("txt"))
            {
                if (cmbSeparator != null)
                {
                    cmbSeparator.SelectedIndex = 0;
                    cmbSeparator.IsEnabled = true;
                    cmbSeparator.Opacity = 1;
                }
            }
            else if (cmbFormat.SelectedValue.ToString().Equals("tsv"))
            {
                if (cmbSeparator != null)
                {
                    cmbSeparator.SelectedValue = "tab";
                    cmbSeparator.IsEnabled = false;
                    cmbSeparator.Opacity = 0.4;
                }
            }
            WindowMain.settings.ExportSeperatorSelected = cmbSeparator.SelectedValue.ToString();
            selectionShouldCall = true;
        }

        /// <summary>
        /// Set by ConvertFiletoDataTable when a folder prompt is cancelled; btnImport_Click then
        /// stops without importing.
        /// </summary>
        bool bCancel = false;
        /// <summary>
        /// Set by btnChooseFile_Click from the file's first line, and at most one of the two is
        /// true after a file is chosen. Together they steer parsing, validation and the messages
        /// shown.
        /// </summary>
        bool isSMShouldUsed = false;
        bool isNMShouldUsed = false;
        /// <summary>
        /// Lets the user pick a file, stores its path and name, and presets the import separator,
        /// first from the extension and then from the first line. Both format flags are reset
        /// before the dialog opens, so cancelling it leaves them false while the previously chosen
        /// path stays.
        /// </summary>
        private void btnChooseFile_Click(object sender, RoutedEventArgs e)
        {
           isSMShouldUsed = false;
           isNMShouldUsed = false;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Text files|*.tsv;*.txt;*.csv";
            dlg.RestoreDirectory = true;
            dlg.Title = "Select File To Import";

            bool? result = dlg.ShowDialog();
            if ((bool)result) // Test result.
            {
                string fileExtension = Path.GetExtension(dlg.FileName);
                lblFile.Content = Path.GetFileName(dlg.FileName);
                fileNameToImport = dlg.FileName;

                if (fileExtension.ToLower().Equals(".csv"))
                {
                    cmbSeparatorImport.SelectedValue = "comma";
                    cmbSeparatorImport.IsEnabled = false;
                    cmbSeparatorImport.Opacity = 0.4;
                }
                else if (fileExtension.ToLower().Equals(".tsv"))
                {
                    cmbSeparatorImport.SelectedValue = "tab";
                    cmbSeparatorImport.IsEnabled = false;
                    cmbSeparatorImport.Opacity = 0.4;
                }
                else if (fileExtension.ToLower().Equals(".txt"))
                {
                    cmbSeparatorImport.SelectedIndex = 0;
                    cmbSeparatorImport.IsEnabled = true;
                    cmbSeparatorImport.Opacity = 1;
                }
                // FileShare.ReadWrite lets the first line be read even while another program has
                // the file open for writing.
                FileStream fileStr = new FileStream(fileNameToImport, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                StreamReader _tempStreamReader = new StreamReader(fileStr);
                var firstLine = _tempStreamReader.ReadLine() ?? "";
                _tempStreamReader.Close();
                fileStr.Close();

                // A first line starting with "recid" sets isSMShouldUsed. A line starting with
                // hash1, either bare or quoted together with a path column, or one naming both
                // path and fileid, sets isNMShouldUsed. Both cases preselect tab, which the check
                // below may override.
                if (firstLine.ToLower().StartsWith("recid"))
                {
                    cmbSeparatorImport.SelectedValue = "tab";
                    isSMShouldUsed = true;
                }
                else if ((firstLine.ToLower().StartsWith("hash1"))|| ((firstLine.ToLower().StartsWith("\"hash1\"")) && firstLine.ToLower().Contains("path")) || (firstLine.ToLower().Contains("path") && firstLine.ToLower().Contains("fileid")))
                {
                    cmbSeparatorImport.SelectedValue = "tab";
                    isNMShouldUsed = true;
                }


                // The separator is taken from the first of tab, comma and semicolon that occurs
                // after position 0, checked in that order, and this overrides the choices above.
                // For example, a .csv file whose header holds a tab ends up with tab while the
                // combo stays disabled.
                if (firstLine.IndexOf('\t') > 0)
                {
                    cmbSeparatorImport.SelectedValue = "tab";
                }
                else if (firstLine.IndexOf(',') > 0)
                {
                    cmbSeparatorImport.SelectedValue = "comma";
                }
                else if (firstLine.IndexOf(';') > 0)
                {
                    cmbSeparatorImport.SelectedValue = "semicolon";
                }

            }
        }

        /// <summary>
        /// Checks that the parsed table has the columns needed to relink files. Only filename is
        /// required when relinking by file name is checked and visible; otherwise both filename and
        /// folder are required. Only when they are present does it fill ignoreList with the
        /// lowercased names of columns that equal no BH entry in DBFieldsMapping.fieldList. On
        /// failure ignoreList stays empty.
        /// </summary>
        public bool ValidateFile(DataTable data)
        {

            //check if mandatory fields are present.

            ignoreList = new List<string>();
            bool shouldContinue = true;

            string[] mandatoryFields;
            if (chkRelinkToFilenames.IsChecked == true && chkRelinkToFilenames.Visibility==Visibility.Visible)
               mandatoryFields = new string[] { "filename" };
            else
               mandatoryFields = new string[] { "filename", "folder" };

            foreach (string field in mandatoryFields)
            {
                if (!data.Columns.Contains(field))
                {
                    shouldContinue = false;
                    break;
                }
            }

            if (shouldContinue)
            {
                var fieldList = DBFieldsMapping.fieldList;
                foreach (DataColumn dc in data.Columns)
                {
                    if (!fieldList.Exists(x => x.BH == Convert.ToString(dc.ColumnName).ToLower()))
                    {
                        ignoreList.Add(Convert.ToString(dc.ColumnName).ToLower());
                    }

                }

            }
            return shouldContinue;
        }

        /// <summary>
        /// The second import option hides the relink checkbox, which switches off relinking by file
        /// name in both ValidateFile and btnImport_Click. The choice is then saved.
        /// </summary>
        void cmbImport_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!selectionShouldCall)
                return;
                if (cmbImport.SelectedIndex == 1)
                {
                    chkRelinkToFilenames.Visibility = Visibility.Hidden;
                }
                else
                {
                    chkRelinkToFilenames.Visibility = Visibility.Visible;
                }

            WindowMain.settings.ImportDestinationSelected = cmbImport.SelectedValue.ToString();


        }

        void cmbSeparator_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!selectionShouldCall)
                return;
            WindowMain.settings.ExportSeperatorSelected = cmbSeparator.SelectedValue.ToString();
        }

        void cmbRecords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!selectionShouldCall)
                return;
            WindowMain.settings.ExportRecordsSelected = cmbRecords.SelectedValue.ToString();
        }

        void cmbFields_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!selectionShouldCall)
                return;
            WindowMain.settings.ExportFieldsSelected = cmbFields.SelectedValue.ToString();

            // Index 0 is the choice for which the include-mandatory checkbox is hidden and
            // disabled.
            if ( cmbFields.SelectedIndex == 0)
            {
                this.chkIncludeMandatory.Opacity = 0;
                this.chkIncludeMandatory.IsEnabled = false;
            }
            else
            {
                this.chkIncludeMandatory.Opacity = 1;
                this.chkIncludeMandatory.IsEnabled = true;
            }

        }

        /// <summary>
        /// Checkbox changes go straight to settings and are not guarded by selectionShouldCall. As
        /// a result, the initial assignment in Window_Loaded writes the same value back.
        /// </summary>
        void chkIncludeMandatory_Checked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsIncludeMandatoryColumnForExport = true;
        }

        void chkIncludeMandatory_Unchecked(object sender, RoutedEventArgs e)
        {
            WindowMain.settings.IsIncludeMandatoryColumnForExport = false;
        }


        void imageInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            txtInfo.Visibility = Visibility.Visible;
        }

        void imageInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            txtInfo.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Escape closes the window directly, without the cancel step that btnClose_Clicked applies
        /// to a running import.
        /// </summary>
        void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            }
        }

        /// <summary>
        /// Nothing is done on change. ValidateFile and btnImport_Click read the checkbox state
        /// directly.
        /// </summary>
        private void chkRelinkToFilenames_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void chkRelinkToFilenames_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Undoes the dimming applied in Window_Loaded, however the window is closed.
        /// </summary>
        void Window_Closing(object sender, CancelEventArgs e)
        {
            WindowMain.self.BlackOut(false);
        }
       
        /// <summary>
        /// Holds one volume root found in the pathname column, such as "/Volumes/Disk", paired with
        /// the folder the user chose for it. windowsPath stays empty when no folder was chosen.
        /// </summary>
        private class PathMapping
        {
            public string macPath { get; set; }
            public string windowsPath { get; set; }
        }

        /// <summary>
        /// Null until the first import starts. btnClose_Clicked uses it to decide between
        /// cancelling and closing.
        /// </summary>
        private BackgroundWorker backgroundWorkerImport;
        /// <summary>
        /// Lowercased names of the columns to drop before import; ValidateFile rebuilds it on each
        /// import.
        /// </summary>
        private List<string> ignoreList;
    }
}
