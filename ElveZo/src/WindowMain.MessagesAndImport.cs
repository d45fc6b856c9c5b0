/*
 * Shows the program's modal message, error and question dialogs, and imports sound files into the
 * open database on a BackgroundWorker. An import starts from the folder menu command or from
 * WindowImport through importFiles. Both end in StartImportWorker, which wires the DoWork,
 * ProgressChanged and RunWorkerCompleted handlers and passes an ImportResults as the argument. The
 * DoWork handler gathers matching files, caps them for the free edition, and imports them in
 * transactions committed after each hundred successes, touching the UI only through dispatcher
 * calls. The completed handler reads the result code, reports to the user, and after an exception
 * deletes sound rows above lastSoundId; ImportWorker, importedCount, idImport, lastSoundId and
 * pleaseWaitWindow carry state between these steps.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media; //SoundPlayer
using System.Net.Http;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop; //ComponentDispatcher
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ElveZo;
using ElveZo.Chunks;
using ElveZo.Chunks.Writers;
using ElveZo.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Microsoft.WindowsAPICodePack.Taskbar;
using Sid.Windows.Controls;
using Un4seen.Bass;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using System.Net.Http.Headers;
using System.Runtime.ConstrainedExecution;
using System.Security.AccessControl;
using System.Collections.Generic;
using Ookii.Dialogs.Wpf;

namespace ElveZo
{
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Shows a modal, top-most task dialog whose icon and colours follow the severity: Error,
        /// Information, and any other value as a warning. The message text goes into a Uac control
        /// whose Allow and Cancel buttons are collapsed, leaving the dialog's OK button as the way
        /// out. A beep plays before the dialog opens, and the dialog result is not used. Details
        /// fill the detail area only when non-empty. The parent is parentwindowForMsg, not self as
        /// in the other dialogs here.
        /// </summary>
        public static void ShowMessage(LogEventType severity, string source, string message = null, string details = null)
        {


            // Only errors reach the log, written as "source: message"; information and warnings
            // are shown but not logged.
            if (severity == LogEventType.Error)
                Utils.LogWrite(severity, source + ": " + message);

            var title = (severity == LogEventType.Error) ? "ElveZo Error" : "elvezo";

            Sid.Windows.Controls.TaskDialog taskDialog = new Sid.Windows.Controls.TaskDialog()
            {
                ParentWindow = parentwindowForMsg,
                TaskDialogButton = TaskDialogButton.OK,
                Header = source,
                HeaderBackground = Brushes.White,
                HeaderForeground = Brushes.DarkOliveGreen,
                DefaultResult = TaskDialogResult.OK,
            };

            if (severity == LogEventType.Error)
            {
                title = "ElveZo Error";

                taskDialog.HeaderForeground = Brushes.Maroon;
                var bc = new BrushConverter();
                var brushError = (System.Windows.Media.Brush)bc.ConvertFromString("#FF934D46");
                taskDialog.ContentBackground = brushError;
                taskDialog.DetailBackground = brushError;
                taskDialog.HeaderIcon = TaskDialogIcon.Error;
            }
            else if (severity == LogEventType.Information)
            {
                title = "elvezo";
                var bc = new BrushConverter();
                var brush = (System.Windows.Media.Brush)bc.ConvertFromString("#FF74785D");
                taskDialog.HeaderForeground = Brushes.DarkOliveGreen;
                taskDialog.ContentBackground = brush;
                taskDialog.DetailBackground = brush;
                taskDialog.HeaderIcon = TaskDialogIcon.Information;
            }
            else
            {
                title = "elvezo";
                var bc = new BrushConverter();
                var brush = (System.Windows.Media.Brush)bc.ConvertFromString("#FF998A4F");
                taskDialog.HeaderForeground = Brushes.DarkSlateGray;
                taskDialog.ContentBackground = brush;
                taskDialog.DetailBackground = brush;
                taskDialog.HeaderIcon = TaskDialogIcon.Warning;
            }

            taskDialog.HeaderForeground = Brushes.DarkSlateGray;
            taskDialog.TaskDialogWindow.Title = title;
            taskDialog.TaskDialogWindow.IsModal = true;
            taskDialog.TopMost = InteropWindowZOrder.Top;
            if (!String.IsNullOrEmpty(details))
                taskDialog.Detail = details;

            taskDialog.ContentForeground = Brushes.GhostWhite;
            taskDialog.DetailForeground = Brushes.White;
            taskDialog.FooterBackground = Brushes.White;
            taskDialog.FooterForeground = Brushes.Yellow;
            var uAC = new Uac(taskDialog.TaskDialogWindow);
            uAC.mainText.Text = message;
            taskDialog.Content = uAC;
            uAC.buttonAllow.Visibility = System.Windows.Visibility.Collapsed;
            uAC.buttonCancel.Visibility = System.Windows.Visibility.Collapsed;
            System.Media.SystemSounds.Beep.Play();
            var tResult = taskDialog.Show();
        }

        /// <summary>
        /// Both overloads route to ShowMessage with Error severity, so the text is also logged.
        /// </summary>
        public static void ShowError(string source, string message)
        {
            ShowMessage(LogEventType.Error, source, message, null);
        }

        public static void ShowError(string source, string message, string details)
        {
            ShowMessage(LogEventType.Error, source, message, details);
        }

        /// <summary>
        /// Asks a Yes/No question in a modal dialog parented to self and returns the
        /// TaskDialogResult of the button picked, for the caller to compare. The status mark is
        /// cleared first when self is set. The message defaults to an empty string, which leaves
        /// the body blank.
        /// </summary>
        public static Sid.Windows.Controls.TaskDialogResult ShowQuestion(string source, string message = "")
        {
            if (self != null)
                self.SetMark("");

            var title = "elvezo";

            Sid.Windows.Controls.TaskDialog taskDialog = new Sid.Windows.Controls.TaskDialog()
            {
                ParentWindow = self,
                TaskDialogWindow = { Title = title, IsModal = true },
                HeaderIcon = TaskDialogIcon.Question,
                TaskDialogButton = TaskDialogButton.YesNo,
                Header = source,
                HeaderBackground = Brushes.White,
                HeaderForeground = Brushes.DarkSlateGray,
                TopMost = InteropWindowZOrder.Top,
                DefaultResult = TaskDialogResult.OK,
            };
            var bc = new BrushConverter();
            var brush = (System.Windows.Media.Brush)bc.ConvertFromString("#FF375A6B");

            taskDialog.ContentBackground = brush;
            taskDialog.ContentForeground = Brushes.WhiteSmoke;
            taskDialog.DetailBackground = brush;
            taskDialog.DetailForeground = Brushes.White;
            taskDialog.FooterBackground = Brushes.White;
            taskDialog.FooterForeground = Brushes.Yellow;
            var uAC = new Uac(taskDialog.TaskDialogWindow);
            uAC.mainText.Text = message;
            taskDialog.Content = uAC;
            uAC.buttonAllow.Visibility = System.Windows.Visibility.Collapsed;
            uAC.buttonCancel.Visibility = System.Windows.Visibility.Collapsed;
            System.Media.SystemSounds.Beep.Play();
            var tResult = taskDialog.Show();
            return tResult;
        }

        /// <summary>
        /// Works like ShowQuestion but with Custom buttons labelled buttonText1 and buttonText2;
        /// the result value each button yields comes from the TaskDialog control.
        /// </summary>
        public static Sid.Windows.Controls.TaskDialogResult ShowQuestionCustom(string source, string message, string buttonText1, string buttonText2)
        {
            if (self != null)
                self.SetMark("");

            var title = "elvezo";

            Sid.Windows.Controls.TaskDialog taskDialog = new Sid.Windows.Controls.TaskDialog()
            {
                ParentWindow = self,
                TaskDialogWindow = { Title = title, IsModal = true },
                HeaderIcon = TaskDialogIcon.Question,
                TaskDialogButton = TaskDialogButton.Custom,
                Header = source,
                HeaderBackground = Brushes.White,
                HeaderForeground = Brushes.DarkSlateGray,
                TopMost = InteropWindowZOrder.Top,
                DefaultResult = TaskDialogResult.OK,
            };
            var bc = new BrushConverter();
            var brush = (System.Windows.Media.Brush)bc.ConvertFromString("#FF375A6B");

            taskDialog.ContentBackground = brush;
            taskDialog.ContentForeground = Brushes.WhiteSmoke;
            taskDialog.DetailBackground = brush;
            taskDialog.DetailForeground = Brushes.White;
            taskDialog.FooterBackground = Brushes.White;
            taskDialog.FooterForeground = Brushes.Yellow;

            taskDialog.Button1Text = buttonText1;
            taskDialog.Button2Text = buttonText2;
            var uAC = new Uac(taskDialog.TaskDialogWindow);
            uAC.mainText.Text = message;
            taskDialog.Content = uAC;
            uAC.buttonAllow.Visibility = System.Windows.Visibility.Collapsed;
            uAC.buttonCancel.Visibility = System.Windows.Visibility.Collapsed;
            System.Media.SystemSounds.Beep.Play();
            var tResult = taskDialog.Show();
            return tResult;
        }

        /// <summary>
        /// Routes to ShowVSTMessage with Error severity, so the text is also logged.
        /// </summary>
        public static void ShowVSTError(IntPtr window, string source, string message)
        {
            ShowVSTMessage(LogEventType.Error, window, source, message);
        }

        /// <summary>
        /// Shows a red-styled modal task dialog parented to self, with an error icon for Error
        /// severity and an information icon for any other, and logs only errors. Like the other
        /// dialogs it beeps, hides the Uac buttons and ignores the result.
        /// </summary>
        public static void ShowVSTMessage(LogEventType severity, IntPtr window, string source, string message)
        {
            if (severity == LogEventType.Error)
                Utils.LogWrite(severity, source + ": " + message);

            var title = (severity == LogEventType.Error) ? "ElveZo Error" : "ElveZo";

            Sid.Windows.Controls.TaskDialog taskDialog = new Sid.Windows.Controls.TaskDialog();
            taskDialog.ParentWindow = self;
            taskDialog.TaskDialogWindow.Title = title;
            taskDialog.HeaderIcon = (severity == LogEventType.Error) ? TaskDialogIcon.Error : TaskDialogIcon.Information;
            taskDialog.TaskDialogButton = TaskDialogButton.OK;
            taskDialog.Header = source;
            taskDialog.HeaderBackground = Brushes.White;
            taskDialog.TaskDialogWindow.IsModal = true;
            taskDialog.TopMost = InteropWindowZOrder.Top;
            taskDialog.DefaultResult = TaskDialogResult.OK;
            taskDialog.HeaderForeground = Brushes.Maroon;

            var bc = new BrushConverter();
            var brushVst = (System.Windows.Media.Brush)bc.ConvertFromString("#FFE74C3C");
            taskDialog.ContentBackground = brushVst;
            taskDialog.DetailBackground = brushVst;
            taskDialog.ContentForeground = Brushes.White;
            taskDialog.DetailForeground = Brushes.White;
            taskDialog.FooterBackground = Brushes.White;
            taskDialog.FooterForeground = Brushes.LightGray;

            var uAC = new Uac(taskDialog.TaskDialogWindow);
            uAC.mainText.Text = message;
            taskDialog.Content = uAC;
            uAC.buttonAllow.Visibility = System.Windows.Visibility.Collapsed;
            uAC.buttonCancel.Visibility = System.Windows.Visibility.Collapsed;
            System.Media.SystemSounds.Beep.Play();
            var tResult = taskDialog.Show();
        }

        /// <summary>
        /// Target of VisibleImportGridDelegate, invoked from the worker through grdImport's
        /// dispatcher. Hidden, unlike Collapsed, keeps the grid's layout space, so the rest of the
        /// window does not shift when the import panel comes and goes.
        /// </summary>
        private void VisibilityImportGrid(bool visible)
        {
            grdImport.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Target of UpdateImportLabelDelegate, so the worker thread can change the label through
        /// lblImport's dispatcher.
        /// </summary>
        private void SetImportLabel(string content)
        {
            lblImport.Content = content;
        }

        /// <summary>
        /// Target of ClosePleaseWaitWindow; the worker posts it to the wait window's dispatcher,
        /// and a null window makes it do nothing.
        /// </summary>
        private void CloseWaitWindow()
        {
            if (pleaseWaitWindow != null)
            {
                pleaseWaitWindow.Close();
            }
        }

        private void SetWaveFormLabel(string content)
        {
            lblWaveForm.Content = content;
        }

        /// <summary>
        /// Merges rows into _SoundDataTable, copying only rows whose "id" is not already present,
        /// so offering the same row twice adds it once. Each row's id is compared with every
        /// existing row. isImportRowRunning stays true for the length of the copy.
        /// </summary>
        private void AddResultDatatable(DataTable _temptable)
        {
            isImportRowRunning = true;
            for (int k = 0; k < _temptable.Rows.Count; k++)
            {
                var result1 = _SoundDataTable.AsEnumerable().Any((row) => Convert.ToInt32(_temptable.Rows[k]["id"]) == row.Field<int>("id"));
                if (!result1)
                {
                    _SoundDataTable.ImportRow(_temptable.Rows[k]);
                }
            }
            // The source table is left empty, including rows that were skipped as duplicates.
            _temptable.Rows.Clear();
            isImportRowRunning = false;
        }

        /// <summary>
        /// Progress callback of FindFiles, called with the folder being searched. BeginInvoke posts
        /// the label change to the UI thread without waiting for it, so the search is not held up.
        /// The shown path is shortened by Utils.TruncatePath to 40.
        /// </summary>
        public void SearchDirHandler(ref string sCurrentFolder, ref bool bCancel)
        {
            UpdateImportLabelDelegate updateImportLabel = new UpdateImportLabelDelegate(SetImportLabel);
            lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updateImportLabel, Utils.TruncatePath(sCurrentFolder, 40));
        }

        /// <summary>
        /// DoWork handler running on the worker thread with an ImportResults argument. Each path
        /// stores that object in e.Result with a code: -10 when the free-edition check fails at the
        /// start, -2 when a folder search throws, 0 when no sound file is found, -3 when the
        /// database won't open, -4 when BASS reports an error, and otherwise the number of files
        /// imported. A cancel sets e.Cancel as well.
        /// </summary>
        public void ImportWorker_ImportSoundFiles(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ClosePleaseWaitWindow closePleaseWaitWindow = new ClosePleaseWaitWindow(CloseWaitWindow);

            ImportResults importResult = (ImportResults)e.Argument;

            StringCollection filesToImport = new StringCollection();

            // The user's documents, music, desktop, common application data and local application
            // data folders.
            var strUserProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            var myDirFilesGetProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic);
            var strDesktopFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            var strCommonAppPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            var strAppLocalAppPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

            string[] skippedPaths = {  strUserProfile, myDirFilesGetProfile,
                           strDesktopFolder, strCommonAppPath, strAppLocalAppPath };

            // A known folder that lies under a chosen item, but is not itself chosen, is appended
            // as an item of its own. For example, choosing C:\Users\me makes C:\Users\me\Documents
            // start with it, so Documents is added. An exact match stops the check for that
            // folder.
            foreach (var path in skippedPaths)
            {
                var contains = false;
                var exists = false;
                foreach (var importItem in importResult.ImportItems)
                {
                    if (path.CompareTo(importItem) == 0)
                    {
                        exists = true;
                        break;
                    }
                    else if (path.StartsWith(importItem))
                        contains = true;
                }
                if (contains && !exists)
                    importResult.ImportItems.Add(path);
            }

            UpdateImportLabelDelegate updateImportLabel = new UpdateImportLabelDelegate(SetImportLabel);
            // The label switches to the scan text, and ReportProgress(0) resets the bar before the
            // scan.
            lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updateImportLabel, "Scanning Folders:");
            ImportWorker.ReportProgress(0);

            // When the free edition's record check reports true, the run ends before any search
            // with code -10, after closing the wait window and clearing the taskbar progress.
            if (IsFreeEdition && CheckingMaxRecordsOfDB())
            {
                if (pleaseWaitWindow != null)
                {
                    pleaseWaitWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, closePleaseWaitWindow);
                }
                importResult.code = -10;
                e.Result = importResult;
                TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
                return;
            }

            // Each item is either a folder, searched through FindFiles, or a single file, checked
            // directly. Both keep only names whose lower-cased extension is in soundExtensions.
            foreach (string file in importResult.ImportItems)
            {
                if (Directory.Exists(file))
                {
                    using (FindFiles findFiles = new FindFiles(true))
                    {
                        findFiles.SearchProgress = SearchDirHandler;
                        try
                        {
                            // A search that returns false moves on to the next item without an
                            // error.
                            if (!findFiles.Search(file, "*.*"))
                                continue;

                            foreach (string file2 in findFiles.Files)
                            {
                                var extension = Path.GetExtension(file2).ToLower();
                                if (soundExtensions.Contains(extension))
                                {
                                    // With SkipHiddenFilesMacOS set, names starting with a dot are
                                    // kept only when larger than 1 MiB (1,048,576 bytes). A 4 KB
                                    // "._kick.wav" is skipped, while a 3 MB ".loop.wav" is
                                    // imported. A file whose size can't be read is logged and
                                    // skipped.
                                    if (importResult.SkipHiddenFilesMacOS)
                                    {
                                        if (Path.GetFileName(file2).StartsWith("."))
                                        {
                                            try
                                            {
                                                FileInfo fileInfo = new FileInfo(file2);
                                                if (fileInfo.Length > 1024 * 1024)
                                                {
                                                    filesToImport.Add(file2);
                                                }
                                                continue;
                                            }
                                            catch (Exception)
                                            {
                                                Utils.LogWrite(LogEventType.Information, string.Format("Failed to check for import {0}", file2));
                                                continue;
                                            }
                                        }
                                        filesToImport.Add(file2);
                                    }
                                    else
                                    {
                                        filesToImport.Add(file2);
                                    }
                                }
                            }
                            // Skips the File.Exists test below, since the item was a folder.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // A search that throws ends the whole run. The wait window is closed,
                            // the error is shown through Dispatcher.Invoke, which blocks the
                            // worker until the dialog is dismissed, and code -2 is returned with
                            // the message added to errors.
                            if (pleaseWaitWindow != null)
                            {
                                pleaseWaitWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, closePleaseWaitWindow);
                            }

                            this.Dispatcher.Invoke(() => ShowMessage(LogEventType.Error, "FindFiles.Search", file, ex.Message));
                            importResult.code = -2;
                            importResult.errors.Add("FindFiles.Search: " + file + "):\n" + ex.Message);
                            e.Result = importResult;
                            TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
                            return;
                        }
                    }
                }
                // A single-file item passes the same extension and dot-name checks as files found
                // in folders.
                if (File.Exists(file))
                {
                    var extension = Path.GetExtension(file).ToLower();
                    if (soundExtensions.Contains(extension))
                    {
                        if (importResult.SkipHiddenFilesMacOS)
                        {
                            if (Path.GetFileName(file).StartsWith("."))
                            {
                                try
                                {
                                    FileInfo fileInfo = new FileInfo(file);
                                    if (fileInfo.Length > 1024 * 1024)
                                    {
                                        filesToImport.Add(file);
                                    }
                                    continue;
                                }
                                catch (Exception)
                                {
                                    Utils.LogWrite(LogEventType.Information, string.Format("Failed to check for import {0}", file));
                                    continue;
                                }
                            }
                            filesToImport.Add(file);
                        }
                        else
                        {
                            filesToImport.Add(file);
                        }
                    }
                }
            }


            // Free-edition cap: importSize is the room left under maxRecords, and files beyond it
            // are dropped from the end of the list. With maxRecords 500 and 480 records,
            // importSize is 20, so of 35 found files the last 15 are removed after the user is
            // told.
            if (IsFreeEdition)
            {

                int currentdb_count = dbc.GetMaxRecordsOfDB();
                int importSize = maxRecords - currentdb_count;
                Utils.FileLogWrite(LogEventType.Information, string.Format("{0}, {1}, {2}", maxRecords, currentdb_count, importResult.ImportItems.Count));

                if (filesToImport.Count > importSize)
                {
                    string msg = String.Format("Only the {0} files will be Imported into this Database for this Free Edition.  8(  {1}{1}The Maximum is {2} Records.  Upgrade to the Full Edition to Remove this Limitation ... ;-)", importSize, Environment.NewLine, maxRecords);
                    self.Dispatcher.Invoke(() => ShowMessage(LogEventType.Information, Environment.NewLine + "This Database is over the Free Limit!", msg, ""));
                    while (filesToImport.Count > importSize)
                        filesToImport.RemoveAt(filesToImport.Count - 1);
                }
            }

            // The items are cleared once the file list is built. The import panel is shown with a
            // blocking Invoke, so it is visible before the first file, and progress is reset to
            // zero.
            importResult.ImportItems.Clear();
            VisibleImportGridDelegate visible = new VisibleImportGridDelegate(VisibilityImportGrid);
            grdImport.Dispatcher.Invoke(DispatcherPriority.Normal, visible, true);
            ImportWorker.ReportProgress(0);

            // With nothing to import, the result code is 0, which the completed handler treats as
            // a silent finish.
            if (filesToImport.Count == 0)
            {
                if (pleaseWaitWindow != null)
                {
                    pleaseWaitWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, closePleaseWaitWindow);
                }
                importResult.code = 0;
                importResult.errors.Add("FindFiles.Search: not found sound files");
                e.Result = importResult;
                return;
            }

            // imported_count counts successes for the result code, importedCount counts successes
            // not yet written to the import record, and importedCountTotal counts the whole run.
            int temp_total = 0;
            int imported_count = 0;
            importedCount = 0;
            importedCountTotal = 0;

            UpdateImportLabelDelegate updateRestoreLabel = new UpdateImportLabelDelegate(SetImportLabel);
            lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updateRestoreLabel, "Importing:");

            // A database that won't open ends the run with code -3, after the error is shown on
            // the UI thread.
            if (!dbc.Open())
            {

                if (pleaseWaitWindow != null)
                {
                    pleaseWaitWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, closePleaseWaitWindow);
                }
                filesToImport.Clear();
                this.Dispatcher.Invoke(() => ShowMessage(LogEventType.Error, "Couldn't connect to database", settings.strDatabase, "Wrong format or file locked"));
                importResult.code = -3;
                importResult.errors.Add("Couldn't connect to database " + settings.strDatabase + ": Wrong format or file locked");
                e.Result = importResult;
                TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
                return;
            }
            // Playback is paused before the import begins.
            _SoundPlayer.Pause();

            int init = 0;
            if (Bass.BASS_Init(init, 44100, BASSInit.BASS_DEVICE_DEFAULT, System.IntPtr.Zero))
            {
                BASSError errBASS = Bass.BASS_ErrorGetCode();
                if (errBASS != BASSError.BASS_OK)
                {
                    if (pleaseWaitWindow != null)
                    {
                        pleaseWaitWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, closePleaseWaitWindow);
                    }
                    filesToImport.Clear();
                    importResult.code = -4;
                    importResult.errors.Add(string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                    e.Result = importResult;
                    TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
                    return;
                }
            }

            string lastFolder = "";

            // Falls back to clsGetConnection when dbc has no connection yet.
            if (dbc.dbConnection == null)
            {
                dbc.dbConnection = clsGetConnection.GetConnection();
            }
            // The id from getLastSoundId is kept. If the completed handler hits an exception, it
            // deletes every sound row with a greater id.
            lastSoundId = dbc.getLastSoundId();


            // All inserts go through this transaction, which is passed to ImportSoundFile and
            // replaced after each batch.
            DbTransaction dbTransaction = dbc.dbConnection.BeginTransaction();

            // The wait window closes once the scan and checks are done, and the import panel's
            // progress bar takes over.
            if (pleaseWaitWindow != null)
            {
                pleaseWaitWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, closePleaseWaitWindow);
            }

            foreach (string file in filesToImport)
            {
                // Cancellation is checked before each file. Setting e.Cancel makes
                // BackgroundWorker report the run as cancelled, so reading e.Result in the
                // completed handler throws and sends it to its catch block. There, the rows
                // committed below are removed by id.
                if (ImportWorker.CancellationPending)
                {
                    e.Cancel = true;
                    importResult.errors.Add("User cancel import");
                    TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
                    break;
                }

                bool result = false;
                try
                {
                    // The label shows the name of the parent of the file's folder. For
                    // C:\Music\Drums\Kick\a.wav, the directory splits into C:, Music, Drums and
                    // Kick, and index Length-2 picks Drums. A directory with a single part gives
                    // an empty name.
                    string FilePath = Path.GetDirectoryName(file);
                    string[] words = FilePath.Split('\\');
                    string folder = words.Length > 1 ? words[words.Length - 2] : "";
                    if (lastFolder.Length > 0)
                    {
                        if(lastFolder.ToLower().CompareTo(folder.ToLower()) != 0)
                        {
                            lastFolder = "Importing - " + folder;
                            lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updateRestoreLabel, Utils.TruncatePath(Path.GetFileName(lastFolder), 40));
                        }
                    }
                    else
                    {
                        lastFolder = "Importing - " + folder;
                        lblImport.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updateRestoreLabel, Utils.TruncatePath(Path.GetFileName(lastFolder), 40));
                    }

                    // ImportSoundFile adds to the same errors list for the whole run, so a failure
                    // logs every error gathered so far, not just this file's.
                    result = ImportSoundFile(file, importResult.errors, importResult.IgnoreInjectorPlaybackRegions, dbTransaction);
                    
                    if (result)
                    {
                        imported_count++;
                        importedCount++;
                        importedCountTotal++;
                    }
                    else
                    {
                        Utils.LogWrite(LogEventType.Information, string.Format("Failed to import {0}", file));
                        foreach (string error in importResult.errors)
                            Utils.LogWrite(LogEventType.Information, string.Format("Failed to import {0}", error));
                    }
                }
                catch (Exception ex)
                {
                    // An exception from one file is logged and recorded, and the loop goes on with
                    // the next file.
                    Utils.LogWrite(LogEventType.Information, ex.Message + " " + file);
                    importResult.errors.Add(ex.Message + " " + file);
                }

                // Progress counts attempted files, not successes. The third of eight files gives
                // 100*3/8 = 37.5, which Math.Round takes to 38.
                ImportWorker.ReportProgress((int)Math.Round(100 * (temp_total + 1.0) / filesToImport.Count));

                temp_total++;
                // After each hundred successful imports, the transaction is committed and
                // disposed. The pending count is then written to the import record through a
                // separate DatabaseController, and a new transaction begins on the same
                // connection, so earlier batches stay in the database if a later file fails.
                if (imported_count >= 100 && imported_count % 100 == 0)
                {
                    if (dbTransaction != null)
                        dbTransaction.Commit();
                    if (dbTransaction != null)
                        dbTransaction.Dispose();
                    if (importedCount >= 100 && importedCount % 100 == 0)
                    {
                        // updateImportIds receives the number of files since the last write, and
                        // importedCount restarts at 0 only after that write.
                        DatabaseController dbc1 = new DatabaseController();

                        if (dbc1.Open())
                        {
                            if (importedCount > 0)
                            {
                                dbc1.updateImportIds(this.idImport.ToString(), importedCount, "");
                                importedCount = 0;

                            }
                            dbc1.Close(1);
                        }
                    }

                    dbTransaction = dbc.dbConnection.BeginTransaction();
                }
            }
            // The last batch is committed before the connection closes, including the rows from a
            // run stopped by cancel.
            if (dbTransaction != null)
                dbTransaction.Commit();
            dbc.Close(1);
            // Files past the last full hundred are written to the import record here.
            if (importedCount > 0)
            {
                DatabaseController dbc1 = new DatabaseController();

                if (dbc1.Open())
                {
                    dbc1.updateImportIds(this.idImport.ToString(), importedCount, "");
                    importedCount = 0;
                }
                dbc1.Close(1);
            }
            filesToImport.Clear();
            // code holds the successes and total the files attempted; the completed handler shows
            // them as "code from total".
            importResult.code = imported_count;
            importResult.total = temp_total;
            e.Result = importResult;
            TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
        }

        /// <summary>
        /// Sets the bar to the reported percentage and mirrors its value, out of its Maximum, on
        /// this window's taskbar button.
        /// </summary>
        private void ImportWorker_ProgressChangedEventHandler(object sender, ProgressChangedEventArgs e)
        {

            progressBar.Value = e.ProgressPercentage;
            TaskbarManager.Instance.SetProgressValue(
                (int)progressBar.Value,
                (int)progressBar.Maximum,
                new WindowInteropHelper(this).Handle);

        }

        /// <summary>
        /// Runs after DoWork ends. It hides the panel and clears ImportWorker so a new import can
        /// start, then acts on the result. Negative codes return without a message here, and code 0
        /// just disposes the result. A positive count is reported, duplicates may be removed, and
        /// the results are refilled with FillResults.
        /// </summary>
        public void ImportWorker_ImportSoundFilesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            grdImport.Visibility = Visibility.Hidden;
            this.Focus();
            ImportWorker = null;
            try
            {
                // An exception thrown inside DoWork arrives as e.Error and is shown in full.
                if (e.Error != null)
                {
                    WindowMain.ShowMessage(LogEventType.Error, "Error Importing", e.Error.ToString(), null);
                    return;
                }

                ImportResults result = (ImportResults)e.Result;
                int iValue = result.code;
                int total = result.total;

                if (iValue < 0)
                    return;
                if (iValue == 0)
                {
                    result.Dispose();
                    TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
                    return;
                }
                string message = "";
                // With errors, each one is written to a temporary HTML file and to the log, and a
                // failure writing the file is ignored. The dialog's details point to Debug.log
                // under GetMyDocPath.
                if (result.errors.Count > 0)
                {
                    string errors_message = "";
                    string path = System.IO.Path.ChangeExtension(Utils.GetTempFileName(), ".html");
                    try
                    {
                        using (StreamWriter sw = File.AppendText(path))
                        {
                            sw.WriteLine("<html>\n<title><Elvezo importing errors></title>");
                            sw.WriteLine("<body text=#A9C7E0 bgcolor=162232>");
                            foreach (string importItem in result.errors)
                            {
                                sw.WriteLine(importItem);
                                Utils.LogWrite(LogEventType.Error, "ImportWorker: " + importItem);
                                errors_message += importItem + "\r\n";
                            }
                            sw.WriteLine("</body>");
                            sw.WriteLine("</html>");
                            sw.Close();
                        }
                    }
                    catch
                    {
                    }
                    if (result.folder.Length > 0)
                    {
                        message = iValue.ToString() + " from " + total.ToString() + " files" + Environment.NewLine + Environment.NewLine + "Folder: " + result.folder;
                    }
                    else
                    {
                        message = iValue.ToString() + " from " + total.ToString() + " files is Imported!";
                    }
                    ShowMessage(LogEventType.Information, Environment.NewLine + "Importing Completed!", message, String.Format("For more detailed information see the the Debug.log located at {0}", GetMyDocPath()));
                }
                else
                {
                    // After a mash-and-replace with iXML editing enabled, the new file is opened
                    // with iXMLTailWriter, filled from the database and written, but only if it
                    // opens.
                    if (result.isMashAndReplace && settings.IsEditiXMLEnable)
                    {
                        using (ElveZo.Chunks.Writers.iXMLTailWriter iXMLTailWriter = new ElveZo.Chunks.Writers.iXMLTailWriter())
                        {
                            bool isWaveOpened = iXMLTailWriter.Open(result.newFileNameFromMashAndReplace);
                            if (isWaveOpened)
                            {
                                iXMLTailWriter.FillFromDatabase(result.newFileNameFromMashAndReplace);
                                iXMLTailWriter.Write();
                            }
                        }
                    }

                    // Writes importedCount to the import record when one exists.
                    if (idImport > 0)
                    {
                        dbc.updateImportIds(this.idImport.ToString(), importedCount, "");
                    }

                    message = iValue.ToString() + " from " + total.ToString() + " files" + Environment.NewLine + Environment.NewLine + "Folder: " + result.folder;

                    // Imports without a folder only set the status mark when small: 12 files show
                    // "Import Successful!", while 31 or more open a dialog.
                    if (result.folder.Length > 0)
                    {
                        ShowMessage(LogEventType.Information, Environment.NewLine + "Successfully Imported!!", message, null);
                    }
                    else
                    {
                        message = iValue.ToString() + " from " + total.ToString() + " files";
                        if (iValue > 30)
                        {
                            ShowMessage(LogEventType.Information, Environment.NewLine + "Successfully Imported!!", message, null);
                        }
                        else self.SetMark("Import Successful!");
                    }
                }

                result.Dispose();
                // Line breaks in the message are replaced by spaces, so the log entry stays on one
                // line.
                Utils.LogWrite(LogEventType.Information, Environment.NewLine + "Successfully Imported " + message.Replace(Environment.NewLine, " "));

                // The import option "Remove Duplicates" (settings.removeDuplicates): the records
                // that repeat another one go before the results are shown.
                if (settings.removeDuplicates)
                {
                    WindowRemoveDuplicatesProgress removeDuplicates = new WindowRemoveDuplicatesProgress("");
                    removeDuplicates.Owner = this;
                    removeDuplicates.ShowDialog();
                }

                // FillResults receives the imported count.
                FillResults(false, iValue);
            }
            catch (Exception ex)
            {
                // Any exception here, including reading the result of a cancelled run, is treated
                // as a cancelled import. The user is told, and sound rows with ids above
                // lastSoundId are deleted, from ATable.sound when the database is in memory and
                // from sound otherwise.
                WindowMain.ShowError(Environment.NewLine + "Importing Cancelled!", ex.Message);
                if(lastSoundId >= 0)
                {
                    using(DatabaseController dbControl = new DatabaseController())
                    {
                        if(dbControl.Open() == false)
                        {
                            WindowMain.ShowError("ImportWorker_ImportSoundFilesCompleted", "Couldn't open current database");
                        }
                        else if(dbControl.IsMemoryDB())
                        {
                            dbControl.ExecuteQuery(String.Format("DELETE FROM ATable.sound WHERE id > {0}", lastSoundId), null);
                        }
                        else
                        {
                            dbControl.ExecuteQuery(String.Format("DELETE FROM sound WHERE id > {0}", lastSoundId), null);
                        }
                    }
                }
            }
            // -1 means no import baseline, so a later exception here skips the deletion, which
            // needs lastSoundId of 0 or more.
            lastSoundId = -1;
        }

        private void btnImportCancel_Click(object sender, RoutedEventArgs e)
        {
            // With an import running, a pending upload is cancelled and cancellation is requested;
            // the worker stops before its next file. Without one, the flag stops waveform
            // building. The panel hides at once in both cases.
            if (ImportWorker != null)
            {
                if (isUploading)
                {
                    if (cCon != null)
                        cCon.CancelUpload();
                }
                ImportWorker.CancelAsync();
            }
            else
            {
                cancelBuildAllWaveForms = true;
            }
            grdImport.Visibility = Visibility.Hidden;
        }

        #region Import

        /// <summary>
        /// The running import, or null. Only one import runs at a time.
        /// </summary>
        public BackgroundWorker ImportWorker;

        /// <summary>
        /// Files imported since the last flush to the import record, and in the whole run.
        /// </summary>
        public int importedCount;
        public int importedCountTotal;

        /// <summary>
        /// The import record (imports.idImport) that the running import adds to; 0 when none.
        /// </summary>
        public int idImport;

        /// <summary>
        /// Shown during the scan. The worker closes it through its own dispatcher at each early
        /// return and before the import loop.
        /// </summary>
        public WindowPleaseWait pleaseWaitWindow;
        /// <summary>
        /// True only while AddResultDatatable copies rows.
        /// </summary>
        private bool isImportRowRunning;

        /// <summary>
        /// Set by WindowImport when an import was started from its dialog.
        /// </summary>
        public bool isFromImportWindow;

        /// <summary>
        /// The open-database worker of WindowMain.ServerOptions (OpenWorker_*).
        /// </summary>
        private BackgroundWorker OpenWorker;

        /// <summary>
        /// Set while rows of the results grid are dragged, so their drop back on the grid is
        /// not taken as an import.
        /// </summary>
        private bool isResultsDrag;

        /// <summary>
        /// The import panel's Cancel without a running import stops the waveform building.
        /// </summary>
        private bool cancelBuildAllWaveForms;

        /// <summary>
        /// Ctrl+I: asks for a folder to import. The Lite edition imports it at once; the others
        /// open the import dialog, which starts the import through importFiles.
        /// </summary>
        private void mnuImportFiles_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            // Only one import runs at a time; a busy worker gets a status mark and a beep.
            if (ImportWorker != null && ImportWorker.IsBusy)
            {
                SetMark("Already Importing!");
                SystemSounds.Beep.Play();
                return;
            }
            // The command stops when the free edition's CheckingMaxRecordsOfDB reports true.
            if (IsFreeEdition && CheckingMaxRecordsOfDB())
                return;
            // Stops when ChkPrevileges finds no INSERT right on dbc.
            if (!ChkPrevileges("INSERT", dbc, true))
                return;

            var dlg = new VistaFolderBrowserDialog();
            dlg.Description = "Select a folder to import";
            // The last import folder is preselected only if it still exists.
            if (!string.IsNullOrEmpty(settings.ImportRecentPath) && Directory.Exists(settings.ImportRecentPath))
                dlg.SelectedPath = settings.ImportRecentPath;
            if (dlg.ShowDialog() != true)
                return;

            string folder = dlg.SelectedPath;
            // The chosen folder is remembered before the import starts, even if the import dialog
            // is then closed without importing.
            settings.ImportRecentPath = folder;
            if (IsLite)
            {
                var importResults = new ImportResults();
                importResults.ImportItems.Add(folder);
                importResults.folder = folder;
                StartImportWorker(importResults);
            }
            else
            {
                // The import dialog receives the checkDropContent result for the folder, and the
                // folder itself as its paths list.
                var window = new WindowImport(dbc, this, checkDropContent(new[] { folder }));
                window.paths = new List<string> { folder };
                window.ShowDialog(this);
            }
        }

        /// <summary>
        /// Called by WindowImport once the import record exists: imports the paths into it.
        /// </summary>
        public void importFiles(List<string> paths, WindowImport window, int idImport)
        {
            // A null or empty list does nothing.
            if (paths == null || paths.Count == 0)
                return;
            if (ImportWorker != null && ImportWorker.IsBusy)
            {
                SetMark("Already Importing!");
                return;
            }
            // idImport is the record that the worker's updateImportIds calls write to.
            this.idImport = idImport;
            var importResults = new ImportResults();
            foreach (string path in paths)
                importResults.ImportItems.Add(path);
            // The first path becomes the folder named in the completion message.
            importResults.folder = paths[0];
            // Settings are copied onto the result, so the worker reads them from its argument
            // instead of from settings.
            importResults.IgnoreInjectorPlaybackRegions = settings.IgnoreInjectorPlaybackRegions;
            importResults.LongPathsEnabled = settings.LongPathsEnabled;
            _SoundPlayer.Pause();
            StartImportWorker(importResults);
        }

        /// <summary>
        /// The same start as a drop on the results grid: a new worker with its handlers, and the
        /// import panel shown before it runs.
        /// </summary>
        private void StartImportWorker(ImportResults importResults)
        {
            // A new worker is made for each run; the completed handler sets the old one to null,
            // so handlers are never attached twice to the same worker.
            ImportWorker = new BackgroundWorker();
            ImportWorker.WorkerSupportsCancellation = true;
            ImportWorker.WorkerReportsProgress = true;
            ImportWorker.DoWork += ImportWorker_ImportSoundFiles;
            ImportWorker.RunWorkerCompleted += ImportWorker_ImportSoundFilesCompleted;
            ImportWorker.ProgressChanged += ImportWorker_ProgressChangedEventHandler;
            grdImport.Visibility = Visibility.Visible;
            // The ImportResults arrives as e.Argument in ImportWorker_ImportSoundFiles.
            ImportWorker.RunWorkerAsync(importResults);
        }

        #endregion

    }
}
