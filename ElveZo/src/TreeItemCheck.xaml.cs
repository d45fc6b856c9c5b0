/*
 * Shows one row of a tree that stands for either an import (one or more root folders of sound
 * files) or a group, chosen by which constructor runs; the readonly `type` field, "import" or
 * "group", then routes every handler. Checkbox toggles write a hide flag through
 * WindowMain.self.dbc, keep the shared hide and show lists on WindowMain.self in step, and ask the
 * grid to refresh. Ctrl-click and the focus menu add the row to the show lists. A plain click
 * swaps those lists for this row alone around one FillResults call and then restores them. Rescan
 * walks the import's roots and sorts each sound file as new, changed or unchanged against the
 * database records and the last scan date, asks for confirmation, then deletes stale records,
 * re-imports files in transactions and stamps a new scan date. Rename, color change, root-folder
 * change and dropping files onto a group also write through the same database controller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using Sid.Windows.Controls;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ElveZo.Windows;
using Ookii.Dialogs.Wpf;
using static System.Boolean;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for TreeItemCheck.xaml
    /// </summary>
    public partial class TreeItemCheck
    {
        /// <summary>
        /// Static list shared by every row, created on first use; stackPanel_DragEnter adds each
        /// row whose AllowDrop it turned off while WindowMain.self.TabState is non-zero, and
        /// nothing in this class removes entries or turns AllowDrop back on.
        /// </summary>
        public static List<TreeItemCheck> dropDisabledGroups;
        /// <summary>
        /// Group color index kept as a string; the group constructor parses it with
        /// Convert.ToInt32, so a non-numeric value throws there, and import rows keep "0".
        /// </summary>
        private readonly string _colorcode = "0";
        /// <summary>
        /// Last scan date as text. rescan_Click parses it with getDateTime to get the cutoff for
        /// changed files, and after a successful commit replaces it with the current time in the
        /// first format getDateTime tries.
        /// </summary>
        private string _dateAdded = "";
        /// <summary>
        /// For a group this is the group name and keys groupname_toHide, groupname_toShow and the
        /// grid's "group" column; for an import it is the group argument, which rescan passes to
        /// getGroupNameById.
        /// </summary>
        private readonly string _group = "";
        /// <summary>
        /// Database id of the import or group; while it is empty, delete_Click and
        /// cmbColor_SelectionChanged do nothing.
        /// </summary>
        public string _id = "";
        public string _name = "";
        private int _useDriveId = 1;
        /// <summary>
        /// Holds the wait window most recently created by DoWorkWithModal.
        /// </summary>
        public WindowPleaseWait wpW;
        /// <summary>
        /// Set once by whichever constructor runs, to "import" or "group"; every handler branches
        /// on it.
        /// </summary>
        private readonly string type = "";
        /// <summary>
        /// Static, so it is shared by all rows; SearchDirHandler updates the progress text only
        /// when the reported folder differs from this value, and rescan resets it to "" so the
        /// first folder of a scan is always shown.
        /// </summary>
        private static string sCurrFolder = "";

        /// <summary>
        /// Builds an import row. The checkbox handlers are detached while the stored state is
        /// applied, so loading a row never writes a hide flag back to the database or edits the
        /// shared lists.
        /// </summary>
        public TreeItemCheck(string id, string folderpath, string dateAdded, string group, string name, string isDimmed, int useDriveId)
        {
            InitializeComponent();
            // Bindings in the control read from the shared settings object, not from this row.
            DataContext = WindowMain.settings;
            // Without detaching first, setting IsChecked below would run CheckBox_Checked, which
            // calls updateHideMe and updateShowHideMeInGrid for every row being built; they are
            // attached again once the state is set.
            chkImports.Checked -= CheckBox_Checked;
            chkImports.Unchecked -= CheckBox_Checked;
            chkImports.Visibility = Visibility.Visible;
            chkGroups.Visibility = Visibility.Hidden;

            // Roots arrive as one comma-separated string, e.g. "C:\A,D:\B" gives two entries; a
            // null or empty string leaves the empty list from the property initializer.
            if (!string.IsNullOrEmpty(folderpath)) FolderPaths = folderpath.Split(',').ToList();

            _name = name;
            _group = group;
            _dateAdded = dateAdded;
            _id = id;

            // Only "0" means shown (checked); any other value, null included, leaves the row
            // unchecked and dimmed. Both checkboxes get the state, though only chkImports is
            // visible here.
            chkGroups.IsChecked = isDimmed == "0";
            chkImports.IsChecked = isDimmed == "0";

            // A dimmed row starts dimmed by running the same storyboard CheckBox_Checked uses; a
            // missing resource or a failed cast is swallowed so construction still finishes.
            if (chkImports.IsChecked == false)
                try
                {
                    var sb = (Storyboard)FindResource("dimStackPanel");
                    BeginStoryboard(sb);
                }
                catch
                {
                }

            chkImports.Checked += CheckBox_Checked;
            chkImports.Unchecked += CheckBox_Checked;

            // The tooltip names the root only when there is exactly one; two or more roots, and
            // also zero, show "Multiple Folders".
            if (FolderPaths.Count == 1)
                stackPanel.ToolTip = "Name: " + _name + "\r\nRoot Folder: " + FolderPaths[0] + "\r\nDate Last Scanned: " + _dateAdded;
            else
                stackPanel.ToolTip = "Name: " + _name + " \r\nRoot Folder: Multiple Folders " + "\r\nDate Last Scanned: " + _dateAdded;

            _useDriveId = useDriveId;
            type = "import";
            isHighlighted = false;
        }

        /// <summary>
        /// Builds a group row: only groups accept file drops and show the color picker. As in the
        /// import constructor, handlers are detached while stored values are applied so nothing is
        /// written back during construction.
        /// </summary>
        public TreeItemCheck(string idGroup, string groupname, string colocode, string isDimmed)
        {
            InitializeComponent();
            DataContext = WindowMain.settings;
            chkImports.Visibility = Visibility.Hidden;
            chkGroups.Visibility = Visibility.Visible;
            chkGroups.Checked -= CheckBox_Checked;
            chkGroups.Unchecked -= CheckBox_Checked;

            // Drop is wired only for groups; TreeItemCheck_Drop adds the dropped files to this
            // group.
            AllowDrop = true;
            Drop += TreeItemCheck_Drop;

            _id = idGroup;
            _name = groupname;
            _group = groupname;
            _colorcode = colocode;

            // Groups show their name in the label here; the import constructor does not set
            // label.Text.
            label.Text = _group;
            color.Visibility = Visibility.Visible;
            // SelectionChanged is detached so that loading the stored index does not call
            // updateColorForGroup or repaint grid rows; the stored string must parse as an int and
            // be a valid index for the combo.
            color.SelectionChanged -= cmbColor_SelectionChanged;
            color.SelectedIndex = Convert.ToInt32(_colorcode);
            color.SelectionChanged += cmbColor_SelectionChanged;

            // Same rule as for imports: only "0" leaves the row checked and undimmed.
            chkGroups.IsChecked = isDimmed == "0";
            chkImports.IsChecked = isDimmed == "0";

            if (chkGroups.IsChecked == false)
                try
                {
                    var sb = (Storyboard)FindResource("dimStackPanel");
                    BeginStoryboard(sb);
                }
                catch
                {
                }

            chkGroups.Checked += CheckBox_Checked;
            chkGroups.Unchecked += CheckBox_Checked;

            type = "group";
            isHighlighted = false;
        }

        /// <summary>
        /// Root folders of an import, empty for groups; rescan_Click replaces this list with the
        /// roots that still exist, and mnuitemChangeRootFolder_Click works only when it holds
        /// exactly one entry.
        /// </summary>
        public List<string> FolderPaths { get; private set; } = new List<string>();

        /// <summary>
        /// Kept in step with TreeViewItem.IsSelected by the highlight handlers and
        /// RemoveHighlighted.
        /// </summary>
        public bool isHighlighted { get; set; }

        public string Title => _name;

        /// <summary>
        /// Opens the delete dialog for this import or group, owned by the main window. It refuses
        /// while the import panel is visible, stops playback, then needs DELETE rights; the delete
        /// dialog opens only when the database connection opens. Group rows pass their FolderPaths,
        /// which for a group is always the empty initial list.
        /// </summary>
        private void delete_Click(object sender, RoutedEventArgs e)
        {
            if (WindowMain.self.grdImport.Visibility == Visibility.Visible)
            {
                // The import panel being visible is the test for an import in progress;
                // color_PreviewMouseLeftButtonDown uses the same test.
                WindowMain.ShowMessage(LogEventType.Information, "", "Wait until Importing is Finished for this Function!");
                return;
            }

            // Playback is stopped before the privilege check, so it stops even when the delete is
            // then refused.
            WindowMain.self._SoundPlayer.KillBASS();

            if (!WindowMain.self.ChkPrevileges("DELETE", WindowMain.self.dbc, true)) return;

            if (_id != "" && type.Equals("import"))
            {
                if (WindowMain.self.dbc.Open())
                {
                    var wd = new WindowDeleteImport(_id, FolderPaths, _name, type);
                    wd.ShowDialog(WindowMain.self.ElveZo);
                }
            }
            else if (_id != "" && type.Equals("group"))
            {
                if (WindowMain.self.dbc.Open())
                {
                    var wd = new WindowDeleteImport(_id, FolderPaths, _group, type);
                    wd.ShowDialog(WindowMain.self.ElveZo);
                }
            }
        }

        /// <summary>
        /// Progress callback given to FindFiles during rescan. It shows only the last path part of
        /// the current folder, truncated to 80 characters, and skips repeats of the same folder
        /// using the static sCurrFolder; bCancel is left unchanged here.
        /// </summary>
        public void SearchDirHandler(ref string sCurrentFolder, ref bool bCancel)
        {
            if (sCurrentFolder != sCurrFolder)
            {
                sCurrFolder = sCurrentFolder;
                ProgressDialog.Current.ReportWithCancellationCheck(0, "{0}", Utils.TruncatePath(Path.GetFileName(sCurrFolder), 80));
            }
        }

        /// <summary>
        /// Turns the stored scan date into a DateTime by trying fixed en-US formats in order,
        /// 12-hour with AM/PM first, then "hh" without a designator, then 24-hour, returning the
        /// first match. A date such as "03/04/2020 1:00:00 PM" matches the first format and is read
        /// month first, as March 4. If every format fails it falls back to Convert.ToDateTime with
        /// the current culture; if that throws too, dt holds DateTime.MinValue from the last failed
        /// TryParseExact, so every known file counts as changed.
        /// </summary>
        private DateTime getDateTime(string datetime)
        {
            // This initial value never survives: each failed TryParseExact overwrites dt with
            // DateTime.MinValue.
            var dt = DateTime.Now;
            if (DateTime.TryParseExact(datetime, "MM/dd/yyyy h:mm:ss tt", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParseExact(datetime, "dd/MM/yyyy h:mm:ss tt", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParseExact(datetime, "yyyy/MM/dd h:mm:ss tt", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParseExact(datetime, "yyyy/dd/mm h:mm:ss tt", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;

            if (DateTime.TryParseExact(datetime, "MM/dd/yyyy hh:mm:ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParseExact(datetime, "dd/MM/yyyy hh:mm:ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParseExact(datetime, "yyyy/MM/dd hh:mm:ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParseExact(datetime, "yyyy/dd/mm HH:mm:ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;

            if (DateTime.TryParseExact(datetime, "MM/dd/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParseExact(datetime, "dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParseExact(datetime, "yyyy/MM/dd HH:mm:ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;
            if (DateTime.TryParseExact(datetime, "yyyy/dd/mm HH:mm:ss", new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out dt))
                return dt;

            // The fallback accepts whatever the current culture can parse, so on a non-US machine
            // a month-first value rejected by the formats above may still be read differently
            // here.
            try
            {
                return Convert.ToDateTime(datetime);
            }
            catch (Exception)
            {
            }

            return dt;
        }

        /// <summary>
        /// Rescans one import in two progress-dialog passes with a confirmation between them. Pass
        /// one only reads: it sorts each sound file under the roots into new, changed or unchanged
        /// and collects the database records no file matched. Pass two deletes those records,
        /// imports every new or changed file inside transactions, links the new ids to this import,
        /// and stamps the scan date. Group rows stop once the privilege and drive-mapping checks
        /// pass and playback is stopped.
        /// </summary>
        private void rescan_Click(object sender, RoutedEventArgs e)
        {
            // Declared outside the lambdas because both progress-dialog passes and the summary
            // after them share these counters and collections.
            int changedCount, deletedCount, insertedFileCount, fileId;
            StringCollection errors;
            Dictionary<string, RescanItem> importFileNames;
            Dictionary<string, bool> newFiles;
            DateTime from_date;
            List<string> missingFiles;
            List<int> deletedIds;
            List<int> newIds;

            // Rescan needs UPDATE rights; the false argument differs from the true that
            // delete_Click passes.
            if (!WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false))
            {
                WindowMain.ShowMessage(LogEventType.Error, "Rescanning is NOT allowed with your server credentials!! Contact your system admin.", null);
                return;
            }

            // With drive mapping on, every root is resolved through substPath, so the user
            // confirms scanning the remapped locations before anything else happens.
            if (WindowMain.settings.bDriveMapping)
            {
                var res = WindowMain.ShowQuestion("\r\nWarning: Drive ReMapping is currently Enabled!",
                    "We will 'Rescan' for changes based on the ReMapped [folder] path and NOT the Original [folder] path.\r\nFYI: You can disable this on the Options Page.\r\n\r\nContinue 'Rescan' with ReMapping Enabled?");

                if (res != TaskDialogResult.Yes)
                    return;
            }

            WindowMain.self._SoundPlayer.KillBASS();

            // Only imports have root folders to scan.
            if (type.Equals("import"))
            {
                // Without any recorded root there is nothing to scan or compare, so the user is
                // told and the method ends.
                if (FolderPaths.Count == 0)
                {
                    WindowMain.ShowMessage(LogEventType.Information, "", "Rescan NOT possilble...This Import has no folders attached to it!!");
                    return;
                }

                // Keeps only the roots that still exist: a directory or a single file after
                // substPath. FolderPaths is replaced by that list for the rest of
                // this item's life, and the rescan stops when none is left.
                var missingFolders = new List<string>();
                // A root counts as present if substPath gives an existing directory or an existing
                // file; a single file can be a root.
                foreach (var folder in FolderPaths)
                {
                    if (Directory.Exists(WindowMain.self.substPath(folder)))
                    {
                        missingFolders.Add(folder);
                    }
                    else if (File.Exists(WindowMain.self.substPath(folder)))
                    {
                        missingFolders.Add(folder);
                    }
                }

                if (missingFolders.Count > 0)
                {
                    FolderPaths.Clear();
                    FolderPaths = missingFolders;
                }
                else
                {
                    WindowMain.ShowMessage(LogEventType.Information, "",
                        "This 'Imports' Root Folder can't be found in it's orginal location OR this 'Import' was created without a single Root Folder..\r\nRescanning is NOT possible!!");
                    return;
                }

                // This check runs after FolderPaths has already been trimmed to the existing
                // roots, so a refused rescan still leaves the trimmed list.
                if (WindowMain.self.ImportWorker != null && WindowMain.self.ImportWorker.IsBusy)
                {
                    WindowMain.ShowMessage(LogEventType.Information, "",
                        "Importing is currently in progress...Please try rescanning when finished");
                    return;
                }

                string strMsg;

                strMsg = "The last time the '" + _name + "' Import was scanned was '" + _dateAdded + "\r\n\r\nRescan it now for changes?";
                var res = WindowMain.ShowQuestion(strMsg, "This may take a while....\r\n\r\nTIP: If it's running super slow, execute 'Rebuild Indexes' from the Database Menu and try again.");

                if (res != TaskDialogResult.Yes)
                    return;

                // Counters are reset each time because they are read after both passes to build
                // the summary.
                deletedCount = 0;
                insertedFileCount = 0;
                changedCount = 0;
                fileId = 0;
                errors = new StringCollection();

                try
                {
                    // Database records for this import, keyed by file path. Lookups use the exact
                    // string FindFiles returns, so a file whose path text differs from the stored
                    // key is treated as new.
                    importFileNames = WindowMain.self.dbc.getImportedFileIDsByidimports(_id);
                    newFiles = new Dictionary<string, bool>();
                    deletedIds = new List<int>();
                    missingFiles = new List<string>();
                    // Cutoff for changed files: a known file written after this instant is
                    // re-imported.
                    from_date = getDateTime(_dateAdded);

                    // Collects the database ids of rows inserted in pass two; they are linked to
                    // this import once the loop ends.
                    newIds = new List<int>();

                    // Step 1~2: scan and compare with database
                    var dgresult1 = ProgressDialog.Execute((Window)WindowMain.self, "Scanning and Comparing Differences...", () =>
                    {
                        // Cleared so SearchDirHandler reports the first folder of this scan even
                        // if it matches the last one shown in an earlier scan.
                        sCurrFolder = "";

                        foreach (var checking_folder in FolderPaths)
                        {
                            ProgressDialog.Current.ReportWithCancellationCheck(0, "{0}", Utils.TruncatePath("Building Change List...Please Wait.", 80));
                            var sFolder = WindowMain.self.substPath(checking_folder);
                            if (Directory.Exists(sFolder))
                            {
                                // FindFiles is disposed after each root; SearchDirHandler receives
                                // progress while it searches.
                                using (var fs = new FindFiles(true))
                                {
                                    fs.SearchProgress = SearchDirHandler;
                                    try
                                    {
                                        // A root whose search returns false is skipped without a
                                        // message and the loop moves to the next root.
                                        if (!fs.Search(sFolder, "*.*"))
                                        {
                                            continue;
                                        }

                                        foreach (var file in fs.Files)
                                        {
                                            // Extensions are lowercased before the soundExtensions
                                            // lookup, so ".WAV" and ".wav" are treated alike;
                                            // other files are ignored.
                                            var ext = Path.GetExtension(file).ToLower();

                                            if (WindowMain.soundExtensions.Contains(ext))
                                            {
                                                // Each sound file is sorted three ways. Not in the
                                                // database: newFiles[file] = true (new). In the
                                                // database and written after from_date:
                                                // newFiles[file] = false (changed). In the database
                                                // and older: its record is marked used. A changed
                                                // file's record stays unused, so it is deleted and
                                                // re-imported. Example with the last scan on Jan 1:
                                                // C not in the database is new; A written Jan 2 is
                                                // changed; B written Dec 30 is kept; a record D with
                                                // no file on disk stays unused and is removed.
                                                if (importFileNames.ContainsKey(file) == false)
                                                {
                                                    if (newFiles.ContainsKey(file) == false)
                                                    {
                                                        newFiles.Add(file, true); // it wasn't found in database records
                                                    }
                                                    else
                                                    {
                                                        // A path already in newFiles, e.g. one reached
                                                        // through two overlapping roots, is logged and not
                                                        // added twice.
                                                        Utils.LogWrite(LogEventType.Information, "rescan_Click: added new existed file " + file);
                                                    }
                                                }
                                                else
                                                {
                                                    // LastWriteTime is local time and is compared
                                                    // against the parsed scan date.
                                                    var fi = new FileInfo(file);
                                                    if (fi.LastWriteTime > from_date)
                                                    {
                                                        if (newFiles.ContainsKey(file) == false)
                                                        {
                                                            newFiles.Add(file, false);
                                                        }
                                                        else
                                                        {
                                                            Utils.LogWrite(LogEventType.Information, "rescan_Click: added twice existed file " + file);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Marking the record used is what keeps it out of
                                                        // deletedIds below.
                                                        importFileNames[file].used = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception fse)
                                    {
                                        // A failure while searching one root is shown to the user
                                        // and the scan carries on with the remaining roots.
                                        WindowMain.ShowMessage(LogEventType.Error, "rescan_Click: FindFiles.Search", sFolder, fse.ToString());
                                    }
                                }
                            }
                            else if (File.Exists(sFolder))
                            {
                                var ext = Path.GetExtension(sFolder).ToLower();

                                if (WindowMain.soundExtensions.Contains(ext))
                                {
                                    if (importFileNames.ContainsKey(sFolder) == false)
                                    {
                                        if (newFiles.ContainsKey(sFolder) == false)
                                        {
                                            newFiles.Add(sFolder, true); // it wasn't found in database records
                                        }
                                        else
                                        {
                                            Utils.LogWrite(LogEventType.Error, "rescan_Click: added new existed file " + sFolder);
                                        }
                                    }
                                    else
                                    {
                                        var fi = new FileInfo(sFolder);
                                        if (fi.LastWriteTime > from_date)
                                        {
                                            if (newFiles.ContainsKey(sFolder) == false)
                                            {
                                                newFiles.Add(sFolder, false);
                                            }
                                            else
                                            {
                                                Utils.LogWrite(LogEventType.Error, "rescan_Click: added twice existed file " + sFolder);
                                            }
                                        }
                                        else
                                        {
                                            importFileNames[sFolder].used = true;
                                        }
                                    }
                                }
                            }
                        }

                        // The label is changed through the application dispatcher so the update
                        // runs on the UI thread.
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            ProgressDialog.Self.Label = "Searching for Missing files ...";
                        }));
                        // An empty report that exists to check for cancellation before the
                        // database-only pass.
                        ProgressDialog.Current.ReportWithCancellationCheck(0, "{0}", "");

                        // Now, get the filenames for which used = false
                        var sliceDBOnlyItems = importFileNames.Where(kvp => kvp.Value.used == false);
                        foreach (var item in sliceDBOnlyItems)
                        {
                            deletedIds.Add(item.Value.dbid);
                        }

                        // Now, Get the size just for informing purpose  
                        changedCount = newFiles.Where(kvp => kvp.Value == false).Count();

                    }, new ProgressDialogSettings(true, true, false));

                    // Pass one only reads from the database, so cancelling or failing here leaves
                    // everything unchanged.
                    if (dgresult1.Cancelled)
                    {
                        WindowMain.ShowMessage(LogEventType.Information, "\r\nRescan Cancelled!", "");
                        return;
                    }
                    else if (dgresult1.OperationFailed)
                    {
                        WindowMain.ShowMessage(LogEventType.Error, "\r\nRescan Failed !!", "");
                        return;
                    }

                    // confirm actions to happen
                    strMsg = "\r\nThe '" + _name + "' Import was Analyzed\r\nHere's the report...";
                    // Changed files are counted in both the first and the third number: with 3
                    // new, 2 changed and 1 missing the dialog reads 5 added, 2 changed, 3 removed.
                    var res2 = WindowMain.ShowQuestion(strMsg, $"{newFiles.Count} Newly added files (will be added)\r\n{changedCount} Changed files (will be modified)\r\n{deletedIds.Count} Missing files (will be removed)\r\n\r\nCommit these changes to the Database??");
                    if (TaskDialogResult.Yes != res2)
                    {
                        // no more work to do
                        return;
                    }

                    // Step 3~4: update database
                    var dgresult = ProgressDialog.Execute((Window)WindowMain.self, "Committting changes to Database...", () =>
                    {
                        // Progress units are one per file to import plus one per deleted id, with
                        // all deletions reported as one block. With 5 files to import and 3
                        // deletions total is 8, and the report after deletion is (int)(100.0 * 3 /
                        // 8 + 0.05) = 37.
                        int total = newFiles.Count + deletedIds.Count;
                        int progressed = 0;
                        if (total > 0)
                        {
                            if (deletedIds.Count > 0)
                            {
                                Application.Current.Dispatcher.BeginInvoke((Action)(() => { ProgressDialog.Self.Label = "Removing Missing files ..."; }));
                                ProgressDialog.Current.ReportWithCancellationCheck(0, ""); // report just for checking cancellation
                                // The shared connection is re-created whenever it is null before
                                // each database call in this pass.
                                if (WindowMain.self.dbc.dbConnection == null)
                                    WindowMain.self.dbc.dbConnection = clsGetConnection.GetConnection();
                                // The file links for this import are removed first, then the
                                // records themselves, both by the ids collected in pass one.
                                WindowMain.self.dbc.DeleteImportFiles(_id, deletedIds.ToArray()); // remove file links for this import

                                int p = (int)(100.0 * deletedIds.Count / total + 0.05);
                                ProgressDialog.Current.ReportWithCancellationCheck(p, "Please Wait ...");
                                if (WindowMain.self.dbc.dbConnection == null)
                                    WindowMain.self.dbc.dbConnection = clsGetConnection.GetConnection();
                                WindowMain.self.dbc.Delete(deletedIds.ToArray());

                                deletedCount = deletedIds.Count;
                                progressed += deletedCount;
                            }

                            if (newFiles.Count > 0)
                            {
                                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    ProgressDialog.Self.Label = "Adding new files ...";
                                }));

                                if (WindowMain.self.dbc.dbConnection == null)
                                    WindowMain.self.dbc.dbConnection = clsGetConnection.GetConnection();
                                // The name of this import's group, given to every new file; a
                                // changed file keeps the group its old record had.
                                var gname = WindowMain.self.dbc.getGroupNameById(_group);
                                var tran = WindowMain.self.dbc.dbConnection.BeginTransaction();
                                try
                                {
                                List<string> newSingleImportNewFiles = new List<string>();
                                foreach (var item in newFiles)
                                {
                                    bool ok = false;

                                    // Incremented before the file is imported, so the last file
                                    // reports 100: with total 8 and 3 deletions the first file
                                    // reports (int)(50.05) = 50.
                                    progressed++;
                                    var work_progress = (int)(100.0 * progressed / (float)total + 0.05);

                                    // The progress text is the file's parent folder:
                                    // "C:\Music\Drums\kick.wav" splits into 4 parts and shows
                                    // "Drums"; "C:\kick.wav" has only 2 parts and shows "".
                                    var aa = item.Key.Split(Path.DirectorySeparatorChar);
                                    var smallPath = (aa.Length > 2) ? aa[aa.Length - 2] : "";
                                    ProgressDialog.Current.ReportWithCancellationCheck(work_progress, "{0}", Utils.TruncatePath(smallPath, 80));

                                    try
                                    {
                                        // Every file goes through the same insert with the open
                                        // transaction; errors it reports go into the errors
                                        // collection for the HTML report, and a false result is
                                        // logged without stopping the loop.
                                        ok = WindowMain.self.ImportSoundFile(item.Key, errors, false, tran);
                                        if (ok)
                                        {
                                            insertedFileCount++;

                                            // Reads the id of the row just inserted so it can be
                                            // grouped and later linked to this import.
                                            fileId = WindowMain.self.dbc.insertedID(false);

                                            var gname2 = gname;
                                            // Only changed files (Value false) were found in
                                            // importFileNames, and the && stops before the indexer
                                            // for new files, so the lookup cannot miss.
                                            if (item.Value == false && importFileNames[item.Key].group.Length > 0)
                                                gname2 = importFileNames[item.Key].group;

                                            if (gname2.Length > 0)
                                            {
                                                string[] idfile = { fileId.ToString() };
                                                WindowMain.self.dbc.updateFilesInSoundForGroup(idfile, gname2, false);
                                            }

                                            newIds.Add(fileId);
                                        }
                                        else
                                        {
                                            Utils.LogWrite(LogEventType.Error, string.Format("rescan_Click: Failed to import {0}", item.Key));
                                        }
                                    }
                                    catch (Exception se) { Utils.LogWrite(LogEventType.Error, "rescan_Click: " + se); }

                                    // Commits after every 100 successful inserts and opens a new
                                    // transaction on the same connection; failed files do not
                                    // advance insertedFileCount, so a failure while the count sits
                                    // at a multiple of 100 commits again with nothing new in the
                                    // batch.
                                    if (insertedFileCount >= 100 && (insertedFileCount % 100) == 0)
                                    {
                                        // commit each 100 items for speed
                                        tran.Commit();
                                        tran.Dispose();
                                        tran = WindowMain.self.dbc.dbConnection.BeginTransaction();
                                    }
                                }
                                // commit last
                                tran.Commit();
                                tran.Dispose();
                                }
                                finally
                                {
                                    tran.Dispose();
                                }

                                // Links the new ids to this import either through the shared
                                // controller or through a separate controller opened and closed
                                // just for this call, depending on clsGetConnection.whichCon; if
                                // that controller fails to open, no links are added.
                                if (clsGetConnection.whichCon == "cube")
                                {
                                    WindowMain.self.dbc.AddImportFiles(_id, newIds.ToArray());
                                }
                                else
                                {
                                    var local_dbc = new DatabaseController();
                                    if (local_dbc.Open())
                                    {
                                        local_dbc.AddImportFiles(_id, newIds.ToArray());
                                        local_dbc.Close(1);
                                    }
                                }

                            }
                        }
                    }, new ProgressDialogSettings(true, true, false));

                    // The scan date is stamped only when the commit finished, so the next rescan
                    // only treats files written after now as changed.
                    if (!dgresult.Cancelled && !dgresult.OperationFailed)
                    {
                        // Written in the first format getDateTime tries, with en-US culture, so
                        // the next rescan parses it on its first attempt whatever the machine's
                        // culture.
                        _dateAdded = DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", new System.Globalization.CultureInfo("en-US"));
                        WindowMain.self.dbc.updateImportDate(_id, _dateAdded);
                    }

                    if (dgresult.Cancelled)
                    {
                        WindowMain.ShowMessage(LogEventType.Information, "\r\nRescan Cancelled!", "");
                    }
                    else if (dgresult.OperationFailed)
                    {
                        WindowMain.ShowMessage(LogEventType.Error, "\r\nRescan Failed !!", "");
                    }
                    else
                    {
                        // Changed files were both deleted and re-inserted, so they are subtracted
                        // from both counts: 3 new and 2 changed with all inserts succeeding give 5
                        // − 2 = 3 added; 1 missing plus 2 changed gives 3 − 2 = 1 removed.
                        var addCount = insertedFileCount - changedCount;
                        var addDelete = deletedCount - changedCount;
                        var caption = "\r\nRescan has completed!";
                        string detailMessage = string.Empty;
                        string message;

                        // Import errors are written line by line to a temporary .html file, and
                        // its path is added as the message detail; if writing fails, the summary
                        // is shown without it.
                        if (errors.Count > 0)
                        {
                            var htmlFile = Path.ChangeExtension(Utils.GetTempFileName(), ".html");
                            try
                            {
                                using (var log = System.IO.File.AppendText(htmlFile))
                                {
                                    log.WriteLine("<html>\n<title><Elvezo importing errors></title>");
                                    log.WriteLine("<body text=#A9C7E0 bgcolor=162232>");

                                    foreach (var err in errors)
                                    {
                                        log.WriteLine(err);
                                        log.WriteLine("<br />");
                                        Utils.LogWrite(LogEventType.Error, "Rescan_Click" + err);
                                    }

                                    log.WriteLine("</body>");
                                    log.WriteLine("</html>");
                                    log.Close();
                                }

                                detailMessage = string.Format("See detailed report here: " + @htmlFile);
                            }
                            catch { }
                        }
                        if (addCount > 0)
                            message = string.Format("Successfully Imported {0} files.", addCount);
                        else
                            message = "No new audio files found.";

                        if (addDelete > 0)
                            message += string.Format("\r\n{0} record(s) removed.", addDelete);

                        if (changedCount > 0)
                            message += string.Format("\r\n{0} record(s) changed.", changedCount);

                        // The grid is reloaded only when rows were added or removed, so a rescan
                        // that found only changed files shows the summary without refreshing.
                        Dispatcher.Invoke(() =>
                        {
                            if (addCount > 0 || addDelete > 0)
                                WindowMain.self.FillResults();
                        });

                        if (detailMessage.Length == 0)
                            WindowMain.ShowMessage(LogEventType.Information, caption, message);
                        else
                            WindowMain.ShowMessage(LogEventType.Information, caption, message, detailMessage);
                    }
                }
                catch (Exception se) { WindowMain.ShowError("Rescan failed !!", se.ToString()); }
            }
        }

        /// <summary>
        /// Handles Checked and Unchecked for whichever checkbox this row uses. Checking removes the
        /// id or group name from the hide list, writes flag 0, refreshes the grid and undims.
        /// Unchecking adds it to the hide list, writes flag 1, dims, drops any focus highlight,
        /// then refreshes. Imports are keyed by _id, groups by _group.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (type.Equals("import"))
            {
                if (chkImports.IsChecked == true)
                {
                    if (WindowMain.self.importIds_Tree_Hide.Contains(_id))
                        WindowMain.self.importIds_Tree_Hide.Remove(_id);

                    WindowMain.self.dbc.updateHideMe(_id, 0);

                    WindowMain.self.updateShowHideMeInGrid();

                    try
                    {
                        var sb = (Storyboard)FindResource("undimStackPanel");
                        BeginStoryboard(sb);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    if (!WindowMain.self.importIds_Tree_Hide.Contains(_id)) WindowMain.self.importIds_Tree_Hide.Add(_id);

                    WindowMain.self.dbc.updateHideMe(_id, 1);

                    try
                    {
                        var sb = (Storyboard)FindResource("dimStackPanel");
                        BeginStoryboard(sb);
                    }
                    catch
                    {
                    }

                    // Unhighlighting runs before the grid refresh so a row that has just been
                    // hidden is also out of the show list when the grid is rebuilt.
                    RemoveHighlighted();
                    WindowMain.self.updateShowHideMeInGrid();
                }
            }
            else if (type.Equals("group"))
            {
                if (chkGroups.IsChecked == true)
                {
                    if (WindowMain.self.groupname_toHide.Contains(_group))
                        WindowMain.self.groupname_toHide.Remove(_group);

                    // The group update receives both the group name and its id, while
                    // groupname_toHide is keyed by name only.
                    WindowMain.self.dbc.updateHideMeForGroup(_group, _id, 0);

                    WindowMain.self.updateShowHideMeInGrid();

                    try
                    {
                        var sb = (Storyboard)FindResource("undimStackPanel");
                        BeginStoryboard(sb);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    if (!WindowMain.self.groupname_toHide.Contains(_group)) WindowMain.self.groupname_toHide.Add(_group);

                    WindowMain.self.dbc.updateHideMeForGroup(_group, _id, 1);

                    try
                    {
                        var sb = (Storyboard)FindResource("dimStackPanel");
                        BeginStoryboard(sb);
                    }
                    catch
                    {
                    }

                    RemoveHighlighted();
                    WindowMain.self.updateShowHideMeInGrid();
                }
            }
        }

        /// <summary>
        /// Removes this row's focus: plays the off storyboard, deselects the tree item, removes
        /// this row from the show list for its type and clears isHighlighted. It does not refresh
        /// the grid; each caller calls updateShowHideMeInGrid afterward.
        /// </summary>
        public void RemoveHighlighted()
        {
            try
            {
                var sb = (Storyboard)FindResource("HighlightOFF");
                BeginStoryboard(sb);
            }
            catch
            {
            }

            TreeViewItem.IsSelected = false;
            switch (type)
            {
                case "group":

                    // List.Remove on a name that is not present does nothing, so calling this on a
                    // row that was never focused is harmless.
                    if (_group.Length > 0) WindowMain.self.groupname_toShow.Remove(_group);

                    break;
                case "import":

                    if (WindowMain.self.importIds_Tree_Show.Contains(_id)) WindowMain.self.importIds_Tree_Show.Remove(_id);
                    break;
            }

            isHighlighted = false;
        }

        /// <summary>
        /// With Ctrl held, a click toggles this row in the persistent focus set: a focused row is
        /// unfocused; an unfocused row is focused only while its checkbox is checked, so hidden
        /// rows cannot be focused. Without Ctrl the click shows just this row once, leaving the
        /// focus set unchanged. mnuitemDisplay_Click calls this with null arguments, which is safe
        /// because neither argument is read.
        /// </summary>
        private void stackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Keyboard.IsKeyDown reads the keyboard state at the moment of the call, so the same
            // test also applies when the menu item invokes this method.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (TreeViewItem.IsSelected)
                {
                    RemoveHighlighted();
                    WindowMain.self.updateShowHideMeInGrid(type);
                }
                else
                {
                    if (type.Equals("import"))
                    {
                        // Hidden (unchecked) rows cannot be focused; the click does nothing.
                        if (chkImports.IsChecked == false) return;
                    }
                    else if (type.Equals("group"))
                    {
                        if (chkGroups.IsChecked == false) return;
                    }

                    TreeViewItem.IsSelected = true;
                    try
                    {
                        var sb = (Storyboard)FindResource("HighlightON");
                        BeginStoryboard(sb);
                    }
                    catch
                    {
                    }

                    isHighlighted = true;

                    if (type.Equals("import"))
                    {
                        if (!WindowMain.self.importIds_Tree_Show.Contains(_id)) WindowMain.self.importIds_Tree_Show.Add(_id);
                        WindowMain.self.updateShowHideMeInGrid(type);
                    }
                    else if (type.Equals("group"))
                    {
                        if (_group.Length > 0 && !WindowMain.self.importIds_Tree_Show.Contains(_group)) WindowMain.self.groupname_toShow.Add(_group);

                        WindowMain.self.updateShowHideMeInGrid(type);
                    }
                }
            }
            else
            {
                // The show lists are copied, replaced by this import alone for one FillResults
                // call, then restored, so the grid shows only this import while the persistent
                // focus set stays as it was. Both lists are saved and restored.
                if (type.Equals("import"))
                {
                    var tmpIds = new List<string>();
                    tmpIds.AddRange(WindowMain.self.importIds_Tree_Show);
                    WindowMain.self.importIds_Tree_Show.Clear();
                    WindowMain.self.importIds_Tree_Show.Add(_id);

                    var tmpGrp = new List<string>();
                    tmpGrp.AddRange(WindowMain.self.groupname_toShow);
                    WindowMain.self.groupname_toShow.Clear();

                    WindowMain.self.FillResults();

                    WindowMain.self.importIds_Tree_Show.Clear();
                    WindowMain.self.importIds_Tree_Show.AddRange(tmpIds);
                    WindowMain.self.groupname_toShow.AddRange(tmpGrp);
                }
                else if (type.Equals("group"))
                {
                    // Same temporary swap as for imports, with this group's name as the only entry
                    // in the group show list and the import list empty.
                    var tmpIds = new List<string>();
                    tmpIds.AddRange(WindowMain.self.importIds_Tree_Show);
                    WindowMain.self.importIds_Tree_Show.Clear();

                    var tmpGrp = new List<string>();
                    tmpGrp.AddRange(WindowMain.self.groupname_toShow);
                    WindowMain.self.groupname_toShow.Clear();
                    WindowMain.self.groupname_toShow.Add(_group);

                    WindowMain.self.FillResults();

                    WindowMain.self.groupname_toShow.Clear();
                    WindowMain.self.groupname_toShow.AddRange(tmpGrp);
                    WindowMain.self.importIds_Tree_Show.AddRange(tmpIds);
                }
            }
        }

        /// <summary>
        /// Saves a new group color: refused while the import worker is busy unless the database
        /// name starts with "(s)", compared case-insensitively. Otherwise it writes the index as
        /// text, repaints matching grid rows and calls setGroupColor.
        /// </summary>
        private void cmbColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WindowMain.self.ImportWorker != null && WindowMain.self.ImportWorker.IsBusy && !WindowMain.settings.strDatabase.ToLower().StartsWith("(s)"))
            {
                WindowMain.ShowMessage(LogEventType.Error, "Not while Importing!", "You can NOT change a ‘Group’ color while Importing...\r\nunless using a (S)erver Database");
                return;
            }

            if (_id != "" && WindowMain.self.dbc.Open())
            {
                WindowMain.self.dbc.updateColorForGroup(_id, color.SelectedIndex.ToString());
                updateColorCodeInGrid(color.SelectedIndex);
                WindowMain.self.setGroupColor();
            }
        }

        /// <summary>
        /// The hover background applies only to unselected rows, so a focused row keeps its
        /// highlight while the pointer is over it.
        /// </summary>
        private void stackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            var tmpBrush = stackPanel.Background;
            if (TreeViewItem.IsSelected == false)
                stackPanel.Background = new SolidColorBrush(Color.FromArgb(50, 205, 193, 255));

            label.Foreground = Brushes.White;
        }

        private void stackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restores the background for the current state; the selected brush is the same one
            // mnuitemFocusUnfocus_Click sets when focusing.
            if (TreeViewItem.IsSelected)
            {
                stackPanel.Background = new SolidColorBrush(Color.FromArgb(155, 185, 163, 115));
            }
            else
            {
                stackPanel.Background = Brushes.Transparent;
                label.Foreground = new SolidColorBrush(Color.FromArgb(255, 201, 214, 224));
            }
        }

        /// <summary>
        /// Rejects the drag when any dropped path not starting with "http" has the extension ".db",
        /// compared case-sensitively; in that case AllowDrop is switched off without recording this
        /// row in dropDisabledGroups. When TabState is non-zero, drop is switched off and this row
        /// is recorded in the static list, but the row is still painted and marked. Otherwise the
        /// row is painted as a drop target and "  (add)" is appended to the label once.
        /// </summary>
        private void stackPanel_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data is DataObject && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var fil = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (fil != null)
                    foreach (var f in fil)
                    {
                        var fInfo = new FileInfo(f);
                        if (!f.StartsWith("http") && fInfo.Extension.Equals(".db"))
                        {
                            AllowDrop = false;
                            e.Effects = DragDropEffects.None;
                            return;
                        }
                    }
            }

            if (WindowMain.self.TabState != 0)
            {
                if (dropDisabledGroups == null) dropDisabledGroups = new List<TreeItemCheck>();
                AllowDrop = false;
                dropDisabledGroups.Add(this);
            }

            var tmpBrush = stackPanel.Background;
            stackPanel.Background = new SolidColorBrush(Color.FromArgb(255, 94, 83, 107));

            // The Contains test keeps repeated DragEnter events from appending the marker twice.
            if (!label.Text.Contains("(add)")) label.Text = label.Text + "  (add)";
        }

        /// <summary>
        /// Resets the background and strips the marker added in stackPanel_DragEnter.
        /// </summary>
        private void stackPanel_DragLeave(object sender, DragEventArgs e)
        {
            if (TreeViewItem.IsSelected) stackPanel.Background = new SolidColorBrush(Color.FromArgb(255, 195, 163, 76));
            else stackPanel.Background = Brushes.Transparent;

            // Seven characters is exactly "  (add)" (two spaces plus five), which is always
            // appended at the end: "Drums  (add)" becomes "Drums".
            if (label.Text.Contains("  (add)")) label.Text = label.Text.Remove(label.Text.Length - 7);
        }

        /// <summary>
        /// Adds the dropped files to this group by name, reloads the group list and paints the grid
        /// rows of this group with its current color. Drops that carry no file list are refused and
        /// left unhandled.
        /// </summary>
        private void TreeItemCheck_Drop(object sender, DragEventArgs e)
        {
            var treeItem = (TreeItemCheck)sender;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            e.Handled = true;
            // Reads the dropped file list as a string array.
            var tfiles = e.Data.GetData(DataFormats.FileDrop) as string[];

            // The group name, not the id, is what addFilesToGroup receives.
            WindowMain.self.addFilesToGroup(treeItem._group, tfiles);
            WindowMain.self.ReadGroups();
            // Repainting here gives the rows just added to the group this group's color.
            updateColorCodeInGrid(color.SelectedIndex);
        }

        /// <summary>
        /// Strips the drop marker on mouse-up as well, using the same seven-character trim as
        /// stackPanel_DragLeave.
        /// </summary>
        private void stackPanel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (label.Text.Contains("  (add)")) label.Text = label.Text.Remove(label.Text.Length - 7);
        }

        // context menu
        private void mnuitemRename_Click(object sender, RoutedEventArgs e)
        {
            // Starts an in-place rename after an UPDATE check: the label is swapped for a text box
            // holding the same text, the other buttons are hidden, and the text is selected.
            // txtbox_KeyDown saves the new name; txtbox_LostFocus and Escape restore the controls
            // without saving.
            if (!WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false))
            {
                WindowMain.ShowMessage(LogEventType.Error, "This operation is NOT allowed with your server credentials!! Contact your system admin.");
                return;
            }

            // The argument can be null, so Handled is set only when there is an event to mark.
            if (e != null)
                e.Handled = true;

            WindowMain.self.bFocus = true;

            label.Visibility = Visibility.Hidden;
            txtbox.Visibility = Visibility.Visible;
            txtbox.Text = label.Text;
            delete.Visibility = Visibility.Hidden;
            color.Visibility = Visibility.Hidden;
            rescan.Visibility = Visibility.Hidden;
            Keyboard.Focus(txtbox);
            txtbox.Focus();
            txtbox.SelectAll();
        }

        /// <summary>
        /// Needs UPDATE rights here; delete_Click then also checks DELETE rights before opening the
        /// dialog.
        /// </summary>
        private void mnuitemRemove_Click(object sender, RoutedEventArgs e)
        {
            if (!WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false))
            {
                WindowMain.ShowMessage(LogEventType.Error, "This operation is NOT allowed with your Server Credentials!! Contact your System Admin.");
                return;
            }

            delete_Click(null, null);
        }

        private void mnuitemRescan_Click(object sender, RoutedEventArgs e)
        {
            // rescan_Click reads neither argument, so null is passed.
            rescan_Click(null, null);
        }

        /// <summary>
        /// Points a single-root import at a new folder and remaps its records. Playback is paused
        /// before any check, so a refused request still pauses it. Groups and imports with no roots
        /// return silently, and imports with several roots are refused. Any answer other than No to
        /// the question continues. On success the import list is reloaded and the grid shows only
        /// this import, using the same swap and restore as a plain click.
        /// </summary>
        private void mnuitemChangeRootFolder_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.self._SoundPlayer.Pause();

            if (!WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false))
            {
                WindowMain.ShowMessage(LogEventType.Error, "This operation is NOT allowed with your Server Credentials!! Contact your System Admin.");
                return;
            }

            if (FolderPaths.Count == 0) return;

            if (FolderPaths.Count > 1)
            {
                WindowMain.ShowMessage(LogEventType.Information, "Imports:", "Import has multiple root folders. Unable to change root folder location.");
                return;
            }

            var result = WindowMain.ShowQuestion("Imports",
                "Are you sure you want to change the root directory?? This will also remap all records in this import to the new location.");
            if (result == TaskDialogResult.No)
                return;

            var dialog = new VistaFolderBrowserDialog();
            dialog.Description = "Browse for Folder";
            dialog.ShowNewFolderButton = false;

            if (dialog.ShowDialog() == true)
                if (WindowMain.self.dbc.ChangeImportRootFolder(FolderPaths.First(), dialog.SelectedPath, _id) > 0)
                {
                    WindowMain.self.ReadImports();
                    SystemSounds.Beep.Play();
                    WindowMain.self.SetMark("Root Folder Changed!");

                    var tmpIds = new List<string>();
                    tmpIds.AddRange(WindowMain.self.importIds_Tree_Show);
                    WindowMain.self.importIds_Tree_Show.Clear();
                    WindowMain.self.importIds_Tree_Show.Add(_id);

                    var tmpGrp = new List<string>();
                    tmpGrp.AddRange(WindowMain.self.groupname_toShow);
                    WindowMain.self.groupname_toShow.Clear();

                    WindowMain.self.FillResults();

                    WindowMain.self.importIds_Tree_Show.Clear();
                    WindowMain.self.importIds_Tree_Show.AddRange(tmpIds);
                    WindowMain.self.groupname_toShow.AddRange(tmpGrp);
                }
        }

        /// <summary>
        /// Toggles the row's visible/hidden state by flipping its checkbox; the Checked/Unchecked
        /// handler then does the database write and list updates. Setting IsChecked in code skips
        /// CheckBox_PreviewMouseDown, which is why the privilege check is repeated here.
        /// </summary>
        private void mnuitemShowHide_Click(object sender, RoutedEventArgs e)
        {
            if (!WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false))
            {
                WindowMain.ShowMessage(LogEventType.Error, "This operation is NOT allowed with your server credentials!! Contact your system admin.");
                return;
            }

            if (type.Equals("import"))
                if (chkImports.IsChecked == true)
                    chkImports.IsChecked = false;
                else
                    chkImports.IsChecked = true;
            else if (chkGroups.IsChecked == true)
                chkGroups.IsChecked = false;
            else
                chkGroups.IsChecked = true;
        }

        /// <summary>
        /// With Ctrl up this shows only this row in the grid; with Ctrl held it toggles focus
        /// instead, because stackPanel_MouseLeftButtonDown reads the keyboard state.
        /// </summary>
        private void mnuitemDisplay_Click(object sender, RoutedEventArgs e)
        {
            stackPanel_MouseLeftButtonDown(null, null);
        }

        // rename ui
        private void label_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // WindowMain.self.bFocus is set while the label has keyboard focus and cleared when it
            // loses it.
            WindowMain.self.bFocus = true;
        }

        private void label_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            WindowMain.self.bFocus = false;
        }

        /// <summary>
        /// Losing focus ends the rename without saving; only Enter in txtbox_KeyDown writes the new
        /// name.
        /// </summary>
        private void txtbox_LostFocus(object sender, RoutedEventArgs e)
        {
            ShowControlsAfterRename();
        }

        /// <summary>
        /// Escape cancels the rename. Enter with blank text does nothing and keeps the editor open.
        /// Enter with text saves only when the name differs ignoring case and UPDATE rights pass; a
        /// name already used by an import or group is refused with a beep and the editor closes. In
        /// every other Enter case the editor closes and bFocus is cleared.
        /// </summary>
        private void txtbox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ShowControlsAfterRename();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                if (txtbox.Text.Trim() != "")
                {
                    // A change in letter case alone, such as "drums" to "Drums", matches here, so
                    // nothing is written and the editor just closes.
                    if (!label.Text.ToLower().Equals(txtbox.Text.ToLower()) && WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, true))
                    {
                        if (type.Equals("import"))
                        {
                            // Imports call the name check with one argument and groups with true
                            // as a second argument; either way an existing name refuses the rename
                            // before anything is written.
                            if (WindowMain.self.dbc.CheckGroupOrImportExist(txtbox.Text.Trim()))
                            {
                                SystemSounds.Beep.Play();
                                WindowMain.ShowMessage(LogEventType.Information, "\r\nImport Already Exists!", "An Import named '" + txtbox.Text.Trim() + "' already exists!\nPlease choose another name!");
                                ShowControlsAfterRename();
                                e.Handled = true;
                                return;
                            }

                            WindowMain.self.dbc.updateImportName(_id, txtbox.Text.Trim());
                            WindowMain.self.ReadImports();
                        }
                        else if (type.Equals("group"))
                        {
                            if (WindowMain.self.dbc.CheckGroupOrImportExist(txtbox.Text.Trim(), true))
                            {
                                SystemSounds.Beep.Play();
                                WindowMain.ShowMessage(LogEventType.Information, "\r\nThis 'Group' already Exists!", "A Group named '" + txtbox.Text.Trim() + "' already exists in this Database.\nPlease choose another name.");
                                ShowControlsAfterRename();
                                e.Handled = true;
                                return;
                            }

                            // The group is renamed by id with its old name passed along, then the
                            // list is reloaded and grid rows are moved from the old name to the
                            // new one; _group itself is readonly and keeps the old name in this
                            // row.
                            WindowMain.self.dbc.updateGroupName(_id, txtbox.Text.Trim(), _group);
                            WindowMain.self.ReadGroups();
                            WindowMain.self.setGroupToRows(_group, txtbox.Text.Trim());
                        }
                    }

                    ShowControlsAfterRename();
                    WindowMain.self.bFocus = false;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Undoes the rename layout: label and checkbox back, delete for both types, rescan for
        /// imports and the color picker for groups.
        /// </summary>
        private void ShowControlsAfterRename()
        {
            label.Visibility = Visibility.Visible;
            txtbox.Visibility = Visibility.Hidden;
            if (type.Equals("import"))
                chkImports.Visibility = Visibility.Visible;
            else
                chkGroups.Visibility = Visibility.Visible;
            delete.Visibility = Visibility.Visible;
            if (type.Equals("import"))
                rescan.Visibility = Visibility.Visible;
            else
                color.Visibility = Visibility.Visible;
        }

        // context
        private void UserControl_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (type.Equals("import"))
            {
                mnuitemRemove.Header = "Remove Import '" + label.Text + "'";
            }
            else
            {
                mnuitemRemove.Header = "Remove Group '" + label.Text + "'";
                mnuitemRescan.Visibility = Visibility.Hidden;
                mnuitemChangeRootFolder.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Sets the color index on every grid row whose "group" column matches this row's _group
        /// ignoring case ("Drums" matches "drums"), then refreshes the grid so the change shows.
        /// </summary>
        public void updateColorCodeInGrid(int colorcode)
        {
            foreach (System.Data.DataRowView d in WindowMain.self.dataGridResults.Items)
                if (Convert.ToString(d["group"]).ToLower().Equals(_group.ToLower()))
                    d["colorcode"] = colorcode;

            WindowMain.self.dataGridResults.Items.Refresh();
        }

        /// <summary>
        /// Runs work on a BackgroundWorker behind a modal wait window. The worker starts from the
        /// window's Loaded event, so the window is up before the work begins; the Progress object
        /// is created in that handler on the UI thread, so each report updates the label there.
        /// Dispatcher.Invoke with a modal ShowDialog inside blocks the caller until the window
        /// closes; on completion only the label is cleared.
        /// </summary>
        public void DoWorkWithModal(Action<IProgress<string>> work)
        {
            Dispatcher.Invoke(() =>
            {
                wpW = new WindowPleaseWait();
                wpW.txtProgress.Text = "ReScanning...Please wait!";
                wpW.Loaded += (_, args) =>
                {
                    var worker = new BackgroundWorker();

                    var progress = new Progress<string>(data => { wpW.txtProgressLabel.Content = Utils.TruncatePath(data, 110); });

                    worker.DoWork += (s, workerArgs) => { work(progress); };

                    worker.RunWorkerCompleted += (s, workerArgs) => { wpW.txtProgressLabel.Content = ""; };

                    worker.RunWorkerAsync();
                };

                wpW.ShowDialog();
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        // Popups(combobox dropdown window) are closed after mouse down but before control state is changed.
        // We check current state and block change the state if something does not meet. - MouseLeftButtonDown
        private void color_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Uses the same import-in-progress test as delete_Click; marking the event handled
            // stops the mouse-down from reaching the combo.
            if (WindowMain.self.grdImport.Visibility == Visibility.Visible)
            {
                WindowMain.ShowMessage(LogEventType.Error, "Changing 'Group' color assignments is NOT allowed while Importing!");
                e.Handled = true;
            }
        }

        private void color_DropDownOpened(object sender, EventArgs e)
        {
            // The drop-down is closed as soon as it opens when UPDATE rights fail, so no color can
            // be picked.
            if (!WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false))
            {
                var cb = sender as ComboBox;
                cb.IsDropDownOpen = false;
                WindowMain.ShowMessage(LogEventType.Error, "Changing 'Group' color assignments NOT allowed with your server credentials!! Contact your system admin.");
            }
        }

        private void CheckBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Runs on the tunneling mouse-down, so marking it handled stops the click from
            // reaching the checkbox and the hide state stays unchanged when UPDATE rights fail.
            if (!WindowMain.self.ChkPrevileges("UPDATE", WindowMain.self.dbc, false))
            {
                WindowMain.ShowMessage(LogEventType.Error, "This operation is NOT allowed with your server credentials!! Contact your system admin.");
                e.Handled = true;
            }
        }
        /// <summary>
        /// Same focus toggle as a Ctrl-click, but it also sets the background directly to the
        /// brushes stackPanel_MouseLeave uses for each state, because this path does not pass
        /// through the mouse handlers.
        /// </summary>
        private void mnuitemFocusUnfocus_Click(object sender, RoutedEventArgs e)
        {
            if (TreeViewItem.IsSelected)
            {
                RemoveHighlighted();
                stackPanel.Background = Brushes.Transparent;
                WindowMain.self.updateShowHideMeInGrid(type);
            }
            else
            {
                if (type.Equals("import"))
                {
                    // As with Ctrl-click, a hidden (unchecked) row cannot be focused.
                    if (chkImports.IsChecked == false) return;
                }
                else if (type.Equals("group"))
                {
                    if (chkGroups.IsChecked == false) return;
                }

                TreeViewItem.IsSelected = true;
                try
                {
                    var sb = (Storyboard)FindResource("HighlightON");
                    BeginStoryboard(sb);
                }
                catch
                {
                }
                stackPanel.Background = new SolidColorBrush(Color.FromArgb(155, 185, 163, 115));
                isHighlighted = true;

                if (type.Equals("import"))
                {
                    if (!WindowMain.self.importIds_Tree_Show.Contains(_id)) WindowMain.self.importIds_Tree_Show.Add(_id);
                    WindowMain.self.updateShowHideMeInGrid(type);
                }
                else if (type.Equals("group"))
                {
                    // Groups join groupname_toShow by name, and only when the name is non-empty.
                    if (_group.Length > 0 && !WindowMain.self.importIds_Tree_Show.Contains(_group)) WindowMain.self.groupname_toShow.Add(_group);

                    WindowMain.self.updateShowHideMeInGrid(type);
                }
            }
        }
    }
}
