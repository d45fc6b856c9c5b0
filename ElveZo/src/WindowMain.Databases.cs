/*
 * Handles the sound database side of the main window: it adds one audio file to the open database,
 * and it creates, opens, switches and lists databases. ImportSoundFile chooses a ChunkParser
 * method by file extension, then DBAddFile opens the file with BASS to read channel info and
 * length, and passes the tags and per-file options to dbc.AddFile. Opening, creating and
 * hot-swapping each set the static clsGetConnection fields (whichCon, dbName, and the address and
 * login for server entries) before dbc is closed and reopened. settings.MRUDatabases backs the
 * cmbDBHotSwap list, where entries whose Name begins with "(S)" are server databases and the rest
 * are local SQLite files. isRecallHotswapChanged is set to false while the code itself changes
 * that list's selection.
 */
using ElveZo.Chunks;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Linq;
using System.Media;
using Sid.Windows.Controls;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using Directory = System.IO.Directory;
using File = System.IO.File;
using ListBox = System.Windows.Forms.ListBox;
using MessageBox = System.Windows.MessageBox;

namespace ElveZo
{
    /// <summary>
    ///     Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window
    {
        #region Injector & Imorter Utils

        /// <summary>
        /// Returns true only when a parser accepted the file and DBAddFile added it; problems are
        /// collected in strErrors. A file that cannot be opened returns false without adding any
        /// message to strErrors.
        /// </summary>
        public bool ImportSoundFile(string fileName, System.Collections.Specialized.StringCollection strErrors, bool IgnoreInjectorPlaybackRegions, DbTransaction tr)
        {
            // The length limits apply only when long paths are off. For example, a 300-character
            // full path is rejected with "FileName Too long", and the file is never opened.
            if (!settings.LongPathsEnabled)
            {
                if (fileName.Length > 260 || Path.GetFileName(fileName).Length > 248)
                {
                    strErrors.Add("FileName Too long: " + fileName);
                    return false;
                }
            }
            try
            {
                // FileShare.None makes the open fail when any other handle to the file exists, so
                // a file that is locked or still being written is skipped here.
                using (FileStream openStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    //do nothing here, just check if the file opens
                }
            }
            catch (Exception)
            {
                return false;
            }

            // Appending "" turns a null result from GetExtension into a string, so the ToLower
            // calls below never run on null.
            var extension = Path.GetExtension(fileName) + "";
            var ret = 0;

            // insertParameters carries the per-file options through the parser call and on to
            // dbc.AddFile. storedFolder holds the file's directory in encoded form.
            var insertExtras = new insertParameters();
            insertExtras.IgnoreInjectorPlaybackRegions = IgnoreInjectorPlaybackRegions;
            insertExtras.decapDescriptions = settings.decapDescriptions;
            insertExtras.storedFolder = EncodePath(Path.GetDirectoryName(fileName));

            using (ChunkParser chunks = new ChunkParser())
            {
                // The .wav and .bwf files first go through the wave parser. A result of -1 sends
                // them to the AIFF parser. Every comparison lowercases the extension, so ".WAV"
                // and ".wav" take the same branch.
                if (extension.ToLower().CompareTo(".wav") == 0 || extension.ToLower().CompareTo(".bwf") == 0)
                {
                    ret = chunks.ParseWaveTags(fileName, insertExtras, strErrors);

                    if (ret == -1) ret = chunks.ParseAifTags(fileName, insertExtras, strErrors); // only if parse wave failed with unknown format
                }
                else if (extension.ToLower().CompareTo(".mp3") == 0)
                {
                    ret = chunks.ParseMp3Tags(fileName, insertExtras, strErrors);
                }
                else if (extension.ToLower().CompareTo(".ogg") == 0)
                {
                    ret = chunks.ParseOggTags(fileName, insertExtras, strErrors);
                }
                else if (extension.ToLower().CompareTo(".aif") == 0)
                {
                    ret = chunks.ParseAifTags(fileName, insertExtras, strErrors);
                }
                else if (extension.ToLower().CompareTo(".aiff") == 0)
                {
                    ret = chunks.ParseAifTags(fileName, insertExtras, strErrors);
                }
                else if (extension.ToLower().CompareTo(".wma") == 0)
                {
                    ret = chunks.ParseWmaTags(fileName, insertExtras, strErrors);
                }
                else if (extension.ToLower().CompareTo(".wmv") == 0)
                {
                    ret = chunks.ParseWmaTags(fileName, insertExtras, strErrors);
                }
                else if (extension.ToLower().CompareTo(".m4a") == 0)
                {
                    ret = chunks.ParseMP4Tags(fileName, insertExtras, strErrors);
                }
                else if (extension.ToLower().CompareTo(".mp4") == 0)
                {
                    ret = chunks.ParseMP4Tags(fileName, insertExtras, strErrors);
                }
                else if (extension.ToLower().CompareTo(".aac") == 0)
                {
                    ret = chunks.ParseMP4Tags(fileName, insertExtras, strErrors);
                }
                else if (extension.ToLower().CompareTo(".flac") == 0)
                {
                    ret = chunks.ParseFLACTags(fileName, insertExtras, strErrors);
                }
                else
                {
                    // For an unsupported extension ret stays 0, so the check below returns false
                    // with this message recorded.
                    strErrors.Add(fileName + " unsupported file extension");
                }

                // Only a result of 0 stops the import here. Any other parser result, including a
                // negative one, goes on to DBAddFile.
                if (ret == 0) return false;

                // DBAddFile runs inside the using block, so chunks.tags is still available when it
                // is read, before the parser is disposed.
                ret = DBAddFile(fileName, chunks.tags, insertExtras, strErrors, tr);
            }

            if (ret == 0)
                return false;

            return true;
        }

        // adapted for tags
        private int DBAddFile(string fileName, IList<ElveZo.Chunks.Tag> tags, insertParameters parms, StringCollection strErrors, DbTransaction tr)
        {
            Un4seen.Bass.BASS_CHANNELINFO info = null;
            var channel = 0;

            try
            {
                // BASS_STREAM_DECODE creates a channel that is only decoded, never played, which
                // is enough to read its format and length.
                channel = Un4seen.Bass.Bass.BASS_StreamCreateFile(fileName, 0, 0, Un4seen.Bass.BASSFlag.BASS_STREAM_DECODE);
                if (channel == 0)
                {
                    strErrors.Add(string.Format("DBAddFile: Couldn't create BASS stream (error = {0}, fileName= {1} )", Un4seen.Bass.Bass.BASS_ErrorGetCode(), fileName));
                    return 0;
                }

                // For WMA, MP4 and FLAC, the channel info comes from the BASS tag reader. If that
                // reader returns null, info stays null and is passed to AddFile as null. The other
                // formats read it from the open channel.
                if (parms.isWMA || parms.isMP4 || parms.isFLAC)
                {
                    //retrieve an on-the-fly tag reader for a media file
                    var tag = Un4seen.Bass.AddOn.Tags.BassTags.BASS_TAG_GetFromFile(fileName);
                    if (tag != null)
                    {
                        info = tag.channelinfo;
                    }
                }
                else
                {
                    info = new Un4seen.Bass.BASS_CHANNELINFO();
                    if (!Un4seen.Bass.Bass.BASS_ChannelGetInfo(channel, info))
                    {
                        strErrors.Add(string.Format("DBAddFile: Couldn't get BASS channel info (error = {0})", Un4seen.Bass.Bass.BASS_ErrorGetCode()));
                        return 0;
                    }
                }

                // The byte length is converted to seconds from the channel's format. For example,
                // 1,764,000 bytes of 44.1 kHz 16-bit stereo, at 176,400 bytes per second, gives 10
                // seconds.
                parms.length = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(channel, Un4seen.Bass.Bass.BASS_ChannelGetLength(channel));
            }
            catch (Exception ex)
            {
                strErrors.Add("DBAddFile: " + ex.Message);
                return 0;
            }
            finally
            {
                // A handle of 0 means BASS_StreamCreateFile failed, so there is no stream to free.
                if (channel != 0)
                    Un4seen.Bass.Bass.BASS_StreamFree(channel);
            }

            // This runs only after the stream has been freed and the length has been stored in
            // parms. The groupName field of the window decides which group the record goes to.
            return dbc.AddFile(fileName, tags, info, parms, strErrors, tr, groupName);
        }

        #endregion Injector & Imorter Utils

        #region Database Creation / Open

        /// <summary>
        /// Asks for a file name and builds a new database there. CheckFileExists is false so that a
        /// new name can be typed, and BuildDatabase deletes any existing file at that path.
        /// isShowBackupMsg is set back to true only when the dialog is cancelled.
        /// </summary>
        private bool CreateDatabase()
        {
            btnSearchCPM.Content = "";

            var dlg = new SaveFileDialog();

            dlg.Filter = "Database files (*.db)|*.db|All files (*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            dlg.CheckFileExists = false;
            dlg.DefaultExt = "db";
            dlg.Title = "Create ElveZo Version 5.x SQLite Database";
            isShowBackupMsg = false;

            if (dlg.ShowDialog() == true)
            {
                return BuildDatabase(dlg.FileName);
            }
            isShowBackupMsg = true;
            return false;
        }

        /// <summary>
        /// The Free edition always clears the character-search box. Other editions build the
        /// full-text table when the box is unticked; a null IsChecked does neither.
        /// </summary>
        public void RestoreFTSAndRAMDBButton()
        {
            if (IsFreeEdition)
            {
                chkCharSearch.IsChecked = false;
            }
            else
            {
                if (chkCharSearch.IsChecked == false) CheckFTSTable();
            }
        }
        /// <summary>
        /// Opens a local SQLite file and makes it current: it refuses network paths, reconnects
        /// dbc, checks the schema, and then updates the recent list, the labels and the trees. If
        /// the schema is incomplete, the user picks another entry through
        /// WindowIncompatibleDatabase and that entry is opened instead. The finally block always
        /// closes the wait window and restores the full-text search state, and in the Free edition
        /// it also runs the record-limit check.
        /// </summary>
        public bool OpenDatabase(string dbFilePath)
        {
            if (IsNetworkPath(dbFilePath))
            {
                ShowMessage(LogEventType.Error, "Databases at a network path are prevented from being opened.  Please pick a local Database instead!", "SQLite Databases, when at a network path, are just way too slow to be usable cuz of the companion journal files needed to operate.  However using ElveZo Server will fix this issue and give you a slew of other new features.  8)", "https://vendor.example/server/");
                return false;
            }
            var windowPleaseWait = new WindowPleaseWait();

            try
            {
                windowPleaseWait.txtProgress.Text = "Loading Database ...";
                windowPleaseWait.txtProgressLabel.Content = "";
                if (!windowPleaseWait.IsVisible)
                    windowPleaseWait.Show();

                grdStartDatabases.Visibility = Visibility.Hidden;

                // strConnection is built but never used. The connection itself comes from
                // clsGetConnection.whichCon and dbName, set on the next lines.
                var strConnection = string.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True", dbFilePath);
                // These two fields choose the connection that dbc.Open uses next. The controller
                // is closed first, so the Open below starts from a closed controller after the
                // fields were switched.
                clsGetConnection.whichCon = "sqlite";
                clsGetConnection.dbName = dbFilePath;

                if (dbc != null) dbc.Close(0);

                // When Open fails and the file is reported corrupted, the method reopens
                // settings.strDatabase. That field still holds the previous database at this
                // point, because it is only updated further down. The method then returns false.
                // If Open fails but the file is not corrupted, execution goes on to the schema
                // check.
                if (!dbc.Open())
                    if (dbc.IsDBCorrupted())
                    {
                        OpenDatabase(WindowMain.settings.strDatabase);
                        ShowInfoStripMessage("Database Restored!");
                        NotifyDBChangeStatus(false);
                        return false;
                    }
                // In rowToSelect, -1 means no entry was chosen and -2 means the
                // incompatible-database dialog was cancelled.
                var rowToSelect = -1;

                if (!dbc.CheckIsAllColumnsExist())
                {
                    var currentDatabase = settings.strDatabase;

                    var windowIncompatible = new WindowIncompatibleDatabase(this);
                    windowIncompatible.Owner = null;
                    windowIncompatible.showQuitButton = true;
                    windowIncompatible.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                    windowIncompatible.ShowDialog();
                    if (windowIncompatible.isCancel)
                        rowToSelect = -2;
                    else
                        rowToSelect = windowIncompatible.indexDatabase;

                    // When no entry was picked, the method falls back to the list entry whose path
                    // matches the database that was current before. The comparison ignores case.
                    if (rowToSelect < 0)
                        for (var i = 0; i < settings.MRUDatabases.Count; i++)
                            if (settings.MRUDatabases[i].Path.ToLower().CompareTo(currentDatabase.ToLower()) == 0)
                            {
                                rowToSelect = i;
                                break;
                            }

                    // The chosen entry decides the connection. A "(S)" name connects to the server
                    // with the address and login stored in settings. Any other entry opens its
                    // path as SQLite.
                    if (settings.MRUDatabases[rowToSelect].Name.StartsWith("(S)"))
                    {
                        clsGetConnection.whichCon = "cube";
                        clsGetConnection.dbName = settings.MRUDatabases[rowToSelect].Name.Replace("(S)", "");
                        clsGetConnection.ipAddress = settings.strServerIP;
                        clsGetConnection.userName = settings.strServerUser;
                        clsGetConnection.pass = settings.strServerPass;
                    }
                    else
                    {
                        clsGetConnection.whichCon = "sqlite";
                        clsGetConnection.dbName = settings.MRUDatabases[rowToSelect].Path;
                    }
                    // settings.strDatabase takes the entry's Path for server entries too.
                    settings.strDatabase = settings.MRUDatabases[rowToSelect].Path;

                    if (dbc != null) dbc.Close(0);
                    dbc.Open();
                    cmbDBHotSwap.Items.Refresh();
                    isRecallHotswapChanged = false;
                    // A negative row selects the first entry of the list.
                    cmbDBHotSwap.SelectedIndex = rowToSelect >= 0 ? rowToSelect : 0;
                    isRecallHotswapChanged = true;

                    if (settings.MRUDatabases[rowToSelect].Name.StartsWith("(S)"))
                    {
                        lblDBHotSwap.Content = "(S)erver Database";
                        lblDBHotSwap.ToolTip = "This database is on cubeSQL";
                        lblDBHotSwap.Opacity = 0.7;
                    }
                    else
                    {
                        lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                        lblDBHotSwap.ToolTip = settings.strDatabase;
                        lblDBHotSwap.Opacity = 1;
                    }
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;

                    PeekTreeFill();
                }
                else
                {
                    // first, loop through recent dbs
                    rowToSelect = -1;
                    // The path is looked up in the recent list with a case-insensitive comparison.
                    for (var i = 0; i < settings.MRUDatabases.Count; i++)
                        if (settings.MRUDatabases[i].Path.ToLower().CompareTo(dbFilePath.ToLower()) == 0)
                        {
                            rowToSelect = i;
                            break;
                        }

                    settings.strDatabase = dbFilePath;
                    // add this db name to the top of the MRU list if not found (database might have been created independently)
                    if (rowToSelect < 0)
                    {
                        var item = new cmbDBHotSwapItem();
                        item.Name = Path.GetFileName(settings.strDatabase);
                        item.Path = settings.strDatabase;

                        // When the list is full, each entry moves down one slot and the last one
                        // is dropped. For example, with 10 entries and MRU_DB_COUNT of 10, entries
                        // 0 to 8 move to 1 to 9, the new item goes to slot 0, and rowToSelect
                        // stays -1, so index 0 (the new item) is selected below.
                        if (settings.MRUDatabases.Count >= settings.MRU_DB_COUNT)
                        {
                            for (var i = settings.MRUDatabases.Count - 1; i > 0; i--)
                                settings.MRUDatabases[i] = settings.MRUDatabases[i - 1];

                            settings.MRUDatabases[0] = item;
                        }
                        else
                        {
                            // When there is still room, the entry is appended at the end of the
                            // list and rowToSelect points at it.
                            settings.MRUDatabases.Add(item);
                            rowToSelect = settings.MRUDatabases.Count - 1;
                        }
                    }

                    // Items.Refresh makes the combo show the changed list before its index is set.
                    cmbDBHotSwap.Items.Refresh();
                    isRecallHotswapChanged = false;
                    cmbDBHotSwap.SelectedIndex = rowToSelect >= 0 ? rowToSelect : 0;
                    isRecallHotswapChanged = true;

                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;

                    PeekTreeFill();
                }

                // The disabled import and group filters start empty for every newly opened
                // database.
                disabledImportIdList = new List<string>();
                disabledGroupList = new List<string>();

                ShowInfoStripMessage("Database Loaded!!");
                bNewDBSearch = true;
                dbc.CorrectCoulmn();
                // The index menu ticks are read only from a SQLite database.
                if (clsGetConnection.whichCon == "sqlite")
                    ResetSubIndexMenuCheckState();
                if (IsFreeEdition)
                    GetTotalDBRecords(false);
                return true;
            }

            catch (Exception ex)
            {
                ShowError("OpenDatabase", ex.Message);
                return false;
            }
            finally
            {
                // This runs on every exit, including the corrupted-file return and a caught
                // exception.
                windowPleaseWait.Close();
                RestoreFTSAndRAMDBButton();

                if (IsFreeEdition)
                    CheckingMaxRecordsOfDB();
            }
        }

        /// <summary>
        /// Compares the record count of the open database with maxRecords and returns true when it
        /// is over the limit. When the import panel is visible, the message says the database is
        /// full rather than that results are cut. The message is shown through the window's
        /// Dispatcher, so it lands on the UI thread whichever thread calls this method.
        /// </summary>
        private bool CheckingMaxRecordsOfDB()
        {
            if (dbc != null)
            {
                var value = dbc.GetMaxRecordsOfDB();
                if (value > maxRecords)
                {
                    string message = $"This Database contains more records then allowed in this Free Edition.  ;-)  \r\n\r\nAll search results over record {maxRecords} will NOT be Shown in the Results List.  Upgrade to a full edition to get be able to return ALL the records in this Database!   ;-)";
                    if (grdImport.Visibility == Visibility.Visible)
                        message = $"This Database is already Maxed out for this Free Edition.  8(  \r\n\r\nThe Maximum is {maxRecords} Records.  Upgrade to the Full Edition to Remove this Limitation ... ;-)";

                    self.Dispatcher.Invoke(() =>
                    {
                        ShowMessage(LogEventType.Information, "\r\nThis Database is over the Free Limit!", message, "");
                    });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each menu tick mirrors whether its object exists in the schema. The second argument of
        /// ExistTable selects "table" or "index". The rebuild item reads "Create Indexes" only when
        /// none of the nine objects exists.
        /// </summary>
        private void ResetSubIndexMenuCheckState()
        {
            mnuSubIndexesFTS.IsChecked = dbc.ExistTable("v_sound", "table");

            mnuSubIndexesDescFname.IsChecked = dbc.ExistTable("index_sound_desc_fname", "index");
            mnuSubIndexesDescFnameCategory.IsChecked = dbc.ExistTable("index_sound_desc_fname_category", "index");
            mnuSubIndexesDescFnameDir.IsChecked = dbc.ExistTable("index_sound_desc_fname_dir", "index");
            mnuSubIndexesDescFnameFolder.IsChecked = dbc.ExistTable("index_sound_desc_fname_folder", "index");
            mnuSubIndexesDescKeywords.IsChecked = dbc.ExistTable("index_sound_desc_keyword", "index");
            mnuSubIndexesFnameFolder.IsChecked = dbc.ExistTable("index_sound_fname_folder", "index");
            mnuSubIndexesFnameDescKwrds.IsChecked = dbc.ExistTable("index_sound_desc_fname_kwrds", "index");
            mnuSubIndexesFnameDescCatKwrds.IsChecked = dbc.ExistTable("index_sound_desc_fname_cat_kwrds", "index");

            bool hasIndexes = mnuSubIndexesFTS.IsChecked 
                || mnuSubIndexesDescFname.IsChecked 
                || mnuSubIndexesFnameDescKwrds.IsChecked 
                || mnuSubIndexesFnameDescCatKwrds.IsChecked
                || mnuSubIndexesDescFnameCategory.IsChecked
                || mnuSubIndexesDescFnameDir.IsChecked
                || mnuSubIndexesDescFnameFolder.IsChecked
                || mnuSubIndexesDescKeywords.IsChecked
                || mnuSubIndexesFnameFolder.IsChecked;

            if (!hasIndexes)
                mnuSubRebuildIndexes.Header = "Create Indexes";
            else
                mnuSubRebuildIndexes.Header = "Rebuild Indexes";
        }

        /// <summary>
        /// Ticking an index item creates its index (or the full-text table), unticking drops it;
        /// the ticks then show what the database has.
        /// </summary>
        private void mnuSubIndexes_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag names the index to set. Convert.ToString turns a null Tag into
            // an empty string. The ticks are then read back from the database, so they show what
            // exists even if SetOptionalIndex did nothing.
            MenuItem item = (MenuItem)sender;
            dbc.SetOptionalIndex(Convert.ToString(item.Tag), item.IsChecked);
            ResetSubIndexMenuCheckState();
        }

        /// <summary>
        /// Shows an open-file dialog that starts in the folder of the current local database and
        /// opens the chosen file. A cancelled dialog also returns true.
        /// </summary>
        private bool OpenDatabase()
        {
            btnSearchCPM.Content = "";

            HideAllMenus();

            var dlg = new OpenFileDialog();


            var current = settings.strDatabase;
            // Server entries begin with "(S)" and have no local folder, nor has the empty entry of
            // a first run.
            if (current != "" && !current.StartsWith("(S)"))
            {
                // Everything from the last backslash on is removed, so "C:\Sounds\lib.db" gives
                // "C:\Sounds" as the starting folder.
                var lastIndex = settings.strDatabase.LastIndexOf('\\');
                var length = settings.strDatabase.Length;
                var result = settings.strDatabase.Remove(lastIndex, length - lastIndex);
                dlg.InitialDirectory = result;
            }

            dlg.Filter = "Database files (*.db)|*.db|All files (*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            dlg.Title = "Select a Version 5.x Compatible SQLite Database File";

            if (dlg.ShowDialog() == true)
                return OpenDatabase(dlg.FileName);

            return true;
        }

        /// <summary>
        /// Treats any path that begins with a slash or a backslash as a UNC path. A path with no
        /// root, such as "lib.db", is local. For any other path the drive type of its root decides:
        /// "D:\lib.db" counts as a network path only when D: is a network drive.
        /// </summary>
        public static bool IsNetworkPath(string path)
        {
            if (path.StartsWith("/") || path.StartsWith("\\"))
            {
                return true; // it's a UNC path
            }
            string root = System.IO.Path.GetPathRoot(path);
            if (root == "")
            {
                return false;
            }
            else
            {
                DriveInfo drive = new DriveInfo(root);
                return drive.DriveType == DriveType.Network;
            }
        }

        /// <summary>
        /// Creates an empty database through a separate controller, registers it in the recent list
        /// the same way OpenDatabase does, and then reopens the window's own controller on the new
        /// file. The local dbc hides the field, so this.dbc is the window's connection. The finally
        /// block closes the local controller, not this.dbc.
        /// </summary>
        private bool BuildDatabase(string newDbname)
        {
            if (IsNetworkPath(newDbname))
            {
                ShowMessage(LogEventType.Error, "Can't create a Database at a Network Path!\nPlease pick a Local Path instead.", "SQLite Databases, when at a network path, are just way too slow to be usable cuz of the companion journal files needed to operate.  However using ElveZo Server will fix this issue and give you a slew of other new features.  8)", "https://vendor.example/server/");
                return false;
            }
            var dbc = new DatabaseController();
            string strConnection;
            try
            {
                // An existing file at the chosen path is deleted before creation.
                if (File.Exists(newDbname))
                    File.Delete(newDbname);

                strConnection = string.Format(newDbname);

                // If Create fails, the method returns false here, and the finally block still
                // closes the local controller.
                if (dbc.Create(strConnection) == false)
                {
                    ShowMessage(LogEventType.Error, "Couldn't Create Database", newDbname, "Not enough Permissions or File Locked");
                    return false;
                }

                // first, loop through recent dbs
                var rowToSelect = -1;
                for (var i = 0; i < settings.MRUDatabases.Count; i++)
                    if (settings.MRUDatabases[i].Path.ToLower().CompareTo(newDbname.ToLower()) == 0)
                    {
                        rowToSelect = i;
                        break;
                    }

                settings.strDatabase = newDbname;

                // add this db name to the top of the MRU list if not found (database might have been created independently)
                if (rowToSelect < 0)
                {
                    var item = new cmbDBHotSwapItem();
                    item.Name = Path.GetFileName(settings.strDatabase);
                    item.Path = settings.strDatabase;

                    // This is the same rotation as in OpenDatabase: the list shifts down one slot
                    // and the new entry goes to slot 0.
                    if (settings.MRUDatabases.Count >= settings.MRU_DB_COUNT)
                    {
                        for (var i = settings.MRUDatabases.Count - 1; i > 0; i--)
                            settings.MRUDatabases[i] = settings.MRUDatabases[i - 1];

                        settings.MRUDatabases[0] = item;
                    }
                    else
                    {
                        settings.MRUDatabases.Add(item);
                        rowToSelect = settings.MRUDatabases.Count - 1;
                    }
                }

                isRecallHotswapChanged = false;
                cmbDBHotSwap.SelectedIndex = rowToSelect >= 0 ? rowToSelect : 0;
                cmbDBHotSwap.Items.Refresh();
                isRecallHotswapChanged = true;

                lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBHotSwap.ToolTip = settings.strDatabase;
                lblDBHotSwap.Opacity = 1;

                lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBLocation.ToolTip = settings.strDatabase;

                clsGetConnection.whichCon = "sqlite";
                clsGetConnection.dbName = settings.strDatabase;

                // The window's controller is closed and reopened on the new file.
                // CreateVirtualTable then builds the full-text table (the one CheckFTSTable looks
                // for as v_sound), so search can run at once.
                if (this.dbc != null) this.dbc.Close(2);
                this.dbc.Open();
                this.dbc.CreateVirtualTable();

                firstsearch();
                FillResults(false, 0);
                return true;
            }
            catch (Exception ex)
            {
                ShowError("BuildDatabase", ex.Message);
                return false;
            }
            finally
            {
                // Only the local controller is closed here. this.dbc stays open on the new
                // database.
                dbc.Close(2);
                RestoreFTSAndRAMDBButton();
            }
        }

        /// <summary>
        /// Returns the size in whole megabytes, because integer division drops the remainder. For
        /// example, 5,767,168 bytes is 5.5 MB and returns 5. A server connection returns 0.
        /// </summary>
        public long GetCurrentDBSize()
        {
            if (clsGetConnection.whichCon == "sqlite")
            {
                string dataSource = clsGetConnection.dbName;


                FileInfo fi = new FileInfo(dataSource);
                long fileSizeInMB = fi.Length / 1024 / 1024;

                return fileSizeInMB;
            }
            return 0;
        }

        #endregion

        #region Dropdown

        /// <summary>
        /// Switches to the chosen list entry. It clears filters, dimming and results, and saves the
        /// VST preset unless bInit is set. A missing local file opens WindowMissingDatabase. A
        /// server entry connects with the credentials in the text boxes, and a refused connection
        /// returns to the previous entry. A local entry gets a new SQLite connection. An incomplete
        /// schema then goes through WindowIncompatibleDatabase, and the switch ends in
        /// LoadHotSwapDatabase.
        /// </summary>
        private void cmbDBHotSwap_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnSearchCPM.Content = "";
            bPreventOperation = false;
            importIds_Tree_Show.Clear();
            groupname_toShow.Clear();
            importIds_Tree_Hide.Clear();
            groupname_toHide.Clear();
            dimmedRecords = new List<string>();
            lblResultsListDimmedRecords.Content = "(0)";

            if (!bInit)
            {
                SaveVstPreset("default");
                RefreshAllVST();
            }
            lblWaveForm.Content = "";
            _SoundDataTable.Rows.Clear();
            _backSoundDataTable.Rows.Clear();
            if (settings == null) return;

            System.Windows.Controls.ComboBox cb = e.Source as System.Windows.Controls.ComboBox;
            // SelectedItem is null when the code sets SelectedIndex to -1, as it does before
            // reselecting an entry, so that change stops here.
            if (cb.SelectedItem == null) return;
            cmbDBHotSwapItem selectedItem = cb.SelectedItem as cmbDBHotSwapItem;
            // backPath keeps the database that was current before the switch.
            var backPath = settings.strDatabase;
            // During start-up, reselecting the current database only refreshes the labels. Any
            // other selection clears bInit and goes on as a full switch.
            if (bInit)
            {
                if (settings.strDatabase.ToLower().CompareTo(selectedItem.Path.ToLower()) == 0)
                {
                    settings.strDatabase = selectedItem.Path;
                    if (settings.strDatabase.ToLower().StartsWith("(s)"))
                    {
                        lblDBHotSwap.Content = "(S)erver Database";
                        lblDBHotSwap.ToolTip = "This database is on cubeSQL";
                        lblDBHotSwap.Opacity = 0.7;
                    }
                    else
                    {
                        lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                        lblDBHotSwap.ToolTip = settings.strDatabase;
                        lblDBHotSwap.Opacity = 1;
                    }
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;
                    return;
                }
                bInit = false;
            }

            // The missing-file dialog is shown only for local entries.
            if (!File.Exists(selectedItem.Path) && !selectedItem.Name.StartsWith("(S)"))
            {
                var window = new WindowMissingDatabase(this);
                window.Owner = this;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                window.ShowDialog();
                if (window.isCancel)
                {
                    // On cancel, the previously selected item is selected again, which raises this
                    // handler once more for that item.
                    cmbDBHotSwapItem selItem = (cmbDBHotSwapItem)e.RemovedItems[0];
                    cb.SelectedItem = selItem;
                    return;
                }
                else
                {
                    // Setting the index to -1 first makes the next assignment a change even when
                    // it selects the same index. The -1 step stops early at the null check above.
                    isRecallHotswapChanged = false;
                    cmbDBHotSwap.SelectedIndex = -1;
                    cmbDBHotSwap.Items.Refresh();
                    cmbDBHotSwap.SelectedIndex = window.indexDatabase;
                    settings.strDatabase = window.nameDatabase;
                    isRecallHotswapChanged = true;

                    selectedItem = (cmbDBHotSwapItem)cb.SelectedItem;

                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;

                    lblDBHotSwap.Opacity = 1;
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = selectedItem.Path;
                    settings.strDatabase = selectedItem.Path;
                }
            }
            else if (selectedItem.Name.StartsWith("(S)"))
            {
                // The server's database name is the entry name without "(S)". This path reads the
                // address and login from the text boxes, while the schema fallback reads them from
                // settings.
                clsGetConnection.dbName = selectedItem.Name.Replace("(S)", "");
                clsGetConnection.ipAddress = txtServerIP.Text.Trim();
                clsGetConnection.userName = txtServerUser.Text.Trim();
                clsGetConnection.pass = txtServerPassword.Password;
                settings.strDatabase = selectedItem.Name;
                // The old connection is closed before whichCon changes to the server kind and a
                // new connection is fetched.
                if (dbc != null)
                {
                    dbc.Close(1);
                    clsGetConnection.whichCon = "cube";
                    dbc.dbConnection = clsGetConnection.GetConnection();
                }
                else
                {
                    clsGetConnection.whichCon = "cube";
                    dbc = new DatabaseController();
                }
                lblDBHotSwap.Content = "(S)erver Database";
                lblDBHotSwap.ToolTip = "This database is on cubeSQL";
                lblDBHotSwap.Opacity = 0.7;
                lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBLocation.ToolTip = settings.strDatabase;
                dbc.dbConnection.Open();
                // Any server state other than the Closed value sends the switch back to the
                // previous local entry. Every server entry is removed from the list, the
                // connection returns to SQLite, and the method returns before LoadHotSwapDatabase.
                if (((CubeSqlConnection)dbc.dbConnection)._serverState != (int)System.Data.ConnectionState.Closed)
                {
                    dbc.dbConnection.Close();
                    for (var i = 0; i < settings.MRUDatabases.Count; i++)
                        if (settings.MRUDatabases[i].Name.StartsWith("(S)"))
                        {
                            settings.MRUDatabases.RemoveAt(i);
                            // Stepping back keeps the entry that slid into slot i from being
                            // skipped. For example, with [A, (S)B, (S)C], removing B at 1 moves C
                            // to 1, which is checked next.
                            i--;
                        }
                    // The selection returns to the first item the change removed.
                    cmbDBHotSwapItem prevSelectedItem = (cmbDBHotSwapItem)e.RemovedItems[0];
                    if (!settings.strDatabase.StartsWith("(S)"))
                    {
                        foreach (cmbDBHotSwapItem removedItem in e.RemovedItems)
                        {
                            if (removedItem.Path.Equals(backPath))
                            {
                                prevSelectedItem = removedItem;
                                break;
                            }
                        }

                    }
                    // Restoring SelectedItem raises this handler again for the previous entry.
                    isRecallHotswapChanged = false;
                    cmbDBHotSwap.SelectedItem = prevSelectedItem;
                    isRecallHotswapChanged = true;

                    clsGetConnection.whichCon = "sqlite";

                    clsGetConnection.dbName = prevSelectedItem.Path;
                    settings.strDatabase = prevSelectedItem.Path;
                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBLocation.ToolTip = settings.strDatabase;
                    lblDBHotSwap.Opacity = 1;
                    return;
                }
                else
                {
                    dbc.dbConnection.Close();
                }
            }
            else
            {
                clsGetConnection.dbName = selectedItem.Path;
                settings.strDatabase = selectedItem.Path;
                settings.strDatabase = (bInit == true) ? settings.strDatabase : selectedItem.Path;
                lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBHotSwap.ToolTip = settings.strDatabase;
                lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBLocation.ToolTip = settings.strDatabase;
                lblDBHotSwap.Opacity = 1;
                // The local switch closes with mode 2 and fetches a new SQLite connection for the
                // existing controller.
                if (dbc != null)
                {
                    dbc.Close(2);
                    clsGetConnection.whichCon = "sqlite";
                    dbc.dbConnection = clsGetConnection.GetConnection();
                }
                else
                {
                    clsGetConnection.whichCon = "sqlite";
                    dbc = new DatabaseController();
                }
            }

            // This is the same schema fallback as in OpenDatabase.
            if (!dbc.CheckIsAllColumnsExist())
            {
                var currentDatabase = settings.strDatabase;
                var rowToSelect = -1;


                // The dialog is shown for every SQLite database. For a server database it is shown
                // only when the connection did not time out; otherwise rowToSelect stays -1 and
                // the current entry is looked up.
                if (!dbc.isTimeOut || clsGetConnection.whichCon == "sqlite")
                {
                    var windowIncompatible = new WindowIncompatibleDatabase(this);
                    windowIncompatible.Owner = null;
                    windowIncompatible.showQuitButton = true;
                    windowIncompatible.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                    windowIncompatible.ShowDialog();
                    if (windowIncompatible.isCancel)
                        rowToSelect = -2;
                    else
                        rowToSelect = windowIncompatible.indexDatabase;
                }

                if (rowToSelect < 0)
                    for (var i = 0; i < settings.MRUDatabases.Count; i++)
                        if (settings.MRUDatabases[i].Path.ToLower().CompareTo(currentDatabase.ToLower()) == 0)
                        {
                            rowToSelect = i;
                            break;
                        }
                // The controller is closed before the connection fields change, and it is reopened
                // once they point at the chosen entry.
                if (dbc != null) dbc.Close(0);
                if (settings.MRUDatabases[rowToSelect].Name.StartsWith("(S)"))
                {
                    clsGetConnection.whichCon = "cube";
                    clsGetConnection.dbName = settings.MRUDatabases[rowToSelect].Name.Replace("(S)", "");
                    clsGetConnection.ipAddress = settings.strServerIP;
                    clsGetConnection.userName = settings.strServerUser;
                    clsGetConnection.pass = settings.strServerPass;
                }
                else
                {
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = settings.MRUDatabases[rowToSelect].Path;
                }
                settings.strDatabase = settings.MRUDatabases[rowToSelect].Path;

                dbc.Open();
                cmbDBHotSwap.Items.Refresh();
                isRecallHotswapChanged = false;
                cmbDBHotSwap.SelectedIndex = rowToSelect >= 0 ? rowToSelect : 0;
                isRecallHotswapChanged = true;
                if (settings.MRUDatabases[rowToSelect].Name.StartsWith("(S)"))
                {
                    lblDBHotSwap.Content = "(S)erver Database";
                    lblDBHotSwap.ToolTip = "This database is on cubeSQL";
                    lblDBHotSwap.Opacity = 0.7;
                }
                else
                {
                    lblDBHotSwap.Content = Utils.TruncatePath(settings.strDatabase, 40);
                    lblDBHotSwap.ToolTip = settings.strDatabase;
                    lblDBHotSwap.Opacity = 1;
                }
                lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBLocation.ToolTip = settings.strDatabase;
            }
            // Every path that does not return early ends here.
            LoadHotSwapDatabase();
        }

        #endregion Dropdown

        #region Databases

        /// <summary>
        /// After a database was created (true) or opened (false): the trees and the result list
        /// follow the new database.
        /// </summary>
        public void NotifyDBChangeStatus(bool isCreated)
        {
            try
            {
                // bNewDBSearch is raised, the dimmed records are cleared, and the import and group
                // trees are read again from the new database.
                bNewDBSearch = true;
                dimmedRecords = new List<string>();
                lblResultsListDimmedRecords.Content = "(0)";
                lblDBLocation.Content = Utils.TruncatePath(settings.strDatabase, 40);
                lblDBLocation.ToolTip = settings.strDatabase;
                ReadImports();
                ReadGroups();
                // Passing true updates the Free edition's record label even while it is hidden.
                if (IsFreeEdition)
                    GetTotalDBRecords(true);
                ShowInfoStripMessage(isCreated ? "Database Created!" : "Database Changed!");
            }
            catch (Exception ex)
            {
                // Errors are only written to the log, and no dialog is shown.
                Utils.LogWrite(LogEventType.Error, "NotifyDBChangeStatus: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the number of records of the open database; the Free edition also shows its
        /// limit. Without force the label is only updated when it is shown.
        /// </summary>
        public void GetTotalDBRecords(bool force)
        {
            if (!force && freeDBInfo.Visibility != Visibility.Visible)
                return;
            // The count comes from the same call as the Free edition limit check. For example, in
            // a full edition 120 records read "120 Records".
            int count = dbc.GetMaxRecordsOfDB();
            if (IsFreeEdition)
                freeDBInfo.Text = string.Format("{0} / {1} Records", count, maxRecords);
            else
                freeDBInfo.Text = string.Format("{0} Records", count);
            btnFreeDBInfo.ToolTip = freeDBInfo.Text;
        }

        /// <summary>
        /// Full-text search needs the v_sound table; it is built when the open database lacks it.
        /// </summary>
        private void CheckFTSTable()
        {
            // Only SQLite databases get this table. Server databases and databases that already
            // have it return at once.
            if (clsGetConnection.whichCon != "sqlite")
                return;
            if (dbc.ExistTable("v_sound", "table"))
                return;
            var waitWindow = new WindowPleaseWait();
            waitWindow.Show();
            // The wait window closes even when CreateVirtualTable throws, and the exception then
            // passes on to the caller.
            try
            {
                dbc.CreateVirtualTable();
            }
            finally
            {
                waitWindow.Close();
            }
            ResetSubIndexMenuCheckState();
            // The message is based on a fresh existence check, not on the create call.
            ShowInfoStripMessage(dbc.ExistTable("v_sound", "table") ? "Full Text Search Index Created!" : "Full Text Search Index NOT Created!");
        }

        /// <summary>
        /// The last step of a hot swap: the connection of the chosen entry is open, and the index
        /// menus, trees, VST rack and results follow it.
        /// </summary>
        private void LoadHotSwapDatabase()
        {
            try
            {
                // Missing columns are corrected before the index menus and trees read the
                // database.
                if (!dbc.CheckIsAllColumnsExist())
                    dbc.CorrectCoulmn();
                if (clsGetConnection.whichCon == "sqlite")
                    ResetSubIndexMenuCheckState();
                _SoundDataTable.Rows.Clear();
                _backSoundDataTable.Rows.Clear();
                // This rereads imports and groups; FillResults then reloads the result list.
                NotifyDBChangeStatus(false);
                FillResults(false);
                // Only the Free edition checks the record limit.
                if (IsFreeEdition)
                    CheckingMaxRecordsOfDB();
                ShowInfoStripMessage("Database Loaded!!");
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and not rethrown, so the hot swap ends without
                // raising an exception.
                ShowError("LoadHotSwapDatabase", ex.Message);
            }
        }

        /// <summary>
        /// Makes the first entry of the database list the current database after the current one
        /// left the list; with an empty list the results are cleared.
        /// </summary>
        private void OpenFirstMRUDatabase()
        {
            cmbDBHotSwap.Items.Refresh();
            // With an empty list, the current path, the labels and the results are cleared, and no
            // database is opened.
            if (settings.MRUDatabases.Count == 0)
            {
                settings.strDatabase = "";
                lblDBHotSwap.Content = "";
                lblDBLocation.Content = "";
                _SoundDataTable.Rows.Clear();
                return;
            }
            cmbDBHotSwapItem first = settings.MRUDatabases[0];
            // A server entry is opened by selecting it, which runs cmbDBHotSwap_SelectionChanged.
            if (first.Name.StartsWith("(S)"))
            {
                cmbDBHotSwap.SelectedIndex = 0;
                return;
            }
            clsGetConnection.whichCon = "sqlite";
            // Setting whichCon here does not change the result, because OpenDatabase sets it to
            // SQLite again. NotifyDBChangeStatus runs whether or not the open succeeded.
            OpenDatabase(first.Path);
            NotifyDBChangeStatus(false);
        }

        /// <summary>
        /// "Load last used Database" of the start screen (also the first key before a search): a
        /// server entry is opened through the hot swap, a file through OpenDatabase.
        /// </summary>
        private void mnuItemStartLoadDB_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            if (settings.strDatabase.StartsWith("(S)"))
            {
                // Resetting to -1 makes the next assignment a real change even when the entry was
                // already selected. Clearing bInit keeps the handler from treating it as the
                // start-up reselect. The entry is found by an exact, case-sensitive path match.
                cmbDBHotSwap.SelectedIndex = -1;
                bInit = false;
                cmbDBHotSwap.SelectedIndex = settings.MRUDatabases.FindIndex(x => x.Path == settings.strDatabase);
            }
            else if (settings.strDatabase != "" && OpenDatabase(settings.strDatabase))
            {
                NotifyDBChangeStatus(false);
                FillResults(false);
            }
        }

        /// <summary>
        /// "Remove Database from List" of a right-clicked entry: the entry leaves the list, the
        /// file stays.
        /// </summary>
        private void RemoveCurrentDBFromList(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            string path = settings.strRightClickSelectedDatabase;
            // The right-clicked entry is matched while ignoring case, and only the first match is
            // removed.
            int index = settings.MRUDatabases.FindIndex(x => string.Compare(x.Path, path, StringComparison.OrdinalIgnoreCase) == 0);
            if (index < 0)
                return;
            settings.MRUDatabases.RemoveAt(index);
            // If the removed entry was the current database, its connection is closed and the
            // first remaining entry opens. Otherwise the list is refreshed and the current entry
            // selected again.
            if (string.Compare(path, settings.strDatabase, StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (dbc != null)
                    dbc.Close(0);
                OpenFirstMRUDatabase();
            }
            else
            {
                isRecallHotswapChanged = false;
                cmbDBHotSwap.Items.Refresh();
                cmbDBHotSwap.SelectedIndex = settings.MRUDatabases.FindIndex(x => x.Path == settings.strDatabase);
                isRecallHotswapChanged = true;
            }
            ShowInfoStripMessage("Removed from List!");
        }

        private void mnuRemovePlaybackRegions_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            // Playback is paused before the modal progress window opens in its "rm_playback" mode.
            _SoundPlayer.Pause();
            WindowRemoveDuplicatesProgress removePlaybackRegions = new WindowRemoveDuplicatesProgress("rm_playback");
            removePlaybackRegions.Owner = this;
            removePlaybackRegions.ShowDialog();
        }

        /// <summary>
        /// Deletes every sound and import of the current local database; groups are kept.
        /// </summary>
        private void mnuClearDatabaseRecords_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            _SoundPlayer.Pause();
            // The DELETE privilege check and the confirmation both have to pass before anything is
            // deleted.
            if (!ChkPrevileges("DELETE", dbc, true))
                return;
            if (ShowQuestion("\r\nDo you want to clear ALL records of the current Database?", settings.strDatabase) != TaskDialogResult.Yes)
                return;
            // An in-memory database addresses its tables with the "ATable." prefix.
            string prefix = dbc.IsMemoryDB() ? "ATable." : "";
            // The link rows go first, then the sounds, then the imports, so no link is left that
            // points to a deleted sound. Groups are not touched.
            dbc.ExecuteQuery("DELETE FROM " + prefix + "imports_sound", null);
            dbc.ExecuteQuery("DELETE FROM " + prefix + "sound", null);
            dbc.ExecuteQuery("DELETE FROM " + prefix + "imports", null);
            _SoundDataTable.Rows.Clear();
            _backSoundDataTable.Rows.Clear();
            ReadImports();
            FillResults(false, 0);
            ShowInfoStripMessage("Database Cleared!");
        }

        /// <summary>
        /// Drops the local entries of the database list whose file no longer exists.
        /// </summary>
        private void mnuCleanupBrokenDBLinks_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            // RemoveAll returns how many entries were dropped, and that count goes into the
            // message, as in "2 Missing Database(s) Removed!". Server entries are kept whatever
            // their path.
            int removed = settings.MRUDatabases.RemoveAll(x => !x.Name.StartsWith("(S)") && !File.Exists(x.Path));
            // If the current database was among the removed entries, the first remaining entry
            // opens. Otherwise the list is only refreshed.
            if (settings.MRUDatabases.All(x => x.Path != settings.strDatabase))
            {
                OpenFirstMRUDatabase();
            }
            else
            {
                isRecallHotswapChanged = false;
                cmbDBHotSwap.Items.Refresh();
                cmbDBHotSwap.SelectedIndex = settings.MRUDatabases.FindIndex(x => x.Path == settings.strDatabase);
                isRecallHotswapChanged = true;
            }
            ShowInfoStripMessage(removed + " Missing Database(s) Removed!");
        }

        /// <summary>
        /// Takes the current database out of the list (the file stays) and opens the first entry
        /// left.
        /// </summary>
        private void mnuRemoveCurrentDatabase_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            if (ShowQuestion("\r\nDo you want to remove the current Database from the list?", settings.strDatabase) != TaskDialogResult.Yes)
                return;
            // Every entry whose path matches the current database, ignoring case, is removed
            // before the connection closes.
            settings.MRUDatabases.RemoveAll(x => string.Compare(x.Path, settings.strDatabase, StringComparison.OrdinalIgnoreCase) == 0);
            if (dbc != null)
                dbc.Close(0);
            OpenFirstMRUDatabase();
        }

        /// <summary>
        /// With the backup option on, the current local database is copied to the Backups folder
        /// when the newest copy is nBackupDay days old or older.
        /// </summary>
        private void BackupDB()
        {
            try
            {
                string source = settings.strDatabase;
                // Empty paths, server databases and missing files are never backed up.
                if (string.IsNullOrEmpty(source) || source.StartsWith("(S)") || !File.Exists(source))
                    return;
                string backupFolder = Path.Combine(GetMyDocPath(), "Backups");
                Directory.CreateDirectory(backupFolder);
                string name = Path.GetFileNameWithoutExtension(source);
                // The newest copy is the latest write time among the files named like
                // "<name>_*.db". With no copies the date is DateTime.MinValue, so the elapsed time
                // is huge and a backup is made.
                DateTime newest = Directory.GetFiles(backupFolder, name + "_*.db")
                    .Select(f => File.GetLastWriteTime(f))
                    .DefaultIfEmpty(DateTime.MinValue)
                    .Max();
                // For example, with nBackupDay of 7, a newest copy 3 days old means no backup, and
                // one 8 days old means a new copy.
                if ((DateTime.Now - newest).TotalDays < settings.nBackupDay)
                    return;
                // The copy is named after the database plus "_" and today's date as yyyyMMdd, and
                // that name goes through CreateUniqueFilename. File.Copy with overwrite false
                // throws rather than replace an existing file, and the catch below logs it.
                string target = CreateUniqueFilename(Path.Combine(backupFolder, name + "_" + DateTime.Now.ToString("yyyyMMdd") + ".db"));
                File.Copy(source, target, false);
                Utils.LogWrite(LogEventType.Information, "BackupDB: " + target);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "BackupDB: " + ex.Message);
            }
        }

        /// <summary>
        /// F7: either exports the records' metadata to a CSV/TSV/TXT file or imports one
        /// (WindowTextFile, which refreshes the results and imports itself), or picks another
        /// database file and opens WindowImportDatabase, which adds its records to the current
        /// database as a new import.
        /// </summary>
        private void mnuImportExportDatabase_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            _SoundPlayer.Pause();
            TaskDialogResult choice = ShowQuestionCustom("\r\nImport / Export", "Export or import the records' metadata as a text file, or import another Database?", "Text File", "Database");
            // "Text File" answers Yes and opens WindowTextFile, and "Database" answers No. Any
            // other answer ends the method.
            if (choice == TaskDialogResult.Yes)
            {
                var window = new WindowTextFile();
                window.ShowDialog(this);
                return;
            }
            if (choice != TaskDialogResult.No)
                return;
            // The INSERT privilege is needed only for importing a database.
            if (!ChkPrevileges("INSERT", dbc, true))
                return;
            var dlg = new OpenFileDialog();
            dlg.Filter = "Database files (*.db)|*.db|All files (*.*)|*.*";
            dlg.Title = "Select the Database to Import";
            if (dlg.ShowDialog() != true)
                return;
            // The current database cannot be imported into itself. The paths are compared ignoring
            // case, and a match only beeps and shows a mark.
            if (string.Compare(dlg.FileName, settings.strDatabase, StringComparison.OrdinalIgnoreCase) == 0)
            {
                SetMark("This is the current Database!");
                SystemSounds.Beep.Play();
                return;
            }
            var importWindow = new WindowImportDatabase();
            importWindow.completeDBPath = dlg.FileName;
            importWindow.Owner = this;
            importWindow.ShowDialog();
        }

        /// <summary>
        /// "Upload Database to Server": the current local database goes to the connected server, only
        /// once the server key check has passed (as ConnectAndBindDB).
        /// </summary>
        private void mnuUploadCurrentDatabase_Click(object sender, RoutedEventArgs e)
        {
            HideAllMenus();
            _SoundPlayer.Pause();
            if (settings.strDatabase.StartsWith("(S)"))
            {
                ShowMessage(LogEventType.Information, "Upload Database", "The current Database is already a Server Database.", null);
                return;
            }
            // Without a key that equals CheckCSQLCode.ok, nothing happens and no message is shown.
            if (settings.isValidKey == (int)CheckCSQLCode.ok)
                UploadDatabase();
        }

        /// <summary>
        /// Removes the playback-region records of the current database (the records of a file
        /// after its first, [index] above 1) with their import links; the files then count as
        /// having no regions.
        /// </summary>
        public void RemovePlaybackRegion()
        {
            // ifnull makes a record with no [index] count as 1, so it is kept. CAST compares the
            // values as numbers. For example, a file stored with records at index 1, 2 and 3 keeps
            // 1 and loses 2 and 3.
            const string regions = "SELECT id FROM sound WHERE CAST(ifnull([index],1) AS INTEGER) > 1";
            // The link rows are deleted first, while the subquery can still find their sound rows.
            dbc.ExecuteQuery("DELETE FROM imports_sound WHERE idSound IN (" + regions + ")", null);
            int removed = dbc.ExecuteQuery("DELETE FROM sound WHERE id IN (" + regions + ")", null);
            // has_region is cleared on every remaining record.
            dbc.ExecuteQuery("UPDATE sound SET has_region=0", null);
            // The count comes from the sound delete, and a negative result shows no message.
            if (removed >= 0)
                ShowInfoStripMessage(removed + " Playback Regions Removed!");
        }

        #endregion

    }
}
