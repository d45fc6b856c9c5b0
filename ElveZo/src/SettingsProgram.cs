using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ElveZo
{
    /// <summary>
    /// A search of the side panel: the four search fields and the four search texts, each joined
    /// with tabs. Two searches with the same fields and texts have the same Key.
    /// </summary>
    public class storedSearchTermItem
    {
        public string Header = "";
        public string Date = "";
        public string Time = "";
        public string Fields = "";
        public string Values = "";
        public string resultedIds = "";

        public string Key
        {
            get { return Fields + "\n" + Values; }
        }
    }

    /// <summary>
    /// A file sent to Wwise. Objects are looked up by their display name, which is their Key.
    /// </summary>
    public class storedWwiseObjectItem
    {
        public string sSrcFile = "";
        public string sFilename = "";
        public string sFolder = "";
        public string sGUID = "";
        public string sChildGUID = "";
        public string sDisplayName = "";
        public string sProjectName = "";

        public string Key
        {
            get { return sDisplayName; }
        }
    }

    public class storedTransferedFile
    {
        public string sSrcFile = "";
        public string sDstFile = "";
        public string sName = "";
        public string sRgn = "";

        public string Key
        {
            get { return sSrcFile + "\n" + sDstFile + "\n" + sRgn; }
        }
    }

    /// <summary>
    /// A played file (folder and file name), or a transfer folder alone (sFilename empty). The Key
    /// is the full path, with no separator after a web folder.
    /// </summary>
    public class storedHistoryItem
    {
        public string sFolder = "";
        public string sFilename = "";

        public string Key
        {
            get
            {
                if (string.IsNullOrEmpty(sFilename))
                    return sFolder;
                if (sFolder.StartsWith("http"))
                    return sFolder + sFilename;
                return sFolder + @"\" + sFilename;
            }
        }
    }

    /// <summary>
    /// A text typed in one of the four search boxes, offered again by the autocomplete.
    /// </summary>
    public class storedSearchValue
    {
        public string SearchTerms = "";
    }

    /// <summary>
    /// A dictionary that enumerates its entries newest first. Add puts the new entry first and
    /// drops the oldest entries beyond MaximumCapacity (0 = no limit); TryGetValue2 moves a found
    /// entry to the front. Removing and adding a key again therefore makes it the newest.
    /// </summary>
    public class MruDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public MruDictionary(int maximumCapacity)
        {
            MaximumCapacity = maximumCapacity;
        }

        public int MaximumCapacity { get; set; }

        public new void Add(TKey key, TValue value)
        {
            List<KeyValuePair<TKey, TValue>> older = this.ToList();
            base.Clear();
            base.Add(key, value);
            foreach (KeyValuePair<TKey, TValue> item in older)
            {
                if (MaximumCapacity > 0 && Count >= MaximumCapacity)
                    break;
                if (!Comparer.Equals(item.Key, key))
                    base.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Like TryGetValue, but a found entry becomes the newest.
        /// </summary>
        public bool TryGetValue2(TKey key, out TValue value)
        {
            if (!TryGetValue(key, out value))
                return false;
            Add(key, value);
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            return ((ICollection<KeyValuePair<TKey, TValue>>)this).Remove(item);
        }

        /// <summary>
        /// Appends an entry after the existing ones (reading a saved list, newest first).
        /// </summary>
        internal void AddOldest(TKey key, TValue value)
        {
            if (ContainsKey(key) || (MaximumCapacity > 0 && Count >= MaximumCapacity))
                return;
            base.Add(key, value);
        }
    }

    /// <summary>
    /// The user's preferences, kept in "&lt;Documents&gt;\ElveZo 5.x\Preferences.config" as the
    /// appSettings entries "ElveZo.&lt;name&gt;" (read and written through SetReader, like the VST
    /// preset files of SettingsVST). A missing file or key gives the default value. Lists are
    /// stored as "ElveZo.&lt;list&gt;.Count" and one key per entry and field,
    /// "ElveZo.&lt;list&gt;.01.&lt;field&gt;"; grid layouts as SettingsDataGridColumn text.
    /// </summary>
    public partial class SettingsProgram : INotifyPropertyChanged
    {
        private const string KeyPrefix = "ElveZo.";

        /// <summary>
        /// The columns of a library's sound table, in their database order.
        /// </summary>
        public static readonly string[] SoundColumns =
        {
            "id", "path", "filename", "description", "start", "length", "hide_me", "bit_depth", "channels", "date_added",
            "sample_rate", "type", "cd_title", "artist", "coding_history", "original_date", "originator_ref", "originator",
            "timecode", "subcategory", "category", "index", "comments", "episode", "frame_rate", "group", "library",
            "location", "project_name", "rating", "tape", "scene", "sync_point", "take", "track_title", "composer",
            "designer", "publisher", "folder", "genre", "keywords", "copyright", "recordist", "manufacturer", "notes",
            "microphone", "has_region", "directory", "origination_time", "unique_id", "bpm", "mood", "short_id",
            "cue_number", "style", "is_edited"
        };

        // Result columns shown until the user changes them.
        private static readonly string[] defaultVisibleColumns =
        {
            "filename", "description", "length", "channels", "sample_rate", "bit_depth", "category", "subcategory",
            "library", "keywords", "rating", "group"
        };

        // Columns the details panel and the rename rules may change.
        private static readonly string[] defaultEditableFields =
        {
            "filename", "description", "category", "subcategory", "cd_title", "artist", "comments", "episode", "library",
            "location", "project_name", "rating", "tape", "scene", "take", "track_title", "composer", "designer",
            "publisher", "genre", "keywords", "copyright", "recordist", "manufacturer", "notes", "microphone",
            "original_date", "originator", "originator_ref", "timecode", "bpm", "mood", "short_id", "cue_number", "style"
        };

        private static readonly string[] defaultColors =
        {
            "#FFE57373", "#FFFFB74D", "#FFFFF176", "#FF81C784", "#FF4DB6AC", "#FF64B5F6", "#FF9575CD", "#FFF06292",
            "#FFA1887F", "#FF90A4AE", "#FFD4E157", "#FF4DD0E1", "#FFFF8A65", "#FFBA68C8", "#FFAED581", "#FF7986CB"
        };

        /// <summary>
        /// The Preferences.config this object reads and writes.
        /// </summary>
        public string sPath;

        public event PropertyChangedEventHandler PropertyChanged;

        #region preferences

        public int MRU_DB_COUNT = 10;
        public Dictionary<string, string> baseURLs = new Dictionary<string, string>();
        public Dictionary<string, SettingsDataGridColumn> resultColumns = new Dictionary<string, SettingsDataGridColumn>();
        public Dictionary<string, SettingsDataGridColumn> browserColumns = new Dictionary<string, SettingsDataGridColumn>();
        public List<string> VSTPlugins = new List<string>();
        public List<string> VSTPaths = new List<string>();
        public List<string> VSTBlackList = new List<string>();
        public MruDictionary<string, storedSearchTermItem> RecentSearches;
        public MruDictionary<string, storedSearchTermItem> FaveSearches;
        public MruDictionary<string, storedHistoryItem> HistoryItems;
        public MruDictionary<string, storedHistoryItem> RecentXferPaths;
        public MruDictionary<string, storedTransferedFile> RecentTransferedFiles;
        public MruDictionary<string, storedWwiseObjectItem> WwiseObjectItems;
        public List<storedSearchValue> Search1Values = new List<storedSearchValue>();
        public List<storedSearchValue> Search2Values = new List<storedSearchValue>();
        public List<storedSearchValue> Search3Values = new List<storedSearchValue>();
        public List<storedSearchValue> Search4Values = new List<storedSearchValue>();
        public string[] sSubstPathsFrom = { "", "", "", "" };
        public string[] sSubstPathsTo = { "", "", "", "" };
        public List<string> editableFields = new List<string>(defaultEditableFields);

        /// <summary>
        /// Every field the details panel can show.
        /// </summary>
        public IEnumerable<string> detailsFieldsString
        {
            get { return SoundColumns.Where(x => x != "id" && x != "hide_me" && x != "has_region" && x != "is_edited"); }
        }

        public string strDatabase = "";
        public string strTransferPath = "";
        public string sBrowserDrive = "mydocuments";
        public string strUserEmail = "";
        public string strServerIP = "";
        public string strServerUser = "";
        public string strServerPass = "";
        public string strPassword = "";
        public string strCurRecentPlace = "";
        public string strCPMDefaultPath = "";
        public string strWaveEditor1 = "";
        public string strWaveEditor2 = "";
        public string strSearch1Field = "";
        public string strSearch2Field = "";
        public string strSearch3Field = "";
        public string strSearch4Field = "";
        public string strRightClickSelectedDatabase = "";
        public string strCmbUCS = "";
        public string strAudioDevice = "";
        public string cmbBrowserFavs = "";
        public string CheckDate = DateTime.MinValue.ToString();
        public string LastLicensePath = "";
        public string ImportRecentPath = "";
        public string ExportFieldsSelected = "all";
        public string ExportFormatSelected = "";
        public string ExportRecordsSelected = "";
        public string ExportSeperatorSelected = "";
        public string ImportDestinationSelected = "";
        public string DriveMapFindText = "";
        public string DriveMapRelpaceText = "";
        public string substSerial = "";
        public string substDrive = "";
        public string detailsFieldsViewType = "all";
        public string detailsUserDefinedFields = "";
        public string defaultDetailsFieldsForUserDefined = "filename,description,category,subcategory,library,keywords,length,channels,sample_rate,bit_depth";
        public string RenamePre = "";
        public string RenamePost = "";
        public string RenameReplace = "";
        public string RenameWith = "";
        public string severKey = "";
        public string AppName = "";
        public string USER_ID = "";
        public string disabledIDs = "";
        public string disabledUserIDs = "";
        public string foldersToShow_LIB = "";
        public string fileNamesToShow_LIB = "";
        public string VSTLastScanned = "";

        public bool bThesaurus = false;
        public bool autocomplete = true;
        public bool IsEditiXMLEnable = true;
        public bool IsEditBEXTEnable = true;
        public bool IsEditID3Enable = true;
        public bool IsEditLISTEnable = true;
        public bool IsImportBEXTEnable = true;
        public bool IsImportID3Enable = true;
        public bool IsImportiXMLEnable = true;
        public bool IsImportiXMLAltEnable = false;
        public bool IsImportLISTEnable = true;
        public bool IsImportNMIXEnable = true;
        public bool IsImportSNDMEnable = true;
        public bool IsImportUCSEnable = false;
        public bool IsTransferAXMLEnable = true;
        public bool IsTransferBEXTEnable = true;
        public bool IsTransferCUEEnable = true;
        public bool IsTransferFMTChannelOrderEnable = true;
        public bool IsTransferID3Enable = true;
        public bool IsTransferiXMLEnable = true;
        public bool IsTransferLISTEnable = true;
        public bool isKeepMeSignedIn = false;
        public bool IsSubscribedToMailjet = false;
        public bool IsEnableFullTextSearch = true;
        public bool IsEnableMasterDBSearch = false;
        public bool isAdvancedSearchMode = false;
        public bool hideRecordsWithIndexGt1 = false;
        public bool bDriveMapping = false;
        public bool ShowExtraSplitChannels = false;
        public bool isInternalDisabled = false;
        public bool LongPathsEnabled = false;
        public bool IgnoreInjectorPlaybackRegions = true;
        public bool IsDisableInMemoryDB = true;
        public bool IsIncludeMandatoryColumnForExport = true;
        public bool IsBurnIntoMetadaForUCS = false;
        public bool IsAddTagOnFrontOfFilenameForUCS = false;
        public bool removeDuplicates = false;
        public bool decapDescriptions = false;
        public bool isVSTEnabled = true;
        public bool isBBCAdded = false;
        public bool IsKillOnscreenKeyboard = false;
        public bool IsDetailsAutoCompleteOn = true;
        public bool NoShowRFWPInfo = false;
        public bool expLeftExpanded = true;
        public bool expRightExpanded = true;
        public bool treeFavoriteSearchesExpanded = false;
        public bool treeGroupExpanded = false;
        public bool treeHistoryExpanded = false;
        public bool treeImportsExpanded = false;
        public bool treeLibraryExpanded = false;
        public bool treePathsExpanded = false;
        public bool treeRecentSearchesExpanded = false;
        public bool treeWwiseExpanded = false;
        public bool treeXfersExpanded = false;

        public int iMaxRecords = 10000;
        public int isValidKey = -1;
        public int firstRun = 1;
        public int useDriveId = 0;
        public int EnableServerDB = 0;
        public int EnableBackupDB = 0;
        public int nBackupDay = 3;
        public int bExpandRowsDynamically = 0;
        public int bShowHeaderGroup = 0;
        public int IsHiddenCreatorWindow = -1;
        public int selectedSnapshot = 0;
        public int nServerNameIdx = 0;
        public int nFontSizeIndex = 0;
        public int nFontNameIndex = 0;
        public int cboSearch2_selectedIndex = 0;
        public int PitchSliderMode = 0;
        public int iPeekTreeMaxFaves = 100;
        public int iPeekTreeMaxHistory = 50;
        public int iPeekTreeMaxRecentSearches = 50;
        public int iPeekTreeMaxRecentTransferedFiles = 50;
        public int iPeekTreeMaxRecentXferPaths = 20;
        public int RecentSearchIndex = 0;
        public int LeftSidebarSize = 250;
        public int gridSplitterRightSideBar = 300;

        public double layoutColumn1Width = 0;
        public double layoutColumn2Width = 300;
        public double layoutRow1Height = 0;
        public double layoutRow2Height = 0;
        public double layoutRow3Height = 0;
        public double spliterWidth = 250;
        public double VolumeSlider = 0.8;

        // The group colours are bound by WindowGroupColors, so they are properties that notify.
        private readonly string[] groupColors = (string[])defaultColors.Clone();

        public string groupColor1 { get { return groupColors[0]; } set { SetColor(0, value); } }
        public string groupColor2 { get { return groupColors[1]; } set { SetColor(1, value); } }
        public string groupColor3 { get { return groupColors[2]; } set { SetColor(2, value); } }
        public string groupColor4 { get { return groupColors[3]; } set { SetColor(3, value); } }
        public string groupColor5 { get { return groupColors[4]; } set { SetColor(4, value); } }
        public string groupColor6 { get { return groupColors[5]; } set { SetColor(5, value); } }
        public string groupColor7 { get { return groupColors[6]; } set { SetColor(6, value); } }
        public string groupColor8 { get { return groupColors[7]; } set { SetColor(7, value); } }
        public string groupColor9 { get { return groupColors[8]; } set { SetColor(8, value); } }
        public string groupColor10 { get { return groupColors[9]; } set { SetColor(9, value); } }
        public string groupColor11 { get { return groupColors[10]; } set { SetColor(10, value); } }
        public string groupColor12 { get { return groupColors[11]; } set { SetColor(11, value); } }
        public string groupColor13 { get { return groupColors[12]; } set { SetColor(12, value); } }
        public string groupColor14 { get { return groupColors[13]; } set { SetColor(13, value); } }
        public string groupColor15 { get { return groupColors[14]; } set { SetColor(14, value); } }
        public string groupColor16 { get { return groupColors[15]; } set { SetColor(15, value); } }

        #endregion

        public SettingsProgram() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElveZo 5.x", "Preferences.config"))
        {
        }

        /// <summary>
        /// Loads the preferences of the given file; a missing file gives the defaults.
        /// </summary>
        public SettingsProgram(string path)
        {
            sPath = path;
            foreach (string column in SoundColumns)
            {
                SettingsDataGridColumn c = new SettingsDataGridColumn();
                c.Visilibity = defaultVisibleColumns.Contains(column);
                resultColumns[column] = c;
            }
            CreateTreeLists();
            if (!File.Exists(sPath))
            {
                Utils.LogWrite(LogEventType.Information, "SettingsProgram: no " + sPath + ", defaults used");
                return;
            }
            SetReader cfg = new SetReader();
            cfg.loadFromConfig(sPath);
            ReadScalars(cfg);
            ReadLists(cfg);
            ReadTreeNodes(cfg);
        }

        #region group colours

        private void SetColor(int index, string value)
        {
            if (groupColors[index] == value)
                return;
            groupColors[index] = value;
            OnPropertyChanged("groupColor" + (index + 1));
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        public void SetDefaultColors1To8()
        {
            for (int i = 0; i < 8; i++)
                SetColor(i, defaultColors[i]);
        }

        public void SetDefaultColors9To16()
        {
            for (int i = 8; i < 16; i++)
                SetColor(i, defaultColors[i]);
        }

        #endregion

        #region saving

        /// <summary>
        /// Saves every preference, the side-panel lists and the layouts of the result and browser
        /// grids. The details grid has no saved layout.
        /// </summary>
        public void SaveSettings(Xceed.Wpf.DataGrid.DataGridControl results, System.Windows.Controls.DataGrid details, System.Windows.Controls.DataGrid browser)
        {
            if (results != null)
            {
                foreach (Xceed.Wpf.DataGrid.ColumnBase column in results.Columns)
                {
                    string key = Convert.ToString(column.FieldName ?? column.Title).ToLower().Replace("[", "").Replace("]", "").Replace(" ", "_");
                    SettingsDataGridColumn c;
                    if (!resultColumns.TryGetValue(key, out c))
                        continue;
                    c.Visilibity = column.Visible;
                    c.DisplayWidth = column.ActualWidth;
                    c.DisplayOrder = column.VisiblePosition;
                    c.SortDir = column.SortDirection;
                }
            }
            if (browser != null)
            {
                foreach (System.Windows.Controls.DataGridColumn column in browser.Columns)
                {
                    if (column.Header == null)
                        continue;
                    string key = column.Header.ToString().Replace("[", "").Replace("]", "");
                    SettingsDataGridColumn c;
                    if (!browserColumns.TryGetValue(key, out c))
                        browserColumns[key] = c = new SettingsDataGridColumn();
                    c.Visilibity = column.Visibility == System.Windows.Visibility.Visible;
                    c.DisplayWidth = column.ActualWidth;
                    c.DisplayOrder = column.DisplayIndex;
                }
            }
            Save(cfg =>
            {
                WriteScalars(cfg);
                WriteLists(cfg);
                WriteColumns(cfg, "resultColumns", resultColumns);
                WriteColumns(cfg, "browserColumns", browserColumns);
                WriteTreeNodes(cfg);
            });
        }

        /// <summary>
        /// Saves the preferences and the database list, without grid layouts and side-panel lists.
        /// </summary>
        public void SaveWindowSettings()
        {
            Save(cfg =>
            {
                WriteScalars(cfg);
                WriteLists(cfg);
            });
        }

        /// <summary>
        /// Saves the result of the server key check.
        /// </summary>
        public void SaveSettingsForConnect()
        {
            Save(cfg =>
            {
                Write(cfg, "CheckDate", CheckDate);
                Write(cfg, "severKey", severKey);
                Write(cfg, "isValidKey", isValidKey);
            });
        }

        /// <summary>
        /// Saves the side-panel lists (searches, history, transfers, Wwise objects) and which
        /// branches are open.
        /// </summary>
        public void SaveTreeNodes()
        {
            Save(WriteTreeNodes);
        }

        public void SaveDetailsPanelCheckedList()
        {
            Save(cfg =>
            {
                Write(cfg, "detailsFieldsViewType", detailsFieldsViewType);
                Write(cfg, "detailsUserDefinedFields", detailsUserDefinedFields);
            });
        }

        /// <summary>
        /// Reads again from the file which side-panel branches are open.
        /// </summary>
        public void ReadSettingsPeekTreeExpanded()
        {
            if (!File.Exists(sPath))
                return;
            SetReader cfg = new SetReader();
            cfg.loadFromConfig(sPath);
            ReadTreeExpanded(cfg);
        }

        private void Save(Action<SetReader> write)
        {
            try
            {
                SetReader cfg = OpenConfigForWriting(sPath);
                write(cfg);
                cfg.saveToConfig();
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "SettingsProgram save: " + e.Message);
            }
        }

        /// <summary>
        /// Loads an appSettings file for writing, creating it (and its folder) first when it does
        /// not exist, with one entry.
        /// </summary>
        internal static SetReader OpenConfigForWriting(string path)
        {
            if (!File.Exists(path))
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<configuration>\r\n  <appSettings>\r\n    <add key=\"ElveZo.Created\" value=\"" +
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\" />\r\n  </appSettings>\r\n</configuration>\r\n");
            }
            SetReader cfg = new SetReader();
            cfg.loadFromConfig(path);
            return cfg;
        }

        #endregion

        #region values

        private static string Read(SetReader cfg, string name, string defaultValue)
        {
            string value = cfg.GetValue(KeyPrefix + name);
            return value == string.Empty ? defaultValue : value;
        }

        private static bool Read(SetReader cfg, string name, bool defaultValue)
        {
            bool b;
            return bool.TryParse(cfg.GetValue(KeyPrefix + name), out b) ? b : defaultValue;
        }

        private static int Read(SetReader cfg, string name, int defaultValue)
        {
            int i;
            return int.TryParse(cfg.GetValue(KeyPrefix + name), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
        }

        private static double Read(SetReader cfg, string name, double defaultValue)
        {
            double d;
            return double.TryParse(cfg.GetValue(KeyPrefix + name), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : defaultValue;
        }

        private static void Write(SetReader cfg, string name, string value)
        {
            cfg.UpdateKey(KeyPrefix + name, value ?? "");
        }

        private static void Write(SetReader cfg, string name, bool value)
        {
            cfg.UpdateKey(KeyPrefix + name, value.ToString());
        }

        private static void Write(SetReader cfg, string name, int value)
        {
            cfg.UpdateKey(KeyPrefix + name, value.ToString(CultureInfo.InvariantCulture));
        }

        private static void Write(SetReader cfg, string name, double value)
        {
            cfg.UpdateKey(KeyPrefix + name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads or writes every single-valued preference: one call site per preference, so
        /// reading and writing use the same key and default.
        /// </summary>
        private void VisitScalars(SetReader cfg, bool write)
        {
            Func<string, string, string> s = (n, v) => { if (write) Write(cfg, n, v); return write ? v : Read(cfg, n, v); };
            Func<string, bool, bool> b = (n, v) => { if (write) Write(cfg, n, v); return write ? v : Read(cfg, n, v); };
            Func<string, int, int> i = (n, v) => { if (write) Write(cfg, n, v); return write ? v : Read(cfg, n, v); };
            Func<string, double, double> d = (n, v) => { if (write) Write(cfg, n, v); return write ? v : Read(cfg, n, v); };

            strDatabase = s("strDatabase", strDatabase);
            strTransferPath = s("strTransferPath", strTransferPath);
            sBrowserDrive = s("sBrowserDrive", sBrowserDrive);
            strUserEmail = s("strUserEmail", strUserEmail);
            strServerIP = s("strServerIP", strServerIP);
            strServerUser = s("strServerUser", strServerUser);
            strServerPass = s("strServerPass", strServerPass);
            strPassword = s("strPassword", strPassword);
            strCurRecentPlace = s("strCurRecentPlace", strCurRecentPlace);
            strCPMDefaultPath = s("strCPMDefaultPath", strCPMDefaultPath);
            strWaveEditor1 = s("strWaveEditor1", strWaveEditor1);
            strWaveEditor2 = s("strWaveEditor2", strWaveEditor2);
            strSearch1Field = s("strSearch1Field", strSearch1Field);
            strSearch2Field = s("strSearch2Field", strSearch2Field);
            strSearch3Field = s("strSearch3Field", strSearch3Field);
            strSearch4Field = s("strSearch4Field", strSearch4Field);
            strRightClickSelectedDatabase = s("strRightClickSelectedDatabase", strRightClickSelectedDatabase);
            strCmbUCS = s("strCmbUCS", strCmbUCS);
            strAudioDevice = s("strAudioDevice", strAudioDevice);
            cmbBrowserFavs = s("cmbBrowserFavs", cmbBrowserFavs);
            CheckDate = s("CheckDate", CheckDate);
            LastLicensePath = s("LastLicensePath", LastLicensePath);
            ImportRecentPath = s("ImportRecentPath", ImportRecentPath);
            ExportFieldsSelected = s("ExportFieldsSelected", ExportFieldsSelected);
            ExportFormatSelected = s("ExportFormatSelected", ExportFormatSelected);
            ExportRecordsSelected = s("ExportRecordsSelected", ExportRecordsSelected);
            ExportSeperatorSelected = s("ExportSeperatorSelected", ExportSeperatorSelected);
            ImportDestinationSelected = s("ImportDestinationSelected", ImportDestinationSelected);
            DriveMapFindText = s("DriveMapFindText", DriveMapFindText);
            DriveMapRelpaceText = s("DriveMapRelpaceText", DriveMapRelpaceText);
            substSerial = s("substSerial", substSerial);
            substDrive = s("substDrive", substDrive);
            detailsFieldsViewType = s("detailsFieldsViewType", detailsFieldsViewType);
            detailsUserDefinedFields = s("detailsUserDefinedFields", detailsUserDefinedFields);
            RenamePre = s("RenamePre", RenamePre);
            RenamePost = s("RenamePost", RenamePost);
            RenameReplace = s("RenameReplace", RenameReplace);
            RenameWith = s("RenameWith", RenameWith);
            severKey = s("severKey", severKey);
            AppName = s("AppName", AppName);
            USER_ID = s("USER_ID", USER_ID);
            disabledIDs = s("disabledIDs", disabledIDs);
            disabledUserIDs = s("disabledUserIDs", disabledUserIDs);
            foldersToShow_LIB = s("foldersToShow_LIB", foldersToShow_LIB);
            fileNamesToShow_LIB = s("fileNamesToShow_LIB", fileNamesToShow_LIB);
            VSTLastScanned = s("VSTLastScanned", VSTLastScanned);
            for (int n = 0; n < 4; n++)
            {
                sSubstPathsFrom[n] = s("sSubstPathsFrom" + (n + 1), sSubstPathsFrom[n]);
                sSubstPathsTo[n] = s("sSubstPathsTo" + (n + 1), sSubstPathsTo[n]);
            }
            for (int n = 0; n < 16; n++)
                SetColor(n, s("groupColor" + (n + 1), groupColors[n]));

            bThesaurus = b("bThesaurus", bThesaurus);
            autocomplete = b("autocomplete", autocomplete);
            IsEditiXMLEnable = b("IsEditiXMLEnable", IsEditiXMLEnable);
            IsEditBEXTEnable = b("IsEditBEXTEnable", IsEditBEXTEnable);
            IsEditID3Enable = b("IsEditID3Enable", IsEditID3Enable);
            IsEditLISTEnable = b("IsEditLISTEnable", IsEditLISTEnable);
            IsImportBEXTEnable = b("IsImportBEXTEnable", IsImportBEXTEnable);
            IsImportID3Enable = b("IsImportID3Enable", IsImportID3Enable);
            IsImportiXMLEnable = b("IsImportiXMLEnable", IsImportiXMLEnable);
            IsImportiXMLAltEnable = b("IsImportiXMLAltEnable", IsImportiXMLAltEnable);
            IsImportLISTEnable = b("IsImportLISTEnable", IsImportLISTEnable);
            IsImportNMIXEnable = b("IsImportNMIXEnable", IsImportNMIXEnable);
            IsImportSNDMEnable = b("IsImportSNDMEnable", IsImportSNDMEnable);
            IsImportUCSEnable = b("IsImportUCSEnable", IsImportUCSEnable);
            IsTransferAXMLEnable = b("IsTransferAXMLEnable", IsTransferAXMLEnable);
            IsTransferBEXTEnable = b("IsTransferBEXTEnable", IsTransferBEXTEnable);
            IsTransferCUEEnable = b("IsTransferCUEEnable", IsTransferCUEEnable);
            IsTransferFMTChannelOrderEnable = b("IsTransferFMTChannelOrderEnable", IsTransferFMTChannelOrderEnable);
            IsTransferID3Enable = b("IsTransferID3Enable", IsTransferID3Enable);
            IsTransferiXMLEnable = b("IsTransferiXMLEnable", IsTransferiXMLEnable);
            IsTransferLISTEnable = b("IsTransferLISTEnable", IsTransferLISTEnable);
            isKeepMeSignedIn = b("isKeepMeSignedIn", isKeepMeSignedIn);
            IsSubscribedToMailjet = b("IsSubscribedToMailjet", IsSubscribedToMailjet);
            IsEnableFullTextSearch = b("IsEnableFullTextSearch", IsEnableFullTextSearch);
            IsEnableMasterDBSearch = b("IsEnableMasterDBSearch", IsEnableMasterDBSearch);
            isAdvancedSearchMode = b("isAdvancedSearchMode", isAdvancedSearchMode);
            hideRecordsWithIndexGt1 = b("hideRecordsWithIndexGt1", hideRecordsWithIndexGt1);
            bDriveMapping = b("bDriveMapping", bDriveMapping);
            ShowExtraSplitChannels = b("ShowExtraSplitChannels", ShowExtraSplitChannels);
            isInternalDisabled = b("isInternalDisabled", isInternalDisabled);
            LongPathsEnabled = b("LongPathsEnabled", LongPathsEnabled);
            IgnoreInjectorPlaybackRegions = b("IgnoreInjectorPlaybackRegions", IgnoreInjectorPlaybackRegions);
            IsDisableInMemoryDB = b("IsDisableInMemoryDB", IsDisableInMemoryDB);
            IsIncludeMandatoryColumnForExport = b("IsIncludeMandatoryColumnForExport", IsIncludeMandatoryColumnForExport);
            IsBurnIntoMetadaForUCS = b("IsBurnIntoMetadaForUCS", IsBurnIntoMetadaForUCS);
            IsAddTagOnFrontOfFilenameForUCS = b("IsAddTagOnFrontOfFilenameForUCS", IsAddTagOnFrontOfFilenameForUCS);
            removeDuplicates = b("removeDuplicates", removeDuplicates);
            decapDescriptions = b("decapDescriptions", decapDescriptions);
            isVSTEnabled = b("isVSTEnabled", isVSTEnabled);
            isBBCAdded = b("isBBCAdded", isBBCAdded);
            IsKillOnscreenKeyboard = b("IsKillOnscreenKeyboard", IsKillOnscreenKeyboard);
            IsDetailsAutoCompleteOn = b("IsDetailsAutoCompleteOn", IsDetailsAutoCompleteOn);
            NoShowRFWPInfo = b("NoShowRFWPInfo", NoShowRFWPInfo);
            expLeftExpanded = b("expLeftExpanded", expLeftExpanded);
            expRightExpanded = b("expRightExpanded", expRightExpanded);

            iMaxRecords = i("iMaxRecords", iMaxRecords);
            isValidKey = i("isValidKey", isValidKey);
            // The first run ends with the first save; this session keeps its value.
            if (write)
                Write(cfg, "firstRun", 0);
            else
                firstRun = Read(cfg, "firstRun", firstRun);
            useDriveId = i("useDriveId", useDriveId);
            EnableServerDB = i("EnableServerDB", EnableServerDB);
            EnableBackupDB = i("EnableBackupDB", EnableBackupDB);
            nBackupDay = i("nBackupDay", nBackupDay);
            bExpandRowsDynamically = i("bExpandRowsDynamically", bExpandRowsDynamically);
            bShowHeaderGroup = i("bShowHeaderGroup", bShowHeaderGroup);
            IsHiddenCreatorWindow = i("IsHiddenCreatorWindow", IsHiddenCreatorWindow);
            selectedSnapshot = i("selectedSnapshot", selectedSnapshot);
            nServerNameIdx = i("nServerNameIdx", nServerNameIdx);
            nFontSizeIndex = i("nFontSizeIndex", nFontSizeIndex);
            nFontNameIndex = i("nFontNameIndex", nFontNameIndex);
            cboSearch2_selectedIndex = i("cboSearch2_selectedIndex", cboSearch2_selectedIndex);
            PitchSliderMode = i("PitchSliderMode", PitchSliderMode);
            iPeekTreeMaxFaves = i("iPeekTreeMaxFaves", iPeekTreeMaxFaves);
            iPeekTreeMaxHistory = i("iPeekTreeMaxHistory", iPeekTreeMaxHistory);
            iPeekTreeMaxRecentSearches = i("iPeekTreeMaxRecentSearches", iPeekTreeMaxRecentSearches);
            iPeekTreeMaxRecentTransferedFiles = i("iPeekTreeMaxRecentTransferedFiles", iPeekTreeMaxRecentTransferedFiles);
            iPeekTreeMaxRecentXferPaths = i("iPeekTreeMaxRecentXferPaths", iPeekTreeMaxRecentXferPaths);
            LeftSidebarSize = i("LeftSidebarSize", LeftSidebarSize);
            gridSplitterRightSideBar = i("gridSplitterRightSideBar", gridSplitterRightSideBar);
            MRU_DB_COUNT = i("MRU_DB_COUNT", MRU_DB_COUNT);

            layoutColumn1Width = d("layoutColumn1Width", layoutColumn1Width);
            layoutColumn2Width = d("layoutColumn2Width", layoutColumn2Width);
            layoutRow1Height = d("layoutRow1Height", layoutRow1Height);
            layoutRow2Height = d("layoutRow2Height", layoutRow2Height);
            layoutRow3Height = d("layoutRow3Height", layoutRow3Height);
            spliterWidth = d("spliterWidth", spliterWidth);
            VolumeSlider = d("VolumeSlider", VolumeSlider);
        }

        private void ReadScalars(SetReader cfg)
        {
            VisitScalars(cfg, false);
        }

        private void WriteScalars(SetReader cfg)
        {
            VisitScalars(cfg, true);
        }

        private void ReadTreeExpanded(SetReader cfg)
        {
            treeFavoriteSearchesExpanded = Read(cfg, "treeFavoriteSearchesExpanded", treeFavoriteSearchesExpanded);
            treeGroupExpanded = Read(cfg, "treeGroupExpanded", treeGroupExpanded);
            treeHistoryExpanded = Read(cfg, "treeHistoryExpanded", treeHistoryExpanded);
            treeImportsExpanded = Read(cfg, "treeImportsExpanded", treeImportsExpanded);
            treeLibraryExpanded = Read(cfg, "treeLibraryExpanded", treeLibraryExpanded);
            treePathsExpanded = Read(cfg, "treePathsExpanded", treePathsExpanded);
            treeRecentSearchesExpanded = Read(cfg, "treeRecentSearchesExpanded", treeRecentSearchesExpanded);
            treeWwiseExpanded = Read(cfg, "treeWwiseExpanded", treeWwiseExpanded);
            treeXfersExpanded = Read(cfg, "treeXfersExpanded", treeXfersExpanded);
        }

        private void WriteTreeExpanded(SetReader cfg)
        {
            Write(cfg, "treeFavoriteSearchesExpanded", treeFavoriteSearchesExpanded);
            Write(cfg, "treeGroupExpanded", treeGroupExpanded);
            Write(cfg, "treeHistoryExpanded", treeHistoryExpanded);
            Write(cfg, "treeImportsExpanded", treeImportsExpanded);
            Write(cfg, "treeLibraryExpanded", treeLibraryExpanded);
            Write(cfg, "treePathsExpanded", treePathsExpanded);
            Write(cfg, "treeRecentSearchesExpanded", treeRecentSearchesExpanded);
            Write(cfg, "treeWwiseExpanded", treeWwiseExpanded);
            Write(cfg, "treeXfersExpanded", treeXfersExpanded);
        }

        #endregion

        #region lists

        private static List<string[]> ReadRecords(SetReader cfg, string list, string[] fields)
        {
            List<string[]> records = new List<string[]>();
            int count = Read(cfg, list + ".Count", 0);
            for (int n = 1; n <= count; n++)
            {
                string[] record = new string[fields.Length];
                for (int f = 0; f < fields.Length; f++)
                    record[f] = Read(cfg, string.Format("{0}.{1:d2}.{2}", list, n, fields[f]), "");
                records.Add(record);
            }
            return records;
        }

        private static void WriteRecords(SetReader cfg, string list, string[] fields, IEnumerable<string[]> records)
        {
            int n = 0;
            foreach (string[] record in records)
            {
                n++;
                for (int f = 0; f < fields.Length; f++)
                    Write(cfg, string.Format("{0}.{1:d2}.{2}", list, n, fields[f]), record[f]);
            }
            Write(cfg, list + ".Count", n);
        }

        private static readonly string[] valueField = { "Value" };
        private static readonly string[] urlFields = { "Name", "Url" };
        private static readonly string[] searchFields = { "Header", "Date", "Time", "Fields", "Values", "resultedIds" };
        private static readonly string[] historyFields = { "sFolder", "sFilename" };
        private static readonly string[] transferFields = { "sSrcFile", "sDstFile", "sName", "sRgn" };
        private static readonly string[] wwiseFields = { "sSrcFile", "sFilename", "sFolder", "sGUID", "sChildGUID", "sDisplayName", "sProjectName" };

        private void ReadLists(SetReader cfg)
        {
            ReadDatabases(cfg);
            foreach (string[] r in ReadRecords(cfg, "baseURLs", urlFields))
                baseURLs[r[0]] = r[1];
            VSTPlugins = ReadRecords(cfg, "VSTPlugins", valueField).Select(r => r[0]).ToList();
            VSTPaths = ReadRecords(cfg, "VSTPaths", valueField).Select(r => r[0]).ToList();
            VSTBlackList = ReadRecords(cfg, "VSTBlackList", valueField).Select(r => r[0]).ToList();
            Search1Values = ReadSearchValues(cfg, "Search1Values");
            Search2Values = ReadSearchValues(cfg, "Search2Values");
            Search3Values = ReadSearchValues(cfg, "Search3Values");
            Search4Values = ReadSearchValues(cfg, "Search4Values");
            ReadColumns(cfg, "resultColumns", resultColumns);
            ReadColumns(cfg, "browserColumns", browserColumns);
        }

        private void WriteLists(SetReader cfg)
        {
            WriteDatabases(cfg);
            WriteRecords(cfg, "baseURLs", urlFields, baseURLs.Select(x => new[] { x.Key, x.Value }));
            WriteRecords(cfg, "VSTPlugins", valueField, VSTPlugins.Select(x => new[] { x }));
            WriteRecords(cfg, "VSTPaths", valueField, VSTPaths.Select(x => new[] { x }));
            WriteRecords(cfg, "VSTBlackList", valueField, VSTBlackList.Select(x => new[] { x }));
            WriteRecords(cfg, "Search1Values", valueField, Search1Values.Select(x => new[] { x.SearchTerms }));
            WriteRecords(cfg, "Search2Values", valueField, Search2Values.Select(x => new[] { x.SearchTerms }));
            WriteRecords(cfg, "Search3Values", valueField, Search3Values.Select(x => new[] { x.SearchTerms }));
            WriteRecords(cfg, "Search4Values", valueField, Search4Values.Select(x => new[] { x.SearchTerms }));
        }

        // The recent databases (SettingsProgram.Databases.cs).
        partial void ReadDatabases(SetReader cfg);
        partial void WriteDatabases(SetReader cfg);

        private static List<storedSearchValue> ReadSearchValues(SetReader cfg, string list)
        {
            return ReadRecords(cfg, list, valueField).Select(r => new storedSearchValue { SearchTerms = r[0] }).ToList();
        }

        /// <summary>
        /// A saved layout replaces the default of its column; "ElveZo.&lt;grid&gt;" lists the
        /// column names, tab-separated.
        /// </summary>
        private static void ReadColumns(SetReader cfg, string grid, Dictionary<string, SettingsDataGridColumn> columns)
        {
            string names = Read(cfg, grid, "");
            foreach (string name in names.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string value = Read(cfg, grid + "." + name, "");
                SettingsDataGridColumn c = new SettingsDataGridColumn();
                if (value != "" && c.FromString(value))
                    columns[name] = c;
            }
        }

        private static void WriteColumns(SetReader cfg, string grid, Dictionary<string, SettingsDataGridColumn> columns)
        {
            foreach (KeyValuePair<string, SettingsDataGridColumn> c in columns)
                Write(cfg, grid + "." + c.Key, c.Value.ToString());
            Write(cfg, grid, string.Join("\t", columns.Keys));
        }

        private void CreateTreeLists()
        {
            RecentSearches = new MruDictionary<string, storedSearchTermItem>(iPeekTreeMaxRecentSearches);
            FaveSearches = new MruDictionary<string, storedSearchTermItem>(iPeekTreeMaxFaves);
            HistoryItems = new MruDictionary<string, storedHistoryItem>(iPeekTreeMaxHistory);
            RecentXferPaths = new MruDictionary<string, storedHistoryItem>(iPeekTreeMaxRecentXferPaths);
            RecentTransferedFiles = new MruDictionary<string, storedTransferedFile>(iPeekTreeMaxRecentTransferedFiles);
            WwiseObjectItems = new MruDictionary<string, storedWwiseObjectItem>(0);
        }

        private void ReadTreeNodes(SetReader cfg)
        {
            // The limits may have been read from the file.
            CreateTreeLists();
            foreach (string[] r in ReadRecords(cfg, "RecentSearches", searchFields))
                AddSearch(RecentSearches, r);
            foreach (string[] r in ReadRecords(cfg, "FaveSearches", searchFields))
                AddSearch(FaveSearches, r);
            foreach (string[] r in ReadRecords(cfg, "HistoryItems", historyFields))
                AddHistory(HistoryItems, r);
            foreach (string[] r in ReadRecords(cfg, "RecentXferPaths", historyFields))
                AddHistory(RecentXferPaths, r);
            foreach (string[] r in ReadRecords(cfg, "RecentTransferedFiles", transferFields))
            {
                storedTransferedFile x = new storedTransferedFile { sSrcFile = r[0], sDstFile = r[1], sName = r[2], sRgn = r[3] };
                RecentTransferedFiles.AddOldest(x.Key, x);
            }
            foreach (string[] r in ReadRecords(cfg, "WwiseObjectItems", wwiseFields))
            {
                storedWwiseObjectItem x = new storedWwiseObjectItem { sSrcFile = r[0], sFilename = r[1], sFolder = r[2], sGUID = r[3], sChildGUID = r[4], sDisplayName = r[5], sProjectName = r[6] };
                WwiseObjectItems.AddOldest(x.Key, x);
            }
            ReadTreeExpanded(cfg);
        }

        private static void AddSearch(MruDictionary<string, storedSearchTermItem> list, string[] r)
        {
            storedSearchTermItem x = new storedSearchTermItem { Header = r[0], Date = r[1], Time = r[2], Fields = r[3], Values = r[4], resultedIds = r[5] };
            list.AddOldest(x.Key, x);
        }

        private static void AddHistory(MruDictionary<string, storedHistoryItem> list, string[] r)
        {
            storedHistoryItem x = new storedHistoryItem { sFolder = r[0], sFilename = r[1] };
            list.AddOldest(x.Key, x);
        }

        private void WriteTreeNodes(SetReader cfg)
        {
            WriteRecords(cfg, "RecentSearches", searchFields, RecentSearches.Values.Select(SearchRecord));
            WriteRecords(cfg, "FaveSearches", searchFields, FaveSearches.Values.Select(SearchRecord));
            WriteRecords(cfg, "HistoryItems", historyFields, HistoryItems.Values.Select(x => new[] { x.sFolder, x.sFilename }));
            WriteRecords(cfg, "RecentXferPaths", historyFields, RecentXferPaths.Values.Select(x => new[] { x.sFolder, x.sFilename }));
            WriteRecords(cfg, "RecentTransferedFiles", transferFields, RecentTransferedFiles.Values.Select(x => new[] { x.sSrcFile, x.sDstFile, x.sName, x.sRgn }));
            WriteRecords(cfg, "WwiseObjectItems", wwiseFields, WwiseObjectItems.Values.Select(x => new[] { x.sSrcFile, x.sFilename, x.sFolder, x.sGUID, x.sChildGUID, x.sDisplayName, x.sProjectName }));
            WriteTreeExpanded(cfg);
        }

        private static string[] SearchRecord(storedSearchTermItem x)
        {
            return new[] { x.Header, x.Date, x.Time, x.Fields, x.Values, x.resultedIds };
        }

        #endregion
    }
}
