/*
 * Handles dropping files onto the results grid, the Browser tab's folder tree and file list, the
 * browser's list of recent places, and copying selected sounds to the transfer folder. A dropped
 * .db file opens as the database. Other drops start a background import or open the import dialog.
 * The browser builds a one-root folder tree from settings.sBrowserDrive, and refreshDgdBrowser
 * caches the files of the chosen folder in browserExplorerFileInfos before filling fileDataTable.
 * Copying clears the shared queues, then CopyFileToTransferPath queues each row, and
 * CreateTransferWindow opens the transfer window. Each FileSaveComplete from that window calls
 * ProcessFileCopyQueue for the next file, and ProcessingPerFileFinished records each output for
 * spotting. When the queues run empty, FinishFileCopyQueue hands the copies on and resets the
 * transfer flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElveZo.Configuration;
using Microsoft.VisualBasic.FileIO;
using Ookii.Dialogs.Wpf;
using Sid.Windows.Controls;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using ElveZo.Chunks.Writers;
using FileSystem = Microsoft.VisualBasic.FileIO.FileSystem;
using Directory = System.IO.Directory;

namespace ElveZo
{
    /// <summary>
    ///     Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain
    {
        #region DRAG DROP
        /// <summary>
        /// Decides what a drop onto the results grid means: a drag that started in the results grid
        /// is ignored, one .db file opens a database, Ctrl (or the lite edition) imports directly
        /// in the background, and anything else opens the import dialog.
        /// </summary>
        private void dataGridResults_Drop(object sender, DragEventArgs e)
        {
            ElveZo.Focus();
            // A drag that started in the results grid and landed back on it is not a file import,
            // so only the drag flags are reset.
            if (isResultsDrag)
            {
                isResultsDrag = false;
                bPreventOperation = false;
                return;
            }

            // Only Explorer-style file drops are accepted; any other data is refused.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            e.Handled = true;

            // Only one import worker runs at a time, so a drop during an import is refused rather
            // than starting a second worker.
            if (ImportWorker != null && ImportWorker.IsBusy)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            var strPath = "";
            if (settings.strTransferPath.Length > 0)
            {
                var diTransPath = new DirectoryInfo(settings.strTransferPath);
                if (diTransPath.Exists)
                {
                    strPath = settings.strTransferPath.Trim();
                    if (!strPath.EndsWith("\\"))
                        strPath = strPath + "\\";
                }
            }

            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            var draggedOutOfCPortal = false;

            if (files.Length == 0)
                return;
            // A single .db file is treated as a database to open, not as a sound to import;
            // several files are never opened this way.
            if (files.Length == 1)
            {
                var path = files[0]; //Gets the full path of the 1st dragged in file
                if (Path.GetExtension(path).ToLower().Equals(".db"))
                {
                    // Load a database
                    if (clsGetConnection.whichCon == "cube")
                    {
                        //Check if cube connections are open
                        if (dbc != null && dbc.dbConnection != null && dbc.dbConnection.State != 0)
                            dbc.dbConnection.Close();

                        // A State other than 0 (ConnectionState.Closed) means the cube connection
                        // is still open and is closed before switching to SQLite.
                        if (cCon != null && cCon.State != 0)
                            cCon.Close();

                        //Defaults to SQLite, cube is sometimes defaulted
                        clsGetConnection.whichCon = "sqlite";
                    }

                    OpenDatabase(path);
                    // The database is reported as not changed right after it is opened.
                    NotifyDBChangeStatus(false);
                    return;
                }
            }

            // Holding either Ctrl key, or running the lite edition, skips the import dialog and
            // sends the dropped paths straight to ImportWorker_ImportSoundFiles.
            if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl) || IsLite)
            {
                //DO DIRECT ADD DROP INTO DB

                if (ChkPrevileges("INSERT", dbc, true))
                    if (!setPathFromDrop(e))
                    {
                        // Every dropped path, file or folder, becomes one import item; an empty
                        // list refuses the drop.
                        var importResults = new ImportResults();
                        foreach (var path in files)
                            if (draggedOutOfCPortal == false)
                                importResults.ImportItems.Add(path); //List<string> containing all the duropped content
                        if (0 == importResults.ImportItems.Count)
                        {
                            e.Effects = DragDropEffects.None;
                            return;
                        }

                        _SoundPlayer.Pause();

                        // A fresh worker is built for each import so its handlers are wired once;
                        // the import grid is shown before RunWorkerAsync so progress reports have
                        // somewhere to appear.
                        ImportWorker = new BackgroundWorker();
                        ImportWorker.WorkerSupportsCancellation = true;
                        ImportWorker.WorkerReportsProgress = true;
                        ImportWorker.DoWork += ImportWorker_ImportSoundFiles;
                        ImportWorker.RunWorkerCompleted += ImportWorker_ImportSoundFilesCompleted;
                        ImportWorker.ProgressChanged += ImportWorker_ProgressChangedEventHandler;
                        grdImport.Visibility = Visibility.Visible;
                        ImportWorker.RunWorkerAsync(importResults);
                    }
            }
            else //SHOW DIALOG
            {
                if (draggedOutOfCPortal == false)
                {
                    //Check if the free edition is active and has already added max files
                    if (IsFreeEdition && CheckingMaxRecordsOfDB()) return;

                    if (ChkPrevileges("INSERT", dbc, true))
                        if (!setPathFromDrop(e))
                        {
                            // Collects the distinct folders behind the drop: a path without an
                            // extension is kept as a folder, and a file adds its parent. For
                            // example, "D:\Sfx\Rain.wav" and "D:\Sfx\Wind.wav" both give "D:\Sfx"
                            // once, and "D:\Sfx\Loops" is kept as it is.
                            var foldersToAdd = new List<string>();
                            //check if all items are folders by checking each item for having an extension
                            //for example a textfile test.txt has an extension of .txt
                            //also if the filname has no extension folder names are allowed to have dots in their name!
                            //therefore in this special case we have to get the folders parent. 
                            foreach (var s in files)
                                //if we dont have an extension and therefore are a folder
                                if (Path.GetExtension(s).Length == 0)
                                {
                                    if (!foldersToAdd.Contains(s))
                                        foldersToAdd.Add(s);
                                    //we are no folder but a file, let's get the files parent
                                }
                                else
                                {
                                    if (!foldersToAdd.Contains(Path.GetDirectoryName(s)))
                                        foldersToAdd.Add(Path.GetDirectoryName(s));
                                }

                            var bImportItemsExisting = false;
                            //Check if the above directories exist in an Import
                            var existingParentFolders = new List<string>();
                            var existingParentFoldersNames = new List<string>();
                            // Each folder is compared case-insensitively with every folder path of
                            // every import in treeImports; it matches when it equals that path or
                            // starts with it. The matching import paths and import titles are
                            // gathered without duplicates.
                            foreach (var folder in foldersToAdd)
                                foreach (TreeItemCheck importItem in treeImports.Items)
                                    foreach (var importPath in importItem.FolderPaths)
                                        if (folder.ToLower().Equals(importPath.ToLower()) ||
                                            folder.ToLower().StartsWith(importPath.ToLower()))
                                        {
                                            bImportItemsExisting = true;
                                            if (!existingParentFolders.Contains(importPath))
                                                existingParentFolders.Add(importPath);
                                            if (!existingParentFoldersNames.Contains(importItem.Title))
                                                existingParentFoldersNames.Add(importItem.Title);
                                        }

                            if (bImportItemsExisting)
                            {
                                // The question text joins the matched import titles as "'Rain',
                                // 'Wind', ", and the trailing ", " is then cut off to give
                                // "'Rain', 'Wind'". The matched root folders follow, one per line.
                                string existingFolderNames =
                                    "Would you like to add these files/folders to the Import named ";
                                string existingFolders =
                                    " at this below root location?\r\n\r\n\r\n";

                                foreach (var eName in existingParentFoldersNames)
                                    existingFolderNames += "'" + eName + "', ";
                                existingFolderNames =
                                    existingFolderNames.Remove(existingFolderNames.Length - 2, 2);

                                foreach (var eFolder in existingParentFolders)
                                    existingFolders += eFolder + "\r\n";

                                var res = ShowQuestion("\r\nExisting 'Import' Detected!",
                                    existingFolderNames + existingFolders);

                                // Only a No answer switches to creating a new import; any other
                                // answer adds to the existing import.
                                if (res == TaskDialogResult.No) //simulation create new Import --> Submits for Import
                                    bImportItemsExisting = false;
                                else //simulate add to existing Import --> Submits to IMPORT TreeView Branch
                                    bImportItemsExisting = true;
                            }

                            _SoundPlayer.Pause();
                            // checkDropContent gives the one-line summary that the import dialog
                            // shows for the drop.
                            var toImport = checkDropContent(files);

                            // Both branches open the same dialog with every dropped path; the
                            // existing-import branch also passes the matched import titles.
                            if (bImportItemsExisting)
                            {
                                ////draggin on already imported folders --> Call the import dialog and go over the import --> search the checkbox in DB
                                var window = new WindowImport(dbc, this, toImport, existingParentFoldersNames);
                                window.paths = files.ToList();
                                window.ShowDialog(this);
                            }
                            else
                            {
                                ////call import dialog directly after dropping a folder or file onto BHC
                                var window = new WindowImport(dbc, this, toImport);
                                window.paths = files.ToList();
                                window.ShowDialog(this);
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Builds the import dialog's summary of a drop, treating a path without an extension as a
        /// folder. One "D:\A.wav" gives "Selected File: D:\A.wav", two folders give "Multiple
        /// folders ready to Import...", and a file with a folder gives the mixed message. An empty
        /// array also reaches the mixed-message case because neither flag is set.
        /// </summary>
        public string checkDropContent(string[] files)
        {
            var text = "";
            var bFolder = false;
            var bfile = false;


            foreach (var s in files)
                //If the file has no extension we are dealing with a folder
                if (Path.GetExtension(s).Length == 0)
                    bFolder = true;
                else
                    bfile = true;

            if (bfile && !bFolder)
            {
                if (files.Length == 1)
                    text = "Selected File: " + files[0];
                else
                    text = "Multiple files ready to Import...";
            }

            else if (!bfile & bFolder)
            {
                if (files.Length == 1)
                    text = "Selected Folder: " + files[0];
                else
                    text = "Multiple folders ready to Import...";
            }
            else
            {
                text = "Multiple Files and Folders Selected...";
            }

            return text;
        }

        #endregion

        #region BROWSERTAB

        /// <summary>
        /// Expands the first tree root whose container already exists once the tree has loaded, so
        /// the start folder's subfolders show at once.
        /// </summary>
        private void treeBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (var item in treeBrowser.Items) //Single
            {
                if (treeBrowser.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tvi)
                {
                    tvi.IsExpanded = true; //Set expend
                    return;
                }
            }
        }

        /// <summary>
        /// A folder chosen in the browser tree lists its sound files.
        /// </summary>
        private void treeBrowser_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            refreshDgdBrowser();
        }

        /// <summary>
        /// Rebuilds the browser tree with one root taken from settings.sBrowserDrive, where
        /// "mydocuments" and "desktop" (in any case) stand for those special folders.
        /// </summary>
        private void browserFillTree()
        {
            var startPath = settings.sBrowserDrive; //Starting path: Drive or MyDocuments or Desktop

            if (settings.sBrowserDrive.ToLower() ==
                "mydocuments") //Checking path if it is "mydocuments" or "desktop" or in Darive
                startPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            else if (settings.sBrowserDrive.ToLower() == "desktop")
                startPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // Paths of five characters or fewer, such as the drive root "C:\" (3 characters),
            // leave the path label empty; "D:\Sfx" (6 characters) is shown.
            if (startPath.Length > 5) lblbrowserFolderPath.Content = startPath;
            else lblbrowserFolderPath.Content = ""; //Show Text: Path

            // When DirectoryInfo rejects the path, the exception is swallowed and the tree keeps
            // its previous content.
            try
            {
                //Set Treeview Browser content
                var tree = new ObservableCollection<ExplorerView.DirectoryRecord>
                {
                    new ExplorerView.DirectoryRecord
                    {
                        Info = new DirectoryInfo(startPath)
                    }
                };

                treeBrowser.ItemsSource = tree;

                // Right after ItemsSource is replaced, ContainerFromItem can still return null
                // because the containers may not be generated yet. In that case nothing is
                // expanded here, and treeBrowser_Loaded covers the first load.
                foreach (var item in treeBrowser.Items) //Single
                {
                    if (treeBrowser.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tvi)
                    {
                        tvi.IsExpanded = true; //Set expend
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        #region DATAGRID EVENTS

        /// <summary>
        /// Sets up the tree's context menu for the item under the mouse. The menu is first reset to
        /// folder mode, then drives and Windows special folders lose add, delete and the separator.
        /// A path that no longer exists shows the left menu animation instead and stops further
        /// mouse handling.
        /// </summary>
        private void dgdBrowser_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The "Browser: disableDelete" custom command hides both delete entries; without it
            // the folder delete entry is shown.
            if (!CustomCmds("Browser: disableDelete"))
                mnuBrowserDeleteFolder.Visibility = Visibility.Visible;
            else
            {
                mnuBrowserDeleteFolder.Visibility = Visibility.Collapsed;
                mnuBrowserDeleteFiles.Visibility = Visibility.Collapsed;
            }

            mnuBrowserAddFolderToDB.Visibility = Visibility.Visible; //Context Show
            mnuBrowserOpenFolder.Header = "Open Folder in Explorer"; //Context Text
            separatorBrowsermnu.Visibility = Visibility.Visible; //Context Show

            //Get Source element in Treeview --> Not selecteditem
            if (VisualUpwardSearch(e.OriginalSource as DependencyObject) is TreeViewItem tvi)
            {
                tvi.Focus();
                if (!(tvi.Header is ExplorerView.DirectoryRecord selectedTVI))
                    return;

                if (!File.Exists(selectedTVI.FullPath) && !Directory.Exists(selectedTVI.FullPath))
                {
                    BHShowBrowserMenuLeft_BeginStoryboard.Storyboard.Begin(treeBrowser.ContextMenu);
                    e.Handled = true; //Blocking of other Mouserdown actions
                    return;
                }

                //Special Selected Folder - Upper Logic Check
                var bIsSpecial = false;
                // Backslashes are removed on both sides before comparing, so
                // "C:\Users\Me\Desktop\" and "C:\Users\Me\Desktop" both become "c:usersmedesktop"
                // and match.
                foreach (Environment.SpecialFolder folder in Enum.GetValues(typeof(Environment.SpecialFolder)))
                    if (selectedTVI.FullPath.ToLower().Replace("\\", "") ==
                        Environment.GetFolderPath(folder).ToLower().Replace("\\", ""))
                    {
                        bIsSpecial = true;
                        break;
                    }

                //Checking for drive
                if (!bIsSpecial)
                {
                    // A drive is detected by a case-insensitive match with DriveInfo.Name, which
                    // has the form "C:\".
                    var drvList = DriveInfo.GetDrives().ToList();
                    if (drvList != null)
                        if (drvList.Count > 0)
                            if (drvList.Exists(x => x.Name.ToLower().Equals(selectedTVI.FullPath.ToLower())))
                                bIsSpecial = true;
                }

                if (bIsSpecial)
                {
                    mnuBrowserAddFolderToDB.Visibility = Visibility.Collapsed;
                    mnuBrowserDeleteFolder.Visibility = Visibility.Collapsed;
                    mnuBrowserOpenFolder.Header = "Open Drive in Explorer";
                    separatorBrowsermnu.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Climbs VisualTreeHelper parents from the clicked element until it finds a TreeViewItem;
        /// it returns null when the click was not inside one.
        /// </summary>
        private static TreeViewItem VisualUpwardSearch(DependencyObject source)
        {
            while (source != null && !(source is TreeViewItem)) source = VisualTreeHelper.GetParent(source);
            return source as TreeViewItem;
        }

        /// <summary>
        ///     //CONTEXT MENU
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dgdBrowser_RightButtonDown(object sender, MouseButtonEventArgs e) //CONTEXT MENU
        {
            // Applies the same delete-menu rule as the tree's right click, and stops playback
            // before the file list's menu opens.
            if (!CustomCmds("Browser: disableDelete"))
                mnuBrowserDeleteFolder.Visibility = Visibility.Visible;
            else
            {
                mnuBrowserDeleteFolder.Visibility = Visibility.Collapsed;
                mnuBrowserDeleteFiles.Visibility = Visibility.Collapsed;
            }

            _SoundPlayer.Stop();
        }

        #endregion

        #region SELECT DRIVE

        /// <summary>
        /// A new drive from the list becomes the browser root. SelectedIndex -1 is set on purpose
        /// when a recent place is chosen, and returning here keeps that from refilling the tree.
        /// </summary>
        private void cmbBrowser_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbBrowser.SelectedIndex == -1)
                return;
            // With "store" ticked, the folder being left is saved to the recent places before the
            // root changes.
            if ((bool)chkBrowserStore.IsChecked) AddBrowserFav(); //Duplicate menu button
            // Full alpha makes the drive text visible again; choosing a recent place or a browsed
            // folder sets alpha 0, which hides it.
            cmbBrowser.Foreground = new SolidColorBrush(Color.FromArgb(255, 180, 200, 223));
            try
            {
                settings.sBrowserDrive = cmbBrowser.SelectedItem.ToString();
                browserFillTree(); //Recursive Treeview fill call with path
            }
            catch
            {
            }
        }

        private void cmbBrowser_DropDownClosed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Filters the cached file list on each key release without reading the disk again: a
        /// case-insensitive substring match on the file name. For example, "rain" keeps
        /// "Heavy_RAIN.wav". An empty box restores the whole folder listing.
        /// </summary>
        private void txtBoxFilterBrowser_KeyUp(object sender, KeyEventArgs e)
        {
            if (browserExplorerFileInfos == null)
                return;

            if (txtBoxFilterBrowser.Text == "")
            {
                var finf = browserExplorerFileInfos;
                fileDataTable.Clear();
                fillFileDataTable(finf);
                lblWaveForm.Content = "Displaying " + finf.Count() + " Files"; //Change Waveform label for info
                return;
            }

            //Filtering rows
            var infs = browserExplorerFileInfos.FindAll(finfo =>
                finfo.Name.ToLower().Contains(txtBoxFilterBrowser.Text.ToLower()));
            //Clear and fill only with filtered rows
            fileDataTable.Clear();
            fillFileDataTable(infs);
            lblWaveForm.Content = "Displaying " + infs.Count() + " Files"; //Change Waveform label for info
        }

        #endregion

        #region HISTORY

        /// <summary>
        /// Both check states clear bPreventOperation, which opening the browser settings panel
        /// sets.
        /// </summary>
        private void chkBrowserRetainFilterSearch_Check(object sender, RoutedEventArgs e)
        {
            bPreventOperation = false;
        }

        private void chkBrowserRetainFilterSearch_Uncheck(object sender, RoutedEventArgs e)
        {
            bPreventOperation = false;
        }

        /// <summary>
        /// Picking a recent place makes it the browser root and clears the drive list's selection.
        /// </summary>
        private void cmbBrowserFavs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbBrowserFavs.SelectedValue != null)
            {
                var cmb = cmbBrowserFavs.SelectedValue.ToString();
                // A ComboBoxItem (not a plain path string) reports its type name from ToString(),
                // so such entries and empty strings are skipped.
                if (cmb != "System.Windows.Controls.ComboBoxItem" && cmb != "")
                {
                    cmbBrowser.Foreground = new SolidColorBrush(Color.FromArgb(0, 39, 56, 85));
                    cmbBrowser.SelectedIndex = -1;
                    settings.sBrowserDrive = cmb;
                    browserFillTree(); //recursive call with path
                }
            }
        }

        /// <summary>
        /// Only an explicit Yes clears the recent places, both in the list and in the saved
        /// settings.
        /// </summary>
        private void clearAllRecentPlaces(object sender, RoutedEventArgs e)
        {
            if (ShowQuestion("Alert!", "Clear all Recents Paths now from the popup box?") !=
                TaskDialogResult.Yes)
            {
                return;
            }

            cmbBrowserFavs.Items.Clear();
            settings.cmbBrowserFavs = "";
            settings.SaveWindowSettings(); // Write settings
            SetMark("Recent Paths Cleared!");
        }

        /// <summary>
        /// Removes the currently selected recent place. The saved setting is rebuilt as a
        /// comma-joined list of the others, with a trailing comma (for example "D:\A,D:\B,"). The
        /// item is then removed from the list, and the file list is refreshed.
        /// </summary>
        private void removeCurrentSelPlace(object sender, RoutedEventArgs e)
        {
            settings.cmbBrowserFavs = "";
            var sb = new StringBuilder();
            foreach (var strng in cmbBrowserFavs.Items)
                if (strng != cmbBrowserFavs.SelectedItem)
                    sb.Append(strng + ",");
            settings.cmbBrowserFavs = sb.ToString();
            settings.SaveWindowSettings(); // Write settings

            if (cmbBrowserFavs.SelectedIndex >= 0)
                cmbBrowserFavs.Items.RemoveAt(cmbBrowserFavs.SelectedIndex);
            refreshDgdBrowser();
            SetMark("Place Removed!");
        }

        /// <summary>
        /// Removes the recent place that was right-clicked, which cmbBrowserFavs_ContextMenuOpening
        /// stored in settings.strCurRecentPlace. Every other entry is written back as the
        /// comma-joined setting, and the matching entry's index is removed from the list.
        /// </summary>
        private void removeCurrentPlace(object sender, RoutedEventArgs e)
        {
            settings.cmbBrowserFavs = "";
            var sb = new StringBuilder();
            var indexToRemove = 0;
            for (var i = 0; i < cmbBrowserFavs.Items.Count; i++)
                if (cmbBrowserFavs.Items[i].ToString() != settings.strCurRecentPlace)
                {
                    sb.Append(cmbBrowserFavs.Items[i] + ",");
                }
                else
                {
                    indexToRemove = i;
                }

            settings.cmbBrowserFavs = sb.ToString();

            settings.SaveWindowSettings(); // Write settings
            cmbBrowserFavs.Items.RemoveAt(indexToRemove);
            refreshDgdBrowser();
            SetMark("Place Removed!");
        }

        /// <summary>
        /// Builds the recent-places context menu. With no set, the menu was opened on the closed
        /// box: "Remove" acts on the selected item and "Clear All" is added. Otherwise it was
        /// opened on one list entry, and "Remove" acts on that entry.
        /// </summary>
        public void cmbBrowserFavs_CreateContextMenu(bool no)
        {
            var canDelete = true;

            var cm = new ContextMenu();

            var mi1 = new MenuItem();
            mi1.Header = "Remove Current Place";
            mi1.IsCheckable = false;
            // canDelete is true in every case here, so both entries are enabled.
            mi1.IsEnabled = canDelete;
            cm.Items.Add(mi1);
            if (no)
                mi1.Click += removeCurrentSelPlace;
            else
                mi1.Click += removeCurrentPlace;
            if (no)
            {
                var mi4 = new MenuItem();
                mi4.Header = "Clear All Recent Places";
                mi4.IsCheckable = false;
                mi4.IsEnabled = canDelete;
                cm.Items.Add(mi4);
                mi4.Click += clearAllRecentPlaces;
            }

            cmbBrowserFavs.ContextMenu = cm;
        }

        /// <summary>
        /// Picks the menu by where the right click landed. On the box body (a Rectangle), the menu
        /// acts on the selection, and an empty list gets no menu at all. On an entry (its TextBlock
        /// or Border), that entry's string is stored first so removeCurrentPlace knows which one to
        /// drop.
        /// </summary>
        private void cmbBrowserFavs_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (e.OriginalSource.ToString() == "System.Windows.Shapes.Rectangle")
            {
                if (cmbBrowserFavs.Items.Count > 0)
                {
                    cmbBrowserFavs_CreateContextMenu(true);
                    return;
                }

                cmbBrowserFavs.ContextMenu = null;
                return;
            }

            if (e.OriginalSource.ToString() == "System.Windows.Controls.TextBlock")
            {
                var tb = e.OriginalSource as TextBlock;
                var s = tb.DataContext as string;
                settings.strCurRecentPlace = s;
            }
            else
            {
                // Every source that is neither a Rectangle nor a TextBlock is taken to be the
                // entry's Border.
                var selectedItem = e.OriginalSource as Border;
                var s = selectedItem.DataContext as string;
                settings.strCurRecentPlace = s;
            }

            cmbBrowserFavs_CreateContextMenu(false);
        }

        private void btnBrowserAddFav_Click(object sender, RoutedEventArgs e)
        {
            AddBrowserFav(); //Write to history
        }

        /// <summary>
        /// Puts the path shown in the browser label at the top of the recent places and saves the
        /// whole list as one comma-joined setting.
        /// </summary>
        private void AddBrowserFav() //Duplicated function for History  --> Collect settings struct
        {
            var item = Convert.ToString(lblbrowserFolderPath.Content);
            var lenth = 0;
            foreach (var s in item)
                lenth++;
            // A three-character path such as "C:\" (a drive root) and an empty label are not
            // added; the list is still saved.
            if (lenth != 3)
                if (item != "")
                {
                    // An entry already present is moved to the top instead of being listed twice.
                    if (cmbBrowserFavs.Items.Contains(item))
                        cmbBrowserFavs.Items.Remove(item);
                    cmbBrowserFavs.Items.Insert(0, item);
                    SetMark("Location Added!!");
                    // Once an insert takes the list past 24 entries, the entry at index 23 is
                    // removed.
                    if (cmbBrowserFavs.Items.Count > 24)
                        cmbBrowserFavs.Items.RemoveAt(23);
                }

            //Save to history genearl params
            settings.cmbBrowserFavs = "";
            var sb = new StringBuilder();
            foreach (var strng in cmbBrowserFavs.Items)
                sb.Append(strng + ",");
            settings.cmbBrowserFavs = sb.ToString(); // Write settings

            settings.SaveWindowSettings(); // Write settings
        }

        #endregion

        #region EXPLORER OPTIONS

        /// <summary>
        /// Showing all files, not only sound files, needs the folder listing rebuilt.
        /// </summary>
        public void chkBrowserShowAll_Checked(object sender, RoutedEventArgs e)
        {
            refreshDgdBrowser();
            bPreventOperation = false;
        }

        #endregion

        #endregion

        /// <summary>
        /// Opening the browser options panel sets bPreventOperation, which the option handlers
        /// clear again.
        /// </summary>
        private void btnBrowserSettings_Click(object sender, RoutedEventArgs e)
        {
            grdBrowserMenuSettings.Visibility = Visibility.Visible; //Show Options Window
            bPreventOperation = true;
        }

        private void grdBrowserMenuSettings_MouseDown(object sender, MouseButtonEventArgs e)
        {
            grdBrowserMenuSettings.Visibility = Visibility.Hidden; //Hidden
        }

        private void btnWaveFormSettings_Click(object sender, RoutedEventArgs e)
        {
            grdWaveFormMenuSettings.Visibility = Visibility.Visible;
        }

        private void btnWaveFormSettingsClose_Click(object sender, RoutedEventArgs e)
        {
            grdWaveFormMenuSettings.Visibility = Visibility.Collapsed;
        }

        #region DATA GRID ITEMS

        /// <summary>
        /// Limits the file list to five FileInfo columns and applies the saved column layout.
        /// LastWriteTime is titled "DateModified", and the other headers go through
        /// MixedCaseToSpace.
        /// </summary>
        private void dbdBrowser_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            var permitColumnsNames = new List<string>
                { "Name", "Length", "Extension", "Directory", "LastWriteTime" };

            if (!permitColumnsNames.Contains(e.PropertyName))
            {
                e.Cancel = true;
                return;
            }

            e.Column.Header = e.Column.Header.ToString().ToLower() == "lastwritetime"
                ? "DateModified"
                : e.Column.Header.ToString().MixedCaseToSpace();

            // Saved column settings are looked up by the new header text. A match sets the
            // column's visibility, width and position.
            var sdgc = settings.browserColumns.Where(x => x.Key.CompareTo(e.Column.Header) == 0).ToList();
            if (sdgc.Count > 0)
            {
                e.Column.IsReadOnly = true;
                e.Column.Visibility = sdgc[0].Value.Visilibity ? Visibility.Visible : Visibility.Hidden;
                e.Column.Width = sdgc[0].Value.DisplayWidth;
                // DisplayIndex is applied only while it is below the number of columns already
                // generated; a value at or past that count would be outside DataGrid's valid
                // range.
                if (sdgc[0].Value.DisplayOrder < dgdBrowser.Columns.Count)
                    e.Column.DisplayIndex = sdgc[0].Value.DisplayOrder;
            }
        }

        #endregion

        /// <summary>
        /// Lets the user pick a new browser root with a folder dialog.
        /// </summary>
        private void btnBrowserBrowse_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)chkBrowserStore.IsChecked) AddBrowserFav(); //Add current folder browser

            var dlg = new VistaFolderBrowserDialog();
            dlg.Description = "Select a Folder";
            //Set WPF treeview source path by dialog result
            if (settings.sBrowserDrive == null || settings.sBrowserDrive.Length == 0 ||
                !Directory.Exists(settings.sBrowserDrive))
            {
                var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                dlg.SelectedPath = root;
            }
            else
            {
                dlg.SelectedPath = settings.sBrowserDrive; //Set root path as start dialog folder
            }

            dlg.ShowNewFolderButton = true; //Set for new folder button active for single folder selection
            var result = dlg.ShowDialog();
            // Only a confirmed choice changes the root; the drive list's text is hidden (alpha 0)
            // because the root no longer comes from it.
            if (result == true)
            {
                cmbBrowser.Foreground = new SolidColorBrush(Color.FromArgb(0, 39, 56, 85));
                settings.sBrowserDrive = dlg.SelectedPath; //sBrowserDrive is a root path of source Treeview WPF
                browserFillTree();
            }
        }

        /// <summary>
        /// Dropping a folder onto the file list makes it the browser root. Only the first dropped
        /// path counts, and a path with an extension is taken as a file and ignored.
        /// </summary>
        private void dgdBrowser_Drop(object sender, DragEventArgs e)
        {
            if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
                try
                {
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop); //Gets the full path of the 1st dragged in file
                    var dInfo = new FileInfo(files[0]);
                    if (dInfo.Extension == "")
                    {
                        settings.sBrowserDrive = dInfo.ToString();
                        browserFillTree();
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "SettingTransferPath: " + ex);
                }
        }


        #region Message Box

        /// <summary>
        /// Hides the file menu, then opens Explorer on the selected file.
        /// </summary>
        private void mnuBrowserOpenContainingFolder(object sender, RoutedEventArgs e)
        {
            HideBrowserMenuRight_BeginStoryboard.Storyboard.Begin(dgdBrowser.ContextMenu);
            OpenContainingFolder();
        }

        /// <summary>
        /// Copies the given rows, or the current file selection, to the transfer folder through the
        /// copy queue. While a download runs, the copy is deferred by setting postDLCmd to "C".
        /// Rows dropped onto the results are dimmed afterwards.
        /// </summary>
        public void CopyFile(List<SelectedRow> selectedList = null)
        {
            bPreventOperation = false;

            // TabState 1 refuses the copy with a beep.
            if (TabState == 1)
            {
                self.SetMark("Already Copied!");
                SystemSounds.Beep.Play();
                return;
            }

            if (isDownloading)
            {
                SetMark("Waiting to Copy ...");
                SystemSounds.Beep.Play();
                postDLCmd = "C";
                _SoundPlayer.Pause();
                return;
            }

            SetMark("");

            if (selectedList == null)
                selectedList = GetFilesInfo();

            // A single encrypted file that belongs to a dimmed (unpurchased) cloud pack blocks the
            // whole copy, not just that file.
            foreach (var info in selectedList)
                if (Encryption.IsEncrypt(info.sFullPath))
                    if (ContainsInCPItems(info.id))
                    {
                        SetMark("NOT Allowed till Purchased!");
                        SystemSounds.Beep.Play();
                        return;
                    }

            if (!checkDoAllSelectedExist(selectedList)) return;


            // Queues left from an earlier run are cleared before the new rows are queued.
            ClearAllQueues();

            var iCount = 0;
            foreach (var info in selectedList)
            {
                CopyFileToTransferPath(info);

                iCount++;
            }

            CreateTransferWindow();

            // Only on the results tab (TabState 0) are the selected result rows marked as
            // transferred.
            if (TabState == 0)
                foreach (var drv in dataGridResults.SelectedItems)
                    DimmRecord(dataGridResults.Items.IndexOf(drv));
        }

        private void mnuBrowserCopyFIle_Click(object sender, RoutedEventArgs e)
        {
            HideBrowserMenuRight_BeginStoryboard.Storyboard.Begin(dgdBrowser.ContextMenu);
            CopyFile();
        }

        /// <summary>
        /// Deletes the one current file permanently with File.Delete, not to the recycle bin; a
        /// failure is only logged.
        /// </summary>
        private void DeleteFile()
        {
            _SoundPlayer.Stop();
            var info = GetFileInfo();
            try
            {
                File.Delete(info.sFullPath);
                ShowInfoStripMessage("File Deleted!");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "DeleteFile: " + ex);
            }
        }

        /// <summary>
        /// Sends each selected file to the recycle bin. A failure on one file is logged and the
        /// loop goes on with the next.
        /// </summary>
        private void DeleteFiles()
        {
            _SoundPlayer.Stop();
            var selectedFiles = GetFilesInfo();

            foreach (var info in selectedFiles)
                try
                {
                    FileSystem.DeleteFile(info.sFullPath, UIOption.OnlyErrorDialogs,
                        RecycleOption.SendToRecycleBin);

                    //delete cach file
                    FileSystem.DeleteFile(sCachePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    ShowInfoStripMessage("FILE DELETED!!");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "DeleteFiles: " + ex);
                }
        }

        /// <summary>
        /// Hides the menu, deletes the selected files, then rereads the folder so deleted files
        /// leave the list.
        /// </summary>
        private void mnuBrowserDeleteFiles_Click(object sender, RoutedEventArgs e)
        {
            HideBrowserMenuRight_BeginStoryboard.Storyboard.Begin(dgdBrowser.ContextMenu);
            DeleteFiles();
            refreshDgdBrowser();
        }

        #endregion   
        #region LEFT MENU ACTIONS

        /// <summary>
        /// Opens the folder selected in the tree in Explorer after pausing playback.
        /// </summary>
        private void mnuBrowserOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            HideBrowserMenuLeft_BeginStoryboard1.Storyboard.Begin(treeBrowser.ContextMenu);

            if (!(treeBrowser.SelectedItem is ExplorerView.DirectoryRecord selectedTVI))
                return;

            _SoundPlayer.Pause();
            Process.Start("explorer.exe", selectedTVI.FullPath);
        }

        /// <summary>
        /// Imports the folder selected in the tree through the same background worker as a Ctrl
        /// drop. It runs only with INSERT rights and only when no import is running.
        /// </summary>
        private void mnuBrowserAddFolderToDB_Click(object sender, RoutedEventArgs e)
        {
            //Manual Import via TreeBrowser - via context menu
            //If no action going, send dropped folder path to ImportSoundFiles
            if (ChkPrevileges("INSERT", dbc, true))
            {
                //Stop Status Animations on Click
                HideBrowserMenuLeft_BeginStoryboard1.Storyboard.Begin(treeBrowser.ContextMenu);

                //Process Import
                _SoundPlayer.Pause();
                if (ImportWorker != null && ImportWorker.IsBusy) return;

#pragma warning disable 168
                if (!(treeBrowser.SelectedItem is ExplorerView.DirectoryRecord selectedTVI))
                    return;
#pragma warning restore 168

                var importResults = new ImportResults();

                //Normal Context Menu Click
                if (treeBrowser.SelectedItem is ExplorerView.DirectoryRecord explorerView)
                    importResults.ImportItems.Add(explorerView.FullPath);
                if (importResults.ImportItems.Count == 0) return;
                ImportWorker = new BackgroundWorker();
                ImportWorker.WorkerSupportsCancellation = true;
                ImportWorker.WorkerReportsProgress = true;
                ImportWorker.DoWork += ImportWorker_ImportSoundFiles;
                ImportWorker.RunWorkerCompleted += ImportWorker_ImportSoundFilesCompleted;
                ImportWorker.ProgressChanged += ImportWorker_ProgressChangedEventHandler;
                grdImport.Visibility = Visibility.Visible;
                ImportWorker.RunWorkerAsync(importResults);
            }
        }

        /// <summary>
        /// Asks for confirmation, sends the selected tree folder to the recycle bin, then refills
        /// the tree from the adjusted root.
        /// </summary>
        private void mnuBrowserDeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            HideBrowserMenuLeft_BeginStoryboard1.Storyboard.Begin(treeBrowser.ContextMenu);
            if (!(treeBrowser.SelectedItem is ExplorerView.DirectoryRecord selectedTVI))
                return;
            _SoundPlayer.Pause();

            if (ShowQuestion("Are you sure you want to Delete this Folder?", selectedTVI.FullPath) !=
                TaskDialogResult.Yes)
                return;

            try
            {
                // Windows shows only error dialogs; a failure such as a locked folder lands in the
                // catch and is logged.
                FileSystem.DeleteDirectory(selectedTVI.FullPath, UIOption.OnlyErrorDialogs,
                    RecycleOption.SendToRecycleBin);
                // After a delete, the browser root moves up one level unless it is already a
                // drive root. For "D:\Sfx\Old",
                // GetParent("D:\Sfx\Old\") returns "D:\Sfx\Old", its Parent is "D:\Sfx", and the
                // new root becomes "D:\Sfx\".
                var startPath =
                    Directory.GetParent(settings.sBrowserDrive.EndsWith("\\") ? settings.sBrowserDrive : settings.sBrowserDrive + "\\");
                if (startPath?.Parent != null)
                    settings.sBrowserDrive = startPath.Parent.FullName.EndsWith("\\") ? startPath.Parent.FullName : startPath.Parent.FullName + "\\"; //Set up level folder path
                ShowInfoStripMessage("FOLDER DELETED!!");
                browserFillTree();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "DeleteFolder: " + ex);
            }
        }

        #endregion

        #region Browser file list

        /// <summary>
        /// Lists the sound files (every file when "Show all files" is ticked) of the folder
        /// selected in the browser tree (filtered by the browser filter box) in dgdBrowser.
        /// </summary>
        public void refreshDgdBrowser()
        {
            // The cache starts empty, so a missing folder or a failed listing leaves an empty grid
            // instead of the previous folder's files.
            browserExplorerFileInfos = new List<FileInfo>();
            if (treeBrowser.SelectedItem is ExplorerView.DirectoryRecord record && Directory.Exists(record.FullPath))
            {
                try
                {
                    // Only the folder's own files are read, not its subfolders. They are kept when
                    // "Show all" is checked or when their lowercase extension, with its dot, is in
                    // soundExtensions, and are sorted by name.
                    browserExplorerFileInfos = new DirectoryInfo(record.FullPath).GetFiles()
                        .Where(f => chkBrowserShowAll.IsChecked == true || soundExtensions.Contains(f.Extension.ToLower()))
                        .OrderBy(f => f.Name)
                        .ToList();
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, "refreshDgdBrowser: " + ex.Message);
                }
            }
            List<FileInfo> files = browserExplorerFileInfos;
            // The filter text is applied here too, so a folder change keeps the current filter.
            if (txtBoxFilterBrowser.Text != "")
                files = browserExplorerFileInfos.FindAll(f => f.Name.ToLower().Contains(txtBoxFilterBrowser.Text.ToLower()));
            fileDataTable.Clear();
            fillFileDataTable(files);
            // The grid is bound to the table's view on every refresh, and the filter bar is shown
            // once a folder has been listed.
            dgdBrowser.ItemsSource = fileDataTable.DefaultView;
            grdBrowerFilter.Visibility = Visibility.Visible;
            lblWaveForm.Content = "Displaying " + files.Count + " Files";
        }

        /// <summary>
        /// Appends one browser row per file.
        /// </summary>
        public void fillFileDataTable(List<FileInfo> files)
        {
            // Each row goes to the current end of the table.
            foreach (FileInfo fi in files)
                insertFileDataTable(fi, fileDataTable.Rows.Count);
        }

        /// <summary>
        /// Inserts the browser row of one file at index.
        /// </summary>
        public void insertFileDataTable(FileInfo fi, int index)
        {
            System.Data.DataRow row = fileDataTable.NewRow();
            row["Name"] = fi.Name;
            row["Length"] = fi.Exists ? fi.Length : 0;
            row["Extension"] = fi.Extension;
            row["Directory"] = fi.DirectoryName;
            row["LastWriteTime"] = fi.Exists ? fi.LastWriteTime : DateTime.MinValue;
            // The index is clamped into 0..Rows.Count: with 3 rows, 10 becomes 3 (appended) and -2
            // becomes 0.
            fileDataTable.Rows.InsertAt(row, Math.Min(Math.Max(index, 0), fileDataTable.Rows.Count));
        }

        /// <summary>
        /// Opens Explorer with the selected file marked.
        /// </summary>
        public void OpenContainingFolder()
        {
            // Beeps when there is no current file, it has no source name, or its path is a web
            // address.
            SelectedRow row = GetFileInfo();
            if (row == null || string.IsNullOrEmpty(row.sSourceFilename) || row.sFullPath.StartsWith("http"))
            {
                SystemSounds.Beep.Play();
                return;
            }
            // An existing file is selected in Explorer through "/select,"; otherwise its folder is
            // opened, and if that is gone too, only a message is shown.
            if (File.Exists(row.sFullPath))
                Process.Start("explorer.exe", string.Format("/select, \"{0}\"", row.sFullPath));
            else if (Directory.Exists(row.sFolder))
                Process.Start("explorer.exe", row.sFolder);
            else
                SetMark("Folder NOT Found!");
        }

        #endregion Browser file list

        #region Transfer folder and copy queue

        /// <summary>
        /// Non-null while a transfer runs. CreateTransferWindow refuses to open a second window,
        /// and ProcessFileCopyQueue does nothing when it is null.
        /// </summary>
        private WindowTransfer windowTransfer;

        /// <summary>
        /// Set by the transfer window's Cancel; the copy queue stops at the next file.
        /// </summary>
        public bool m_bExportCanceled;

        /// <summary>
        /// True while the current copy got a new, unique name because a locked file held its
        /// name; a BEXT written then carries no UMID of the source.
        /// </summary>
        public bool isUniqueFilename;

        /// <summary>
        /// True once a file was written to the transfer folder (previews then read the copy).
        /// </summary>
        public bool _bCopiedToTransfer;

        /// <summary>
        /// Set by ReverseRegion: the region is copied first and reversed when the copy is done.
        /// </summary>
        private bool bReverseAfterCopy;

        /// <summary>
        /// True while the queue is transferring (X) or spotting (S).
        /// </summary>
        public bool IsXfering;
        /// <summary>
        /// Cleared together with IsXfering whenever a transfer ends, is cancelled, or finds no
        /// transfer path.
        /// </summary>
        public bool IsSpotting;

        /// <summary>
        /// The output of the last written file.
        /// </summary>
        private string m_lastTransferPath = "";

        /// <summary>
        /// Asks for the transfer folder.
        /// </summary>
        private void SetTransferPath()
        {
            HideAllMenus();
            var dlg = new VistaFolderBrowserDialog();
            dlg.Description = "Select the Transfer Path";
            dlg.ShowNewFolderButton = true;
            if (Directory.Exists(settings.strTransferPath))
                dlg.SelectedPath = settings.strTransferPath;
            if (dlg.ShowDialog() != true)
                return;
            settings.strTransferPath = dlg.SelectedPath;
            FinalizeTransferPath(false);
        }

        /// <summary>
        /// Applies a new settings.strTransferPath: label, recent-paths list, and, for a path
        /// taken from a dropped project file, the audio folder is created when missing.
        /// </summary>
        private void FinalizeTransferPath(bool fromDrop)
        {
            string path = settings.strTransferPath.Trim().TrimEnd('\\');
            settings.strTransferPath = path;
            // Only a path that came from a drop is created when missing; a creation failure is
            // logged and the message below then reports it as not found.
            if (fromDrop && path.Length > 0 && !Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "FinalizeTransferPath: " + ex.Message);
                }
            }
            lblTransferPath.Content = Utils.TruncatePath(path, 40);
            lblTransferPath.ToolTip = path;
            // An empty path is never added to the transfer-path list.
            if (path.Length > 0)
                ptH.AddXferPathItem(path);
            SetMark(Directory.Exists(path) ? "Transfer Path Changed!" : "Transfer Path NOT Found!");
        }

        /// <summary>
        /// The set-path button of the transfer-paths branch in the Peek tree.
        /// </summary>
        private void btnTransferPath_Click(object sender, RoutedEventArgs e)
        {
            SetTransferPath();
        }

        /// <summary>
        /// The rate a sound of origSampleRate plays at for a pitch slider value, by the slider's
        /// mode: semitones (indeterminate), percent (checked) or the rate itself (unchecked,
        /// 0 = unchanged).
        /// </summary>
        public float calcRealFreqFromPitchSliderValue(long origSampleRate, float sliderValue)
        {
            bool? mode = chkSliderMode.IsChecked;
            if (!mode.HasValue)
                return (float)(origSampleRate * Math.Pow(2.0, sliderValue / 12.0));
            if (mode.Value)
                return (float)(origSampleRate * (1.0 + sliderValue / 100.0));
            return sliderValue > 0f ? sliderValue : origSampleRate;
        }

        /// <summary>
        /// The pitch of the current sound as a name tag for its copy ("_P+2st" for two semitones
        /// up), "0" when it plays at its own rate or several sounds are selected.
        /// </summary>
        public string PitchSliderRatio()
        {
            if (!isSingleSelected())
                return "0";
            long sourceRate = GetFileInfo().samplerate;
            if (sourceRate <= 0)
                return "0";
            float playedRate = calcRealFreqFromPitchSliderValue(sourceRate, (float)sliderPitch.Value);
            if (playedRate <= 0f)
                return "0";
            double steps = Math.Round(12.0 * Math.Log(playedRate / (double)sourceRate, 2.0), 2);
            if (Math.Abs(steps) < 0.01)
                return "0";
            return "_P" + steps.ToString("+0.##;-0.##", System.Globalization.CultureInfo.InvariantCulture) + "st";
        }

        /// <summary>
        /// The name of channel (1-based) of the current sound, as the split files tag it: L/R for
        /// stereo, L R C LFE Ls Rs for 5.1, else A and the number; longNames spells them out.
        /// </summary>
        public string GetTrackName(int channel, bool longNames)
        {
            if (channel < 1)
                return "";
            int channels = GetFileInfo().channels;
            string[] tags = channels == 2 ? new[] { "L", "R" }
                : channels == 6 ? new[] { "L", "R", "C", "LFE", "Ls", "Rs" } : null;
            string[] names = channels == 2 ? new[] { "Left", "Right" }
                : channels == 6 ? new[] { "Left", "Right", "Center", "LFE", "Left Surround", "Right Surround" } : null;
            if (tags == null || channel > tags.Length)
                return longNames ? "Channel " + channel : "A" + channel;
            return longNames ? names[channel - 1] : tags[channel - 1];
        }

        /// <summary>
        /// Clears the copy queues and the spot queues that are filled while copying.
        /// </summary>
        private void ClearAllQueues()
        {
            filesToTransfer.Clear();
            filesToReference.Clear();
            filesToSpot.Clear();
            filesNotCopied.Clear();
            descriptionsToSpot.Clear();
            commentsToSpot.Clear();
            channelsToSpot.Clear();
            sampleRateToSpot.Clear();
            syncPointToSpot.Clear();
        }

        /// <summary>
        /// Queues one sound for the transfer window. With reference files on, the source itself
        /// is used and nothing is copied.
        /// </summary>
        private void CopyFileToTransferPath(SelectedRow item)
        {
            if (item == null)
                return;
            if (isRFWP)
                filesToReference.Enqueue(item);
            else
                filesToTransfer.Enqueue(item);
        }

        /// <summary>
        /// Opens the transfer window for the queued sounds; its Loaded handler starts
        /// ProcessFileCopyQueue.
        /// </summary>
        private void CreateTransferWindow()
        {
            // Does nothing when nothing was queued.
            if (filesToTransfer.Count == 0 && filesToReference.Count == 0)
                return;
            // A transfer folder is needed only when something is really copied; a reference-only
            // run works without one. If the folder is still missing after the dialog, the queues
            // are dropped and every transfer mode is reset.
            if (filesToTransfer.Count > 0 && !Directory.Exists(settings.strTransferPath))
            {
                SetTransferPath();
                if (!Directory.Exists(settings.strTransferPath))
                {
                    SetMark("Transfer Path NOT Set!");
                    SystemSounds.Beep.Play();
                    ClearAllQueues();
                    IsSpotting = IsXfering = IsWwiseTransfer = false;
                    return;
                }
            }
            // A window already open keeps working through the same queues, so no second one is
            // created.
            if (windowTransfer != null)
                return;
            m_bExportCanceled = false;
            windowTransfer = new WindowTransfer();
            // Each finished write triggers the next ProcessFileCopyQueue call, which chains the
            // queue one file at a time.
            windowTransfer.FileSaveComplete += (s, e) => ProcessFileCopyQueue();
            windowTransfer.Owner = this;
            windowTransfer.Show();
        }

        /// <summary>
        /// Writes the next queued sound through the transfer window: a plain copy when nothing
        /// changes, otherwise a BASS mix at the transfer rate (and the selected range). When the
        /// queues are empty the transfer ends.
        /// </summary>
        public void ProcessFileCopyQueue()
        {
            if (windowTransfer == null)
                return;
            // A cancel seen between files ends the run and keeps the last output path.
            if (m_bExportCanceled)
            {
                DestroyWindowTransfer(m_lastTransferPath);
                return;
            }

            bool isReference = false;
            SelectedRow item;
            // All files to copy go first, then references; empty queues finish the run.
            if (filesToTransfer.Count > 0)
                item = filesToTransfer.Dequeue();
            else if (filesToReference.Count > 0)
            {
                item = filesToReference.Dequeue();
                isReference = true;
            }
            else
            {
                FinishFileCopyQueue();
                return;
            }

            string source = item.sFullPath;
            // A missing local file is skipped with a message and the queue moves straight on to
            // the next item.
            if (!source.StartsWith("http") && !File.Exists(source))
            {
                SetMark("File Missing: " + item.sSourceFilename);
                ProcessFileCopyQueue();
                return;
            }

            // A range is written only for one sound with a visible in/out selection; handles
            // need the whole file, the spot command then points into it.
            bool bHandles = IsSpotting && chkSpotWithHandles.IsChecked;
            // A range is cut only for one copied sound, without handles, when the yellow in-marker
            // is visible and the range end lies after its start.
            bool bRange = !isReference && !bHandles && isSingleSelected() && mrkInYellow.Visibility == Visibility.Visible && _rangeEnd > _rangeStart;
            int sampleRate = GetTransferSampleRate();

            // A web address is opened as a decoding URL stream and a local file as a prescanned
            // decoding file stream; neither plays, they are only read for writing.
            int stream = source.StartsWith("http")
                ? Bass.BASS_StreamCreateURL(source, 0, BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero)
                : Bass.BASS_StreamCreateFile(source, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
            // A local file that BASS cannot open is still handled further on as a plain copy; only
            // an unopenable web stream is skipped.
            if (stream == 0 && source.StartsWith("http"))
            {
                // A stream that cannot be opened can't be copied either.
                SetMark("Can NOT open: " + item.sSourceFilename);
                ProcessFileCopyQueue();
                return;
            }
            // Channel count and rate come from the open stream, or from the database row when no
            // stream exists (at least one channel).
            BASS_CHANNELINFO info = stream != 0 ? Bass.BASS_ChannelGetInfo(stream) : null;
            int channels = info != null ? info.chans : Math.Max(item.channels, 1);
            int sourceRate = info != null ? info.freq : (int)item.samplerate;
            // One selected sound is written at the pitch it is played at.
            float playedRate = isSingleSelected() && sourceRate > 0 ? calcRealFreqFromPitchSliderValue(sourceRate, (float)sliderPitch.Value) : sourceRate;
            // A rate difference above half a hertz counts as pitched; references are never
            // pitched.
            bool bPitched = !isReference && Math.Abs(playedRate - sourceRate) > 0.5f;
            double start = -1, stop = -1;
            // The byte range is turned into seconds for the file name; at 44100 Hz, 16-bit stereo
            // (176400 bytes per second), byte 352800 becomes 2.0.
            if (bRange && stream != 0)
            {
                start = Math.Round(Bass.BASS_ChannelBytes2Seconds(stream, _rangeStart), 2);
                stop = Math.Round(Bass.BASS_ChannelBytes2Seconds(stream, _rangeEnd), 2);
            }

            string output;
            isUniqueFilename = false;
            if (isReference)
                output = source;
            else
            {
                // The name comes from the row's CreateName with the range seconds. If a file of
                // that name exists and is locked, a unique name is used instead and
                // isUniqueFilename is set.
                output = Path.Combine(settings.strTransferPath, item.CreateName(start, stop, settings.strTransferPath.Length));
                if (File.Exists(output) && IsFileLocked(output))
                {
                    output = CreateUniqueFilename(output);
                    isUniqueFilename = true;
                }
            }
            item.sTransferpath = settings.strTransferPath;
            item.sOutputFilename = Path.GetFileName(output);

            // A WAV at the transfer rate with nothing to cut or process is copied as it is, so
            // all its chunks stay.
            bool bypassCopy = isReference || !source.StartsWith("http") && string.Compare(Path.GetFullPath(source), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase) == 0;
            bool bypassSRC = !bypassCopy && item.isWaveFile() && !bRange && sourceRate == sampleRate && item.IsVSTEmpty() && !IsReversed && !IsExtracted && iSoloed == 0 && !bPitched;

            int[] streams = new int[10];
            int mixer = 0;
            // On any bypass the stream is freed, because the writer does not decode. A local file
            // BASS could not open is forced to a plain copy unless it is used in place.
            if (bypassCopy || bypassSRC || stream == 0)
            {
                if (stream != 0)
                    Bass.BASS_StreamFree(stream);
                if (stream == 0 && !bypassCopy)
                    bypassSRC = true;
            }
            else
            {
                streams[0] = stream;
                // Pitch is applied by changing the source's playback rate before the mixer reads
                // it.
                if (bPitched)
                    Bass.BASS_ChannelSetAttribute(stream, BASSAttribute.BASS_ATTRIB_FREQ, playedRate);
                // The decoding mixer runs at the source rate with the source's channel count, and
                // the source joins it with matrix mixing and no ramp-in. The writer gets the
                // target rate separately.
                mixer = BassMix.BASS_Mixer_StreamCreate(sourceRate, channels, BASSFlag.BASS_STREAM_DECODE);
                BassMix.BASS_Mixer_StreamAddChannel(mixer, stream, BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_NORAMPIN);
            }

            // Only 24- and 32-bit sources keep their depth; every other depth, 8-bit for example,
            // is written as 16-bit.
            int bits = item.bits == 24 || item.bits == 32 ? item.bits : 16;
            // Without a selected quality entry, index 1 is used.
            int quality = cmbTransferQuality.SelectedIndex >= 0 ? cmbTransferQuality.SelectedIndex : 1;
            var writerData = new WriterData(source, output, streams, mixer, channels, sampleRate, quality, false, bits, true, item,
                bypassSRC, bypassCopy, bRange ? _rangeStart : -1L, bRange ? _rangeEnd : -1L);
            // Remembered so that a cancel can report the last output.
            m_lastTransferPath = output;
            try
            {
                windowTransfer.StartWriting(writerData);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "ProcessFileCopyQueue: " + ex.Message);
                // A file whose write could not start goes back to the end of the copy queue.
                filesToTransfer.Enqueue(item);
            }
        }

        /// <summary>
        /// BassWriter reports one written (or, with bypassed, referenced) file: its streams are
        /// freed, its metadata written, it is listed in the Peek tree and queued for spotting.
        /// The next file starts when the writer has finished (FileSaveComplete).
        /// </summary>
        public void ProcessingPerFileFinished(WriterData data, bool bypassed)
        {
            SelectedRow item = data.currentProcessedItem;
            // The writer is finished with the mixer and source stream, so both are freed here;
            // stream handles of 0 are skipped.
            if (data.MixStream != 0)
                Bass.BASS_StreamFree(data.MixStream);
            if (data.Stream0 != 0)
                Bass.BASS_StreamFree(data.Stream0);

            // Only an output that exists is listed and queued for spotting. The seven spot queues
            // are filled together so their entries stay aligned by position.
            if (item != null && File.Exists(data.OutputPath))
            {
                _bCopiedToTransfer = true;
                // A cut region is recorded as "start-end" in bytes, and the whole file as "".
                string region = data.StartByte >= 0 ? data.StartByte + "-" + data.EndByte : "";
                ptH.AddXferItem(data.SourcePath, data.OutputPath, item.sDescription ?? "", region);
                filesToSpot.Enqueue(data.OutputPath);
                if (bypassed)
                    filesNotCopied.Add(data.OutputPath);
                // Without a description, the output file name without its extension is used as the
                // spot description.
                descriptionsToSpot.Enqueue(string.IsNullOrEmpty(item.sDescription) ? Path.GetFileNameWithoutExtension(data.OutputPath) : item.sDescription);
                commentsToSpot.Enqueue(item.sComments ?? "");
                channelsToSpot.Enqueue(data.ChannelCount);
                sampleRateToSpot.Enqueue(item.samplerate > 0 ? item.samplerate : data.SampleRate);
                syncPointToSpot.Enqueue(item.syncpoint);
            }

            // The iXML tail is written only into files the writer produced itself: not bypassed or
            // copied byte for byte, with the setting on, and with a database record (id above 0).
            if (!bypassed && !data.BypassSRC && File.Exists(data.OutputPath) && settings.IsTransferiXMLEnable && item != null && item.id > 0)
            {
                try
                {
                    using (var tailWriter = new iXMLTailWriter())
                    {
                        if (tailWriter.Open(data.OutputPath) && tailWriter.FillFromRecord(dbc.getRecordFromDB(item.id)))
                            tailWriter.Write();
                        tailWriter.Close();
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "ProcessingPerFileFinished iXML: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The queue is done: the window closes and the copies go on to the target program, the
        /// Wwise import or the reverse.
        /// </summary>
        private void FinishFileCopyQueue()
        {
            CloseTransferWindow();
            string[] files = filesToSpot.ToArray();
            try
            {
                // A reverse request works on the last written file only, and its flag is cleared
                // once the reverse has started.
                if (bReverseAfterCopy && files.Length > 0)
                {
                    ClearAllQueues();
                    ReverseRegion(files[files.Length - 1], true);
                    bReverseAfterCopy = false;
                }
                else if (IsWwiseTransfer)
                    ImportIntoWwise(files);
                else if (IsSpotting || IsXfering)
                    SendToTargetApp(files);
                else
                {
                    ClearAllQueues();
                    ShowInfoStripMessage(files.Length == 1 ? "File Copied!" : files.Length + " Files Copied!");
                }
            }
            finally
            {
                ClearAllQueues();
                IsSpotting = IsXfering = IsWwiseTransfer = false;
                XfertoPTBinOnly = false;
                EndWwiseTransfer();
            }
        }

        /// <summary>
        /// The field is set to null before Close, so any ProcessFileCopyQueue call raised while
        /// closing returns early.
        /// </summary>
        private void CloseTransferWindow()
        {
            if (windowTransfer == null)
                return;
            WindowTransfer window = windowTransfer;
            windowTransfer = null;
            window.Close();
        }

        /// <summary>
        /// Cancel of the transfer window: the queues are dropped and the window closes.
        /// </summary>
        public void DestroyWindowTransfer(string lastWritePath)
        {
            if (!string.IsNullOrEmpty(lastWritePath))
                m_lastTransferPath = lastWritePath;
            ClearAllQueues();
            CloseTransferWindow();
            IsSpotting = IsXfering = IsWwiseTransfer = false;
            bReverseAfterCopy = false;
            EndWwiseTransfer();
            if (m_bExportCanceled)
                ShowInfoStripMessage("Transfer Cancelled!");
        }

        /// <summary>
        /// Marks a result row as transferred (dimmed).
        /// </summary>
        private void DimmRecord(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= dataGridResults.Items.Count)
                return;
            DataRowView view = dataGridResults.Items[rowIndex] as DataRowView;
            if (view == null)
                return;
            string id = view.Row["id"].ToString();
            if (!dimmedRecords.Contains(id))
                dimmedRecords.Add(id);
            if (view.Row.Table.Columns.Contains("isdimmed"))
                view.Row["isdimmed"] = 1;
            lblResultsListDimmedRecords.Content = "(" + dimmedRecords.Count + ")";
        }

        /// <summary>
        /// True when the sound belongs to a cloud pack that is shown dimmed (not purchased).
        /// </summary>
        private bool ContainsInCPItems(int id)
        {
            string sId = id.ToString();
            foreach (ItemCloud cloud in ItemClouds.Where(c => c.IsDimmed))
            {
                int importId = dbc.GetImportIDFromName("CloudPack-" + cloud.SKU);
                if (importId > 0 && dbc.GetFileIds(importId.ToString()).Split(',').Contains(sId))
                    return true;
            }
            return false;
        }

        #endregion


    }
}
