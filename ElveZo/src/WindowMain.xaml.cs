/*
 * Builds the program's main window at startup and holds the state that the rest of the window's
 * partial class shares: search, playback, zoom, licence, account and cloud-pack fields. The
 * constructor runs startup in a fixed order. First comes an optional Ctrl-held recovery that can
 * delete the preference files and restart. Then it shows the splash screen, clamps the combo-box
 * settings before InitializeComponent, and builds the result and detail tables and their grid
 * bindings. After that come audio devices, the peek tree, layout sizes, the Cloud Pack Manager
 * pipe, the online checks and finally the Modules tree. Any exception during startup is logged and
 * ends the program through quit, while CPMPipeServer's background thread keeps outgoing lines
 * queued until the companion connects.
 */
using ElveZo.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using Un4seen.Bass;
using Un4seen.BassWasapi;
using wyDay.TurboActivate;
using MessageBox = System.Windows.MessageBox;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using System.Drawing;
using ListViewItem = System.Windows.Controls.ListViewItem;
using System.Drawing.Drawing2D;

namespace ElveZo
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window
    {
        #region DRAG AND DROP

        public UCSManager ucsManager = new UCSManager();
        readonly UIElement m_clsDummyDragSource_VST = new UIElement(); // VST DRAG FOR LIBRARY IMPORT
        /// <summary>
        /// Number of VST slots; the constructor sizes bVSTCheckFlag as this plus two, so 8 gives a
        /// ten-element array.
        /// </summary>
        public int m_nVstCnt = 8;
        
        #region COMPARE S/M
        public bool byPassFirstMon = true;

        public bool byPassSecondMon = true;


        #endregion

        #region Functions

        readonly UIElement m_clsDummyDragSource = new UIElement(); // GRID VIEWER DRAG

        public string m_strFileName = "";

        private readonly Dictionary<int, LibraryTreeItem> _treeNodes = new Dictionary<int, LibraryTreeItem>();


        /// <summary>
        /// Queue used for spotting.
        /// </summary>
        private readonly Queue<int> channelsToSpot = new Queue<int>();

        private readonly Queue<string> commentsToSpot = new Queue<string>();

        private readonly Queue<string> descriptionsToSpot = new Queue<string>();

        private readonly Queue<string> filesToSpot = new Queue<string>();
        // Queued files whose copy was skipped: the source itself, kept after a Pro Tools split.
        private readonly HashSet<string> filesNotCopied = new HashSet<string>();
        public readonly Queue<long> sampleRateToSpot = new Queue<long>();

        public readonly Queue<double> syncPointToSpot = new Queue<double>();

        #endregion

        #endregion Functions

        #region Variables

        #region DATAROW

        /// <summary>
        /// CreateResultsColumns gives this table the same columns as _SoundDataTable, so rows can
        /// move between the two without schema changes.
        /// </summary>
        public DataTable _backSoundDataTable = new DataTable();
        public double _buildSecondTimeOut = 24.0;

        private readonly List<Xceed.Wpf.DataGrid.DataRow> _gridRows = new List<Xceed.Wpf.DataGrid.DataRow>();
        private string _LogSource = System.Windows.Forms.Application.ProductName;

        private double _maxGridRowHeight = 20;
        public long _rangeEndOld = -1;
        public long _rangeStartOld = -1;
        /// <summary>
        /// DataContext of the results grid; its columns come from CreateResultsColumns, and a
        /// path-less binding makes this table itself the grid's items source.
        /// </summary>
        public DataTable _SoundDataTable = new DataTable();

        public long _zoomEndBytesOld = -1;
        public long _zoomEndRemember = -1;
        public long _zoomStartBytesOld = -1;
        public long _zoomStartRemember = -1;

        #endregion DATAROW


        private readonly List<UIElement> addControls = new List<UIElement>();

        /// <summary>
        /// The temporal path for storing the cloud files.
        /// </summary>
        public string appDataCloud =
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) +
            "\\ElveZo Inc\\ElveZo\\Cloud\\";

        /// <summary>
        /// The temporal path for storing the files generated from the meta-data.
        /// </summary>
        public string appDataTemp = Path.GetDirectoryName(Utils.GetTempFileName()) + "\\";

        public string axmlDescription = "";

        private bool bInit = true;

        private bool bNewDBSearch = true;

        private bool bPitch = true;

        /// <summary>
        /// CreateResultsColumns adds these as int columns to both result tables; the row style
        /// binds each row's background to colorcode through GroupColorConverter.
        /// </summary>
        public List<string> calculatedColumns = new List<string>
        {
            "colorcode",
            "isdimmed"
        };

        private bool? chkVSTEnableValueTemp = false;

        private readonly List<string> CmContainers = new List<string>();

        public string cp_login_business = "";
        public string cp_login_email = "";
        public string cp_login_first = "";
        public string cp_login_id = "";
        public string cp_login_last = "";
        public string cp_login_nonce = "";
        public string cp_login_user = "";

        public DatabaseController dbc = new DatabaseController();

        /// <summary>
        /// CreateDetailsColumns gives it Field, Value and id; the details grid shows only Field and
        /// Value, so id travels with each row unseen.
        /// </summary>
        public DataTable detailsTable = new DataTable();
        public List<string> deviceSearchStrings = new List<string>();
        public List<string> dimmedRecords = new List<string>();

        private int draggingMarkerId = -1;
        private string fileextension = "";

        private readonly Queue<SelectedRow> filesToReference = new Queue<SelectedRow>();
        private readonly Queue<SelectedRow> filesToTransfer = new Queue<SelectedRow>();
        public string groupName = "";


        public List<string> groupname_toHide = new List<string>();
        public List<string> groupname_toShow = new List<string>();



        private List<UIElement> hideControls = new List<UIElement>();

        public List<string> importIds_Tree_Hide = new List<string>();
        public List<string> importIds_Tree_Show = new List<string>();


        public string category_subcategory_search = "";


        public int iPrevServerState = -1;

        public bool isDetailEditable = true;

        public bool IsUltra = true;
        private bool isSendMsg = true;

        public bool isServerWorking = true;

        public List<ItemCloud> ItemClouds = new List<ItemCloud>();

        private DateTime lastChecked = new DateTime(2000, 1, 1);
        private int lastPlayedRecord = -1;

        public int lastSoundId = -1;
        /// <summary>
        /// Drained by ComponentDispatcher_ThreadIdle once the pipe exists and the companion runs;
        /// each entry is sent as "request:::source_name".
        /// </summary>
        private readonly Queue<CPMRequestParam> LaunchQueueForCPM = new Queue<CPMRequestParam>();
        public string LibExportName = "";
        public int LibExportCount = 0;

        public List<string> lstCheckedVstPlugins = new List<string>();


        public string m_curWwiseProject = "";

        private Assembly m_OrigReflectionOnlyAssembly;

        private readonly Assembly m_OrigResolveAssembly;

        public int m_fadeInShape = -1;
        public int m_fadeOutShape = -1;
        private string m_newFileName = "";
        private string m_originalFileName = "";
        private long m_posDown = -1;
        private long m_posUp = -1;
        private string m_preRecallGUID = "";
        private double m_trimBegin = -1;
        private double m_trimEnd = -1;

        public string m_updateObjectGUID = "";
        public string m_updateChildObjectGUID = "";
        private HwndSourceHook _hwndSourceHook;
        private readonly MarkersManager markerManager = new MarkersManager(100, 10, 10);

        public string MashAndReplaceSourceFile = "";

        /// <summary>
        /// The ending time of the selected region of a wave form.
        /// </summary>
        public double mrkEndTime = -1;

        public int oldScrollNum = -1;
        public long posDownRemember = -1;

        private readonly int ppro_Port = 12101;

        TimeSpan prev_backup_time = new TimeSpan(DateTime.Now.Ticks);

        private string previewPathForCPM = "";
        private readonly PeekTreeHandler ptH = new PeekTreeHandler();
        private readonly List<UIElement> removeControls = new List<UIElement>();

        public string resultedIdsGlobal = "";

        public string sChunkList = "";


        private string sFileWithoutRegionName = "";



        public int showMaxFileCount = 2000;

        public string SKUForCP = "";

        public WindowSplashScreen splash = new WindowSplashScreen();

        public string sProcessorSerial = "";

        public string sTicketNumber = "";

        public string strCSQLVersion = "";

        public string strTempExtractedFile = "";

        public string strTempReversedFile = "";

        public string TA_GUID = "YOUR_TURBOACTIVATE_GUID";

        public TA_Flags trialFlags = TA_Flags.TA_USER | TA_Flags.TA_VERIFIED_TRIAL;

        public Dictionary<int, Button> vstSlots = new Dictionary<int, Button>();
        public Dictionary<int, Button> vstButtons = new Dictionary<int, Button>();
        public Dictionary<int, CheckBox> vstCheckBoxes = new Dictionary<int, CheckBox>();

        private string wasapiRecordPath = "";
        public WindowMarkers windowMarkers = new WindowMarkers();
        public WindowMetaDataViewer windowMetadataViewer = new WindowMetaDataViewer();

        public DataTable _MasterSoundDataTable = new DataTable();
        /// <summary>
        /// These three paths share the CPM folder under the roaming application-data folder; the
        /// two database files sit directly inside it.
        /// </summary>
        public string _masterDBPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToString() + "\\ElveZo Inc\\CPM\\master.db";
        public string _masterNewDBPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToString() + "\\ElveZo Inc\\CPM\\master_new.db";
        public string _masterCPMPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToString() + "\\ElveZo Inc\\CPM";
        /// <summary>
        /// The Free edition's row cap: InitializeAllComboboxValues clamps the stored record limit
        /// to this value.
        /// </summary>
        public int maxRecords = 69000;
        public string SKUForLaunchCPM = "";
        public string sCreatorKilledTitle = "";
        public string sCreatorKilledDescription = "";
        /// <summary>
        /// Index 0 is the prompt entry, so a real server choice starts at index 1.
        /// </summary>
        private string[] _cpmServerList = { "(select one)", "Americas (Texas)", "Europe (Amsterdamn)", "Asia (Tokyo)" };
        public bool _isPeekTreeHidable = true;

        private string sPProExtensionVersion= string.Empty;

        #region Start and state

        /// <summary>
        /// The running main window. The constructor sets it first; other windows and the tree
        /// items reach the main window through it.
        /// </summary>
        public static WindowMain self;

        /// <summary>
        /// The user's preferences, read once from Preferences.config in the documents folder.
        /// </summary>
        public static SettingsProgram settings = new SettingsProgram();

        /// <summary>
        /// Owner of the message boxes: the splash screen while the constructor runs, then the main
        /// window.
        /// </summary>
        public static Window parentwindowForMsg;

        /// <summary>
        /// The audio player of the program (playback, VST rack, mixer).
        /// </summary>
        public SoundPlayer _SoundPlayer;

        /// <summary>
        /// Edition flags. The Free (Creator) edition is also Lite; Lite hides details editing,
        /// groups and the VST rack.
        /// </summary>
        public bool IsLite = false;
        /// <summary>
        /// The constructor sets this when the app domain's friendly name, normally the executable's
        /// file name, contains "Creator" or "Free".
        /// </summary>
        public bool IsFreeEdition = false;

        /// <summary>
        /// Allocated by the constructor with m_nVstCnt + 2 entries, all false; null until then.
        /// </summary>
        public bool[] bVSTCheckFlag;
        /// <summary>
        /// Stays false until the constructor has passed the peek tree, VST and cloud-folder steps,
        /// then it is set true.
        /// </summary>
        public bool bDrawWaveForm = false;
        public bool bFocus = false;
        public bool bPreventOperation = false;
        public bool bSearched = false;
        public string cur_dateformat = "";

        /// <summary>
        /// The side panel tab the results come from: 0 search, 1 peek tree/library, 2 groups,
        /// 3 imports, 4 start, 7 cloud packs.
        /// </summary>
        public int TabState = 0;

        /// <summary>
        /// The file list of the offline rename panel.
        /// </summary>
        public DataTable Files;

        /// <summary>
        /// The rows of the file browser grid (dgdBrowser).
        /// </summary>
        public DataTable fileDataTable;
        public List<FileInfo> browserExplorerFileInfos = new List<FileInfo>();

        /// <summary>
        /// Built by CreateTagListTable in the constructor and used as the DataContext of
        /// lstTaglist; windowSettings also keeps that list's state.
        /// </summary>
        public DataTable taglistFiles;
        public List<UserItem> lRegisteredUsers;

        /// <summary>
        /// An extra SQL condition the sound table adapters add to every search (empty: none).
        /// </summary>
        public string strShowFolderContent = "";

        public List<string> disabledImportIdList = new List<string>();
        public List<string> disabledGroupList = new List<string>();

        /// <summary>
        /// The playback clock (15 ms): playhead, time display and meters (timerUpdate_Tick).
        /// </summary>
        private BASSTimer _updateTimer;
        private int _tickCounter = 0;

        #endregion Start and state

        #region Licence state

        /// <summary>
        /// The licensing client. It is asked, never told: only a real activation answers true.
        /// </summary>
        public TurboActivate ta
        {
            get
            {
                // Created on first read, so the licensing client is built only when something asks
                // for it; the setter below can replace it.
                if (_ta == null)
                    _ta = new TurboActivate(TA_GUID, null);
                return _ta;
            }
            set { _ta = value; }
        }
        private TurboActivate _ta;
        public uint trialDaysRemaining = 0;

        public bool bIsLicenseValid = false;
        public bool bDemo = false;
        public bool bRegistered = false;
        public bool isActivated = false;
        public bool bTerminal = false;
        public bool bAddonServer = false;
        public bool isCmTarget = false;
        public bool isCreatorKilled = false;
        public bool IsMaintenanceExpired = false;

        public DateTime sSubscriptionEnd = DateTime.MinValue;
        public bool IsSubscriptionLicense = false;
        public bool IsCloudOfflineKey = false;
        public bool IsCloudOfflineKeyMissing = false;
        public bool IsInternetConnection = false;
        public License curLicense;

        /// <summary>
        /// Every minute: the cloud licence keep-alive (CheckSubscriptionLicense).
        /// </summary>
        public System.Timers.Timer _ping_timer_for_sublicense;

        /// <summary>
        /// Every 5 minutes while the licence server cannot be reached: CheckCloudOfflineKey.
        /// </summary>
        public System.Timers.Timer _ping_timer_for_internet;

        #endregion Licence state

        #region Account and CloudPacks state

        public bool IsLoggedinToWP = false;
        public bool isSentSignedInMsg = false;
        public WindowLogin _loginWindow;

        public bool IsExistsCPM = false;
        public bool IsCPMAutoLaunch = false;
        public bool IsStoreView = false;
        public bool IsUnPurchasedCP = false;
        public bool IsCPMasterDBFiles = false;
        public System.Threading.Thread _backgroundCPMSearchThread;
        public System.Windows.Media.Brush _preview_CPMButton_color;

        /// <summary>
        /// The pipe to the Cloud Pack Manager companion program.
        /// </summary>
        public CPMPipeServer ServerPipe;

        #endregion Account and CloudPacks state

        #region Search state

        public bool isAdvancedSearchMode = false;
        public bool IsForceShowAllRecords = false;
        public int searching_count = 0;
        public bool isRootClicked = false;
        public List<string> _CatID_List = new List<string>();

        public AutoCompleteManager _searchAutoComplete1;
        public AutoCompleteManager _searchAutoComplete2;
        public AutoCompleteManager _searchAutoComplete3;
        public AutoCompleteManager _searchAutoComplete4;
        public SearchBoxSuggestionProvider _searchSuggestionProvider1;

        /// <summary>
        /// The context menu of the results grid header (columns, snapshots, fonts).
        /// </summary>
        public ContextMenu cxMenuResults;

        /// <summary>
        /// Page Up/Down in the results: the scroll it causes is not a user scroll.
        /// </summary>
        public bool isThisPageUPDown = false;
        public int oldSelctedIndexForResults = 0;

        /// <summary>
        /// Progress of the UCS metadata refresh: rows in all and rows changed.
        /// </summary>
        public int totalcount__refreshUCSmetada = 0;
        public int changedcnt_refreshUCSmetada = 0;

        /// <summary>
        /// Peek tree state: a recall of a master (Wwise) object is running; a peek tree item's
        /// target image was clicked.
        /// </summary>
        public bool m_isMasterRecall = false;

        /// <summary>
        /// GetFilesInfo takes the ticked tag-list rows instead of the selected ones.
        /// </summary>
        public bool bIsForCheck = false;
        public bool bImgTreeTargetClicked = false;

        #endregion Search state

        #endregion Variables

        #region CONSTRUCTORS, DESTRUCTORS, FINALIZERS

        private bool isShowBackupMsg = true;
        private TimeSpan startTime = DateTime.Now.TimeOfDay;

        /// <summary>
        /// Four families of name fragments; each ends with the dot that starts an extension, so
        /// "door.l.wav" contains ".l." and "door_02.wav" contains "_02.". splitExts0 and splitExts1
        /// hold six entries each, splitExts2 and splitExts3 ten each.
        /// </summary>
        public string[] splitExts0 = { ".l.", ".r.", ".c.", ".lfe.", ".ls.", ".rs." };
        public string[] splitExts1 = { "_1.", "_2.", "_3.", "_4.", "_5.", "_6." };
        public string[] splitExts2 = { "_01.", "_02.", "_03.", "_04.", "_05.", "_06.", "_07.", "_08.", "_09.", "_10." };
        public string[] splitExts3 = { ".a1.", ".a2.", ".a3.", ".a4.", ".a5.", ".a6.", ".a7.", ".a8.", ".a9.", ".a10." };

        private bool isRecallHotswapChanged = true;
        private readonly List<string> filesDrag = new List<string>();
        private string _fileName = string.Empty;
        private readonly int _updateInterval = 15;
        public int _zoomStartForWwise = -1;
        public int _zoomEndForWwise = -1;
        private int _zoomStart = -1;
        private int _zoomEnd = -1;
        private int _zoomStartTemp = -1;
        private int _zoomEndTemp = -1;
        private int _zoomStartOld = -1;
        private int _zoomEndOld = -1;
        private long _pausePosOld = -1;
        private long _zoomStartBytes = -1;
        private long _zoomEndBytes = -1;
        private long _zoomStartBytesForYellowMarker = -1;
        private long _zoomEndBytesForYellowMarker = -1;
        public double _zoomStartSec = -1;
        public double _zoomEndSec = -1;
        private long _rangeStart = -1;
        private long _rangeEnd = -1;
        /// <summary>
        /// Field initializers run on the thread that constructs the window, so this captures that
        /// thread's dispatcher.
        /// </summary>
        private Dispatcher _mainDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        private float WFGain = 1f;
        private List<int> zoomList = new List<int>();
        private List<int> zoomListTemp = new List<int>();
        private string sCloudFile = "";
        public string cloudTempFullPath = "";
        private string postDLCmd = "";
        private int Chan1 = 1;
        private int Chan2 = 1;
        private int Chan3 = 1;
        private int Chan4 = 1;
        private int Chan5 = 1;
        private int Chan6 = 1;
        private int Chan7 = 1;
        private int Chan8 = 1;
        private int Chan9 = 1;
        private int Chan10 = 1;

        public WindowMain()
        {
            try
            {
                // The numbered Boot- log lines mark how far startup got, so a log that stops early
                // shows the step that failed.
                Utils.LogWrite(LogEventType.Information, "Boot-WindowMain Start>>>>>>");

                // emergency recovery: CTRL key pressed on launch 
                ForceKillCPM(); 
                parentwindowForMsg = self;
                // Recovery path: each of the two questions deletes its own file on Yes, and either
                // Yes leads to a restart.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    bool isrestart = false;
                    if (ShowQuestion("\r\nWipe ElveZo's main Preferences.config file?","Choose 'Yes' if you are crashing after an update or just starting crashing on launch out of the blue.")== Sid.Windows.Controls.TaskDialogResult.Yes)
                    {
                        var dpath = GetMyDocPath();
                        var prefFile = dpath + @"\Preferences.config";

                        if (File.Exists(prefFile))
                            File.Delete(prefFile);
                        isrestart = true;
                    }
                    if (ShowQuestion("\r\nDelete the User.config file?", "Choosing 'Yes' will reset your settings mainly used for controls like checkboxes and comboboxes.") == Sid.Windows.Controls.TaskDialogResult.Yes)
                    {
                        var dpath = GetMyDocPath();
                        var usercfg = dpath + @"\User.config";

                        if (File.Exists(usercfg))
                            File.Delete(usercfg);
                        isrestart = true;
                    }
                    // Restart starts a new process and Exit ends this one at once, so no later
                    // step of this constructor runs after a wipe.
                    if (isrestart)
                    {
                        Thread.Sleep(1000);
                        System.Windows.Forms.Application.Restart();
                        Environment.Exit(0);
                    }
                }

                Utils.LogWrite(LogEventType.Information, "Boot-0");

                var drv = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));

                // Set before anything that reaches the main window through self, such as
                // TreeItemDelete.wmMain below and CreateFileWatcher's call to self.GetMyDocPath.
                self = this;
                Utils.LogWrite(LogEventType.Information, "Boot-1A");

                bVSTCheckFlag = new bool[m_nVstCnt + 2];

                _SoundPlayer = new SoundPlayer();


                // if this is the Free Edition
                var file = AppDomain.CurrentDomain.FriendlyName;

                // Matching is by substring, so any executable name containing either word selects
                // the Free edition.
                if (file.Contains("Creator") || file.Contains("Free"))
                    IsFreeEdition = true;
                Utils.LogWrite(LogEventType.Information, "Boot-1B");



                splash.Show();
                // Message boxes are owned by the splash screen until WindowMainActivated hands
                // ownership to the main window.
                parentwindowForMsg = splash;
                splash.lblStatus.Content = "Initializing: ...";



                InitializeAllComboboxValues();
                Utils.LogWrite(LogEventType.Information, "showBoot-2");

                // Every named control used from here on exists only after this call; the steps
                // above touch settings and fields only.
                InitializeComponent();

                #region columns

                // Whether the companion program is present, as ExistCPM reports it.
                IsExistsCPM = ExistCPM();


                #endregion

                Utils.LogWrite(LogEventType.Information, "Boot-3");

                // Size and position come from the stored preferences; on a first run the window is
                // then centred and maximized further down, which overrides them.
                var pref = new UserPreferences();
                Utils.LogWrite(LogEventType.Information, "Boot-4");

                Height = pref.WindowHeight;
                Width = pref.WindowWidth;
                Top = pref.WindowTop;
                Left = pref.WindowLeft;
                Utils.LogWrite(LogEventType.Information, "Boot-5");

                var treeItemDelete = new TreeItemDelete();

                treeItemDelete.label.Width = 360.0;

                dgdBrowser.AutoGeneratingColumn += dbdBrowser_AutoGeneratingColumn;


                lRegisteredUsers = new List<UserItem>();

                // Empty means the sound table adapters add no extra condition to searches.
                strShowFolderContent = "";
                Utils.LogWrite(LogEventType.Information, "Boot-6");
                #region VST CONTROL

                // Initialize VST Diagnostic
                FillVstControls(true, 0);

                Utils.LogWrite(LogEventType.Information, "Boot-7");

                #endregion VST CONTROL

                // A class handler applies to every UIElement in the application, dialogs included,
                // which is what lets OnAccessKeyPressed scope access keys across all windows.
                System.Windows.EventManager.RegisterClassHandler(typeof(UIElement),
                    AccessKeyManager.AccessKeyPressedEvent,
                    new AccessKeyPressedEventHandler(OnAccessKeyPressed));
                Utils.LogWrite(LogEventType.Information, "Boot-8");


                splash.lblStatus.Content = "Initializing: ElveZo init begin ...";

                // Every column of the rename panel's file list is text except "_", a bool.
                Files = new DataTable();

                Files.Columns.Add("FileName", typeof(string));
                Files.Columns.Add("Description", typeof(string));
                Files.Columns.Add("Length", typeof(string));
                Files.Columns.Add("Channels", typeof(string));
                Files.Columns.Add("Size", typeof(string));
                Files.Columns.Add("AXML", typeof(string));
                Files.Columns.Add("SaveName", typeof(string));
                Files.Columns.Add("SameName", typeof(string));
                Files.Columns.Add("Chunks", typeof(string));
                Files.Columns.Add("_", typeof(bool));
                Utils.LogWrite(LogEventType.Information, "Boot-9");

                taglistFiles = CreateTagListTable();
                lstTaglist.DataContext = taglistFiles;


                #region RESULTS
                // A binding without a path binds to the DataContext itself, here _SoundDataTable;
                // IsAsync false keeps the grid filling on the UI thread.
                Binding resultsBinding = new Binding();
                resultsBinding.IsAsync = false;


                // Columns must exist before the binding below, since the grid generates its
                // columns from the table when the items source is set.
                CreateResultsColumns();

                // A click on a cell of the "group" column opens its group picker.
                dataGridResults.AutoGeneratingColumn += (s, e) =>
                {
                    // Only the "group" column gets the click handler; all other columns keep the
                    // grid's default cell style.
                    if (e.PropertyName != "group")
                        return;
                    // Based on the grid's own CellStyle, so group cells keep the grid's look and
                    // only gain the click handler.
                    Style groupCellStyle = new Style(typeof(DataGridCell), dataGridResults.CellStyle);
                    groupCellStyle.Setters.Add(new EventSetter(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(groupCell_MouseLeftButtonUp)));
                    e.Column.CellStyle = groupCellStyle;
                };
                // Each row takes the colour of its group.
                Style groupColorRowStyle = new Style(typeof(Xceed.Wpf.DataGrid.DataRow));
                // colorcode is one of calculatedColumns; GroupColorConverter turns its int value
                // into the row's background brush.
                groupColorRowStyle.Setters.Add(new Setter(Control.BackgroundProperty, new Binding("colorcode") { Converter = new GroupColorConverter() }));
                dataGridResults.ItemContainerStyle = groupColorRowStyle;
                dataGridResults.DataContext = _SoundDataTable;
                dataGridResults.SetBinding(ItemsControl.ItemsSourceProperty, resultsBinding);
                dataGridResults.Items.Refresh();


                // Called directly with null sender and arguments, so that handler must not rely on
                // either.
                dataGridResults_AutoGeneratedColumns(null, null);

                #endregion RESULTS
                Utils.LogWrite(LogEventType.Information, "Boot-10");


                #region DETAILS
                // Path-less, like resultsBinding, so it resolves to detailsTable through the
                // DataContext set below.
                Binding detailsBinding = new Binding();
                CreateDetailsColumns();
                {
                    dgdDetails.DataContext = detailsTable;
                    dgdDetails.ItemsSource = detailsTable.DefaultView;
                    ((DataGridTextColumn)dgdDetails.Columns[0]).Binding = new Binding("Field");
                    ((DataGridTextColumn)dgdDetails.Columns[1]).Binding = new Binding("Value");

                    // This binding replaces the ItemsSource set a few lines above; both lead to
                    // detailsTable's rows.
                    dgdDetails.SetBinding(ItemsControl.ItemsSourceProperty, detailsBinding);

                    // FindResource throws when the key is missing; the empty catch keeps the
                    // grid's default cell style in that case.
                    try
                    {
                        dgdDetails.CellStyle = (Style)FindResource("BHDataGridCellGreen1");
                    }
                    catch
                    {
                    }

                    // The rows are the fields of the shown sound, so removing one from the grid
                    // makes no sense.
                    dgdDetails.CanUserDeleteRows = false;
                }

                #endregion  DETAILS

                fileDataTable = MakeDataTable();

                Utils.LogWrite(LogEventType.Information,
                    System.Windows.Forms.Application.ProductName + " " + System.Windows.Forms.Application.ProductVersion + " started");
                // Both values are written in hex without a prefix, so the loaded library's version
                // and the wrapper's version can be compared side by side.
                Utils.LogWrite(LogEventType.Information,
                    $"Bass.BASS_GetVersion: {Bass.BASS_GetVersion():x}");
                Utils.LogWrite(LogEventType.Information, $"BASSVERSION: {Bass.BASSVERSION:x}");

                splash.lblStatus.Content = "Initializing: Filling Volumes...";
                FillVolumes();

                Utils.LogWrite(LogEventType.Information, "Boot-11");


                splash.lblStatus.Content = "Initializing: Reading Audio Devices...";
                var iDefaultDevice = -1;
                var firstRun = settings.firstRun;
                var info = new BASS_WASAPI_DEVICEINFO();
                // BASS_WASAPI_GetDeviceInfo returns false past the last device, which ends the
                // loop. Only enabled output devices are listed, each with its WASAPI index as
                // DeviceID. For example, device 0 as input and device 1 as the default output give
                // a single combo entry: index 0 with DeviceID 1, and on a first run iDefaultDevice
                // is 0.
                for (var n = 0; BassWasapi.BASS_WASAPI_GetDeviceInfo(n, info); n++)
                {
                    var ad = new SoundPlayer.AudioDevice();
                    ad.DeviceName = info.name;
                    if (!info.IsInput && info.IsEnabled)
                    {
                        ad.DeviceID = n;
                        cmbAudioDevice.Items.Add(ad);
                        if (settings.firstRun != 0)
                            if (info.IsDefault)
                                iDefaultDevice = cmbAudioDevice.Items.Count - 1;
                    }
                }

                AddUCSFiles();
                cmbUCS.SelectedValue = settings.strCmbUCS;
                // After InitializeAllComboboxValues this is -1 when there is no limit, or a
                // positive cap.
                cmbMaxRecords.SelectedValue = settings.iMaxRecords.ToString();

                // A first run (firstRun not 0) selects the default output device and the first
                // max-records entry, and centres and maximizes the window; otherwise the stored
                // position is kept with manual placement.
                if (settings.firstRun != 0 && iDefaultDevice != -1)
                    cmbAudioDevice.SelectedIndex = iDefaultDevice;
                if (settings.firstRun != 0)
                {
                    cmbMaxRecords.SelectedIndex = 0;
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    WindowState = WindowState.Normal;
                }

                Utils.LogWrite(LogEventType.Information, "Boot-12");

                // Collects the state of check boxes, selectors, checkable menu items and range
                // controls of this window; WindowSettingsCollectingSetting filters out the values
                // that cannot be restored.
                windowSettings = new WindowSettings(this);
                windowSettings.CollectingSetting += WindowSettingsCollectingSetting;
                windowSettings.SettingCollectors.Add(
                    new DependencyPropertySettingCollector(this, ToggleButton.IsCheckedProperty));
                windowSettings.SettingCollectors.Add(
                    new DependencyPropertySettingCollector(this, Selector.SelectedIndexProperty));
                windowSettings.SettingCollectors.Add(
                    new DependencyPropertySettingCollector(this, MenuItem.IsCheckedProperty));
                windowSettings.SettingCollectors.Add(
                    new DependencyPropertySettingCollector(this, RangeBase.ValueProperty));
                windowSettings.Settings.Add(new ListViewSetting(lstTaglist));

                splash.lblStatus.Content = "Initializing: PeekTree...";

                // A second combo-box pass that runs after InitializeComponent, unlike
                // InitializeAllComboboxValues, so it can use the controls.
                InitialiseComboBoxValues();

                ptH.SetPeekTree(treePeekTree);
                ptH.SetSettings(settings);

                Utils.LogWrite(LogEventType.Information, "Boot-13.1");

                // Static links the tree items use to reach the main window, the peek tree handler
                // and the settings; they are set before the peek tree is filled below.
                TreeItemDelete.wmMain = self;
                TreeItemDelete.ptH = ptH;
                TreeItemDelete.settings = settings;
                TreeItemDelete.treePeekTree = treePeekTree;
                Utils.LogWrite(LogEventType.Information, "Boot-13.2");

                RefreshPeekTree(true);
                Utils.LogWrite(LogEventType.Information, "Boot-13.3");

                splash.lblStatus.Content = "Initializing: PeekTree Initialized...";

                #region DawPreview

                // Forced off at every start, whatever value was stored.
                settings.IsImportiXMLAltEnable = false;

                #endregion DawPreview
                var vstEnable = chkVSTEnable.IsChecked.Value;
                // Buttons are only switched off here; with the rack enabled they stay as
                // FillVstControls set them.
                if (!vstEnable)
                    enableVSTButtons(vstEnable);

                Utils.LogWrite(LogEventType.Information, "Boot-13.4");

                Utils.LogWrite(LogEventType.Information, "Boot-14");
                // The cloud temp folder is emptied at every start; a failure, for example a file
                // still in use, is ignored so that startup goes on.
                try
                {
                    if (Directory.Exists(appDataCloud))
                        Directory.Delete(appDataCloud, true);
                }
                catch
                {
                }

                bDrawWaveForm = true;
                Utils.LogWrite(LogEventType.Information, "Boot-15");
                // Stored heights above 0 are applied as star weights, so 2 and 1 give the first
                // row twice the height of the second; a value of 0 keeps the layout's own size.
                if (settings.layoutRow1Height > 0) grdLayoutRoot.RowDefinitions[0].Height = new GridLength(settings.layoutRow1Height, GridUnitType.Star);

                if (settings.layoutRow2Height > 0) grdLayoutRoot.RowDefinitions[1].Height = new GridLength(settings.layoutRow2Height, GridUnitType.Star);

                if (settings.layoutRow3Height > 0) grdLayoutRoot.RowDefinitions[2].Height = new GridLength(settings.layoutRow3Height, GridUnitType.Star);

                // A non-positive width falls back to 1000 before the column split below uses it.
                Width = this.Width <= 0 ? 1000 : this.Width;
                // With no stored first-column width, the first column's weight is the window width
                // minus the second column's width. For example, 1600 and 400 give weights of 1200
                // and 400, a 3:1 split.
                if (settings.layoutColumn1Width == 0)
                    grdLayoutRoot.ColumnDefinitions[0].Width = new GridLength(this.Width - settings.layoutColumn2Width, GridUnitType.Star);
                else
                    grdLayoutRoot.ColumnDefinitions[0].Width = new GridLength(settings.layoutColumn1Width, GridUnitType.Star);

                grdLayoutRoot.ColumnDefinitions[1].Width = new GridLength(settings.layoutColumn2Width, GridUnitType.Star);
                Utils.LogWrite(LogEventType.Information, "Boot-16");

                // Only the value 1 triggers a backup; any other value skips it.
                if (settings.EnableBackupDB == 1)
                    BackupDB();

                InitialiseRenamePanel();

                //use a bool to check if Wwise is connected or not
                if (IsRunningWwise() && BH_Waapi_Connect(WWise_Port) && !IsFreeEdition)
                {
                    Utils.LogWrite(LogEventType.Information, "Boot-17a connected to Wwise!");
                    // The edition test comes last in the condition, so IsRunningWwise and
                    // BH_Waapi_Connect still run in the Free edition, but the flag always ends
                    // false there.
                    IsWwiseConnected = true;
                }
                else
                {
                    Utils.LogWrite(LogEventType.Information, "Boot-17b can't connect to Wwise!");
                    IsWwiseConnected = false;
                }


                Utils.LogWrite(LogEventType.Information, "Boot-18");
                //we need this to recalulate positions when the wave form changes:
                waveformTimeline.NotifyRenderSizeChanged += (sender, param) =>
                {
                    DrawSyncPoint();
                    ReDrawCueMarker();
                };

                Utils.LogWrite(LogEventType.Information, "Boot-19");

                // The pipe thread starts now; anything pushed before the companion connects waits
                // in the pipe's queue.
                ServerPipe = CreatePipeServer();
                Utils.LogWrite(LogEventType.Information, "Boot-20");
                // Order matters: SetRecordContext_Path appends to the menu that
                // SetRecordContext_Chnl creates, and calling them the other way round would
                // replace the menu holding the path item.
                SetRecordContext_Chnl();
                SetRecordContext_Path();

                renameRulesMgr = new RenameRulesManager();


                // From the first activation on, message boxes are owned by the main window instead
                // of the splash screen.
                Activated += WindowMainActivated;
                Utils.LogWrite(LogEventType.Information, "Boot-21");




                // The window always starts in the logged-out state; the login panel is shown and
                // the account panel hidden.
                grdOnlineLogin.Visibility = Visibility.Visible;
                grdLoginInfoPanel.Visibility = Visibility.Collapsed;
                btnOnlineStartLogin.Content = "Login";
                lblSignIn.Content = "Sign In";


                Utils.LogWrite(LogEventType.Information, "Boot-22");

                // When the custom launch command disables internet checks, only the offline kill
                // check runs; otherwise the online steps below run only if the connectivity probe
                // succeeds.
                if (!CustomCmds("Launch: disableInternetChecks"))
                {
                    Utils.LogWrite(LogEventType.Information, "Boot-22A: Internet Check Starting...");

                    if (CheckForInternetConnection("bing.com"))
                    {
                        GeoLocationService.GetKillSwitches();

                        DownloadRSSFeed();
                        if (!bTerminal)
                        {
                            var url2 = "https://www.vendor-site.example/wp-json/license/getkilllist";
                            // The built-in address is replaced by the wp-json base from the
                            // settings when one is stored.
                            if (settings.baseURLs.ContainsKey("wp-json"))
                                url2 = settings.baseURLs["wp-json"] + "/license/getkilllist";
                            WebClient client2 = new WebClient();
                            // The download runs in the background; the constructor does not wait,
                            // and KillListDownloadCompleted handles the result.
                            client2.DownloadStringAsync(new Uri(url2));
                            client2.DownloadStringCompleted += KillListDownloadCompleted;

                        }
                    }
                    Utils.LogWrite(LogEventType.Information, "Boot-22A:  Internet Check Finished");
                }
                else
                {
                    CheckIsKilledNoInternet();
                    Utils.LogWrite(LogEventType.Information, "Boot-22B:  Internet Check Disabled");
                }

                // From here on, queued Cloud Pack Manager requests are sent whenever the UI thread
                // goes idle.
                ComponentDispatcher.ThreadIdle += ComponentDispatcher_ThreadIdle;

                Utils.LogWrite(LogEventType.Information, "Boot-23");
                // Runs last, so the Modules tree and its watcher appear only on a fully started
                // window.
                InitModuleItem();
                Utils.LogWrite(LogEventType.Information, "Boot-Main End");
            }
            catch (Exception ex)
            {
                // Any startup failure is logged, and quit ends the program so that no half-built
                // window stays open.
                Utils.LogWrite(LogEventType.Error, "WindowMain Fatial Launch Error: " + ex);
                grdImport.Visibility = Visibility.Hidden;
                quit(null, null);
            }
        }
        #endregion CONSTRUCTORS, DESTRUCTORS, FINALIZERS

        #region MISC                        Methods +++++++++++++++++
        FileSystemWatcher watcher;
        void CreateFileWatcher()
        {
            // A previous watcher is unhooked and disposed first, so calling this twice never
            // leaves two watchers firing the same rebuild.
            if (watcher != null)
            {
                watcher.Changed -= OnFileChanged;
                watcher.Created -= OnFileCreated;
                watcher.Deleted -= OnFileDeleted;
                watcher.Renamed -= OnFileRenamed;
                watcher.Dispose();
                watcher = null;
            }

            watcher = new FileSystemWatcher();
            // The path of directory for watching
            watcher.Path = Path.Combine(self.GetMyDocPath(), "Modules");
            // Include subdirectories ?
            watcher.IncludeSubdirectories = false;
            watcher.InternalBufferSize = 65536; // Maximum
                                                // Enable or disable raising events (set to true)
            watcher.EnableRaisingEvents = true;
            watcher.NotifyFilter =
                NotifyFilters.FileName
                |
                NotifyFilters.DirectoryName
                |
                NotifyFilters.Attributes
                |
                NotifyFilters.LastWrite
                |
                NotifyFilters.LastAccess;
            // Any XML file in the folder triggers a rebuild, not only the module file that
            // AddModuleItem reads.
            watcher.Filter = "*.xml";

            // Handle Changed Event for file system
            watcher.Changed += OnFileChanged;
            // Handle Created Event for file system
            watcher.Created += OnFileCreated;
            // Handle Deleted Event for file system
            watcher.Deleted += OnFileDeleted;
            // Handle Renamed Event for file system
            watcher.Renamed += OnFileRenamed;
        }

        /// <summary>
        /// Renames do not rebuild the module tree.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            // Watcher events arrive on a worker thread; Invoke runs the rebuild on the UI thread
            // and blocks until it has finished.
            Dispatcher.Invoke(() =>
            {
                AddModuleItem();
            });
        }

        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                AddModuleItem();
            });
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType != WatcherChangeTypes.Changed)
                return;

            // Exceptions from Invoke, for example while the window is closing, are swallowed so
            // the watcher's thread is not torn down.
            try
            {
                Dispatcher.Invoke(() =>
                {
                    AddModuleItem();
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// True when the module file exists in the Modules folder of the documents path.
        /// </summary>
        bool ExistModuleFile()
        {
            var path = GetMyDocPath();
            var dir = System.IO.Path.Combine(path, "Modules");
            var fileName = System.IO.Path.Combine(dir, "Krotos Studio.xml");

            if (File.Exists(fileName))
                return true;
            return false;
        }

        void AddModuleItem()
        {
            // The tree is cleared before reading, so a read failure leaves it empty or partly
            // filled, and the error is logged.
            treeModules.Items.Clear();
            treeModules.Items.Refresh();
            try
            {
                var moduleManager = new ModuleManager("Krotos Studio.xml");
                int i = 0;
                foreach (var data in moduleManager.ModuleDatas)
                {
                    var cnt = 1;
                    foreach (var path in data.Paths)
                    {
                        // One item per path: the label numbers slots from 1, the item gets the
                        // module index i and the 0-based slot, and a slot is active when
                        // ActiveSlot equals its 1-based number. For example, SlotName "A" with two
                        // paths and ActiveSlot 2 gives "A- Slot1" (inactive) and "A- Slot2"
                        // (active, slot index 1).
                        var item = new TreeItemModule(data.SlotName + "- Slot" + cnt.ToString(), path, i, cnt - 1, (data.ActiveSlot == cnt));
                        // Every item of one rebuild carries the same ModuleManager instance.
                        item.Tag = moduleManager;
                        cnt++;
                        treeModules.Items.Add(item);
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "WindowMain.AddModuleItems: " + ex.Message);
            }
        }

        void InitModuleItem()
        {
            var path = GetMyDocPath();
            var dir = System.IO.Path.Combine(path, "Modules");
            var fileName = System.IO.Path.Combine(dir, "Krotos Studio.xml");
            try
            {
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);


                // Without the module file, the tree is hidden and no watcher is created, so a file
                // added later is picked up only at the next start.
                if (!File.Exists(fileName))
                {
                    treeModules.Visibility = Visibility.Collapsed;
                    return;
                }

                

                CreateFileWatcher();

                treeModules.Visibility = Visibility.Visible;

                AddModuleItem();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "WindowMain.InitModuleItem: " + ex.Message);
            }
        }




        #region Start helpers

        /// <summary>
        /// Process name of the Cloud Pack Manager companion program.
        /// </summary>
        private const string CPMProcessName = "ElveZo CPM";

        /// <summary>
        /// The program's folder in My Documents, with a trailing backslash ("...\ElveZo 5.x\").
        /// It is created when missing.
        /// </summary>
        public string GetMyDocPath()
        {
            // Personal is the user's documents folder; callers append file names directly, since
            // the path ends with a backslash.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElveZo 5.x") + "\\";
            // A failure to create the folder is logged, and the path is returned anyway.
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GetMyDocPath: " + ex.Message);
            }
            return path;
        }

        /// <summary>
        /// Ends the program: stops the licence timers and the player, tells the Cloud Pack Manager
        /// and shuts the application down.
        /// </summary>
        public void quit(object sender, RoutedEventArgs e)
        {
            Utils.LogWrite(LogEventType.Information, "quit");
            try
            {
                // The licence timers stop first so that no ping fires during shutdown.
                if (_ping_timer_for_sublicense != null) _ping_timer_for_sublicense.Stop();
                if (_ping_timer_for_internet != null) _ping_timer_for_internet.Stop();
                if (ServerPipe != null)
                {
                    // CLOSED reaches the companion only if it is connected; otherwise the line
                    // only lands in the queue, which Dispose discards.
                    ServerPipe.PushMessage(BH_LM_COMMAND.CLOSED.ToString());
                    ServerPipe.Dispose();
                    ServerPipe = null;
                }
                if (_SoundPlayer != null)
                    _SoundPlayer.KillBASS();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "quit: " + ex.Message);
            }
            // Without a WPF application object, the process is ended directly.
            if (Application.Current != null)
                Application.Current.Shutdown();
            else
                Environment.Exit(0);
        }

        /// <summary>
        /// Emergency recovery: with Ctrl held at launch, a running Cloud Pack Manager is killed.
        /// </summary>
        private void ForceKillCPM()
        {
            // Runs only while Ctrl is held at launch, the same signal the constructor's recovery
            // questions use.
            if (!(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                return;
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(CPMProcessName))
            {
                // Each process is killed on its own, so one failure is logged and the others are
                // still tried.
                try
                {
                    p.Kill();
                    Utils.LogWrite(LogEventType.Information, "ForceKillCPM: killed " + p.Id);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, "ForceKillCPM: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs before InitializeComponent, so it touches no control: it brings the stored
        /// indexes and texts the combo boxes are set from into their valid ranges.
        /// </summary>
        private void InitializeAllComboboxValues()
        {
            // 0 or less: no limit, which FillBy takes as -1.
            if (settings.iMaxRecords <= 0)
                settings.iMaxRecords = -1;
            // The Free edition never shows more rows than its record cap.
            if (IsFreeEdition && (settings.iMaxRecords < 0 || settings.iMaxRecords > maxRecords))
                settings.iMaxRecords = maxRecords;
            // Each empty search field falls back to "ALL".
            if (string.IsNullOrEmpty(settings.strSearch1Field)) settings.strSearch1Field = "ALL";
            if (string.IsNullOrEmpty(settings.strSearch2Field)) settings.strSearch2Field = "ALL";
            if (string.IsNullOrEmpty(settings.strSearch3Field)) settings.strSearch3Field = "ALL";
            if (string.IsNullOrEmpty(settings.strSearch4Field)) settings.strSearch4Field = "ALL";
        }

        /// <summary>
        /// Gives the result tables one column per sound-table column of the result settings, plus
        /// the calculated colorcode and isdimmed columns. The grid generates its columns from them.
        /// </summary>
        private void CreateResultsColumns()
        {
            // Both result tables receive the same schema; existing columns are skipped, so the
            // method can run again safely.
            foreach (DataTable table in new[] { _SoundDataTable, _backSoundDataTable })
            {
                // Result setting columns are text; the calculated columns below are int.
                foreach (string column in settings.resultColumns.Keys)
                {
                    if (!table.Columns.Contains(column))
                        table.Columns.Add(column, typeof(string));
                }
                foreach (string column in calculatedColumns)
                {
                    if (!table.Columns.Contains(column))
                        table.Columns.Add(column, typeof(int));
                }
            }
        }

        /// <summary>
        /// The details table: one row per field of the shown sound (Field, Value) and the id of
        /// its record (empty for files that are not in the database).
        /// </summary>
        private void CreateDetailsColumns()
        {
            if (!detailsTable.Columns.Contains("Field")) detailsTable.Columns.Add("Field", typeof(string));
            if (!detailsTable.Columns.Contains("Value")) detailsTable.Columns.Add("Value", typeof(string));
            if (!detailsTable.Columns.Contains("id")) detailsTable.Columns.Add("id", typeof(string));
            // Grid columns are added only once, when the grid has none; Field is read-only and
            // Value takes the remaining width.
            if (dgdDetails.Columns.Count == 0)
            {
                dgdDetails.AutoGenerateColumns = false;
                dgdDetails.Columns.Add(new DataGridTextColumn() { Header = "Field", IsReadOnly = true });
                dgdDetails.Columns.Add(new DataGridTextColumn() { Header = "Value", Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            }
        }

        /// <summary>
        /// The schema of the file browser table (dgdBrowser).
        /// </summary>
        private DataTable MakeDataTable()
        {
            // The columns are named after the FileInfo properties the browser grid shows
            // (dbdBrowser_AutoGeneratingColumn); GetFileInfo reads Name (0) and Directory (3).
            DataTable table = new DataTable("Files");
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Length", typeof(long));
            table.Columns.Add("Extension", typeof(string));
            table.Columns.Add("Directory", typeof(string));
            table.Columns.Add("LastWriteTime", typeof(DateTime));
            return table;
        }

        /// <summary>
        /// Rebuilds the list of mounted volumes and their serials that stored folder names are
        /// mapped through; a drive remapping from the settings is applied to it.
        /// </summary>
        public void FillVolumes()
        {
            // The lock keeps readers of volumes from seeing the list half rebuilt.
            lock (volumes)
            {
                volumes.Clear();
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Drives that are not ready, such as an empty card reader, are skipped.
                        if (!drive.IsReady)
                            continue;
                        MountedVolume volume = new MountedVolume(drive.Name, drive.DriveType);
                        // With mapping on, a volume whose serial equals substSerial gets
                        // substDrive as its drive. For example, a disk now mounted as E: but
                        // stored as D: is mapped back to D:.
                        if (settings.bDriveMapping && !string.IsNullOrEmpty(settings.substSerial) && volume.Serial == settings.substSerial && !string.IsNullOrEmpty(settings.substDrive))
                            volume.Drive = settings.substDrive;
                        volumes.Add(volume);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Warning, "FillVolumes: " + drive.Name + " " + ex.Message);
                    }
                }
            }
        }

        private void WindowMainActivated(object sender, EventArgs e)
        {
            parentwindowForMsg = this;
        }

        /// <summary>
        /// Runs whenever the dispatcher is idle: sends the Cloud Pack Manager requests queued while
        /// it was not running, once it runs.
        /// </summary>
        private void ComponentDispatcher_ThreadIdle(object sender, EventArgs e)
        {
            // This runs at every idle, so the cheap checks come first; requests stay queued until
            // the pipe exists and IsRunningCPM is true.
            if (LaunchQueueForCPM.Count == 0 || ServerPipe == null || !IsRunningCPM)
                return;
            // Requests go out in the order they were queued, each as "request:::source_name".
            while (LaunchQueueForCPM.Count > 0)
            {
                CPMRequestParam param = LaunchQueueForCPM.Dequeue();
                ServerPipe.PushMessage(param.request_msg.ToString() + ":::" + param.source_name);
            }
        }

        /// <summary>
        /// Access keys (Alt+letter) act only inside the window that owns the focus, so a key of
        /// the main window does not fire a control of an open dialog and the other way round.
        /// </summary>
        private void OnAccessKeyPressed(object sender, AccessKeyPressedEventArgs e)
        {
            // Only access keys that nobody has scoped or targeted yet are changed.
            if (!e.Handled && e.Scope == null && e.Target == null)
            {
                // The scope becomes the window of the focused element; with no focused element,
                // nothing changes and WPF's default handling applies.
                e.Scope = Keyboard.FocusedElement as DependencyObject != null ? Window.GetWindow((DependencyObject)Keyboard.FocusedElement) : null;
                e.Handled = e.Scope != null;
            }
        }

        /// <summary>
        /// The first visual child of type T below parent (depth first), or null.
        /// </summary>
        public T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;
            // Depth first, checking each child before descending into it, so the first match in
            // that order wins.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                    return (T)child;
                T found = FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Places child centred horizontally over owner, at the owner's top edge.
        /// </summary>
        public static void setWindowPositionCenterTop(Window owner, Window child)
        {
            if (owner == null || child == null)
                return;
            // An unset Width is NaN, so the measured width is used instead; that is 0 before the
            // child has been laid out.
            double width = double.IsNaN(child.Width) ? child.ActualWidth : child.Width;
            double ownerLeft = owner.WindowState == WindowState.Maximized ? 0 : owner.Left;
            double ownerTop = owner.WindowState == WindowState.Maximized ? 0 : owner.Top;
            double ownerWidth = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
            child.WindowStartupLocation = WindowStartupLocation.Manual;
            // A maximized owner is treated as sitting at 0,0. For example, an owner at Left 100
            // with width 1200 and a child 400 wide gives a child Left of 100 + 400 = 500.
            child.Left = ownerLeft + (ownerWidth - width) / 2;
            child.Top = ownerTop;
        }

        /// <summary>
        /// Shows a short status text in the marker label and writes it to the log. Safe to call
        /// from any thread.
        /// </summary>
        public void SetMark(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke returns at once; the label updates later on the UI thread.
                Dispatcher.BeginInvoke(new Action(() => SetMark(text)));
                return;
            }
            Utils.LogWrite(LogEventType.Information, "Mark: " + text);
            // Before InitializeComponent the label is null, so only the log entry is written.
            if (lblMarker == null)
                return;
            lblMarker.Content = text;
            lblMarker.Visibility = Visibility.Visible;
        }

        private DispatcherTimer _infoStripTimer;

        /// <summary>
        /// Shows a message in the info strip (lblInfo) for three seconds. Safe to call from any
        /// thread.
        /// </summary>
        public void ShowInfoStripMessage(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ShowInfoStripMessage(message)));
                return;
            }
            Utils.LogWrite(LogEventType.Information, "Info: " + message);
            if (lblInfo == null)
                return;
            lblInfo.Content = message;
            lblInfo.Visibility = Visibility.Visible;
            // The timer is created once and reused by later calls.
            if (_infoStripTimer == null)
            {
                _infoStripTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _infoStripTimer.Tick += (s, args) =>
                {
                    _infoStripTimer.Stop();
                    lblInfo.Visibility = Visibility.Hidden;
                };
            }
            // Stop and Start restart the three seconds, so each new message gets its full time.
            // For example, messages at 0 s and 2 s hide the strip at 5 s.
            _infoStripTimer.Stop();
            _infoStripTimer.Start();
        }

        /// <summary>
        /// Dims (true) or undims (false) the main window behind a modal dialog.
        /// </summary>
        public void BlackOut(bool on)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke, unlike SetMark's BeginInvoke, waits until the shade has changed before
                // returning.
                Dispatcher.Invoke(new Action(() => BlackOut(on)));
                return;
            }
            // The shade of the licence gate (DisableAppFeatures) stays while the features are off.
            if (rctFade != null)
                rctFade.Visibility = (on || (dataGridResults != null && !dataGridResults.IsEnabled)) ? Visibility.Visible : Visibility.Hidden;
        }

        #endregion Start helpers


        #region Start: window settings and deferred deletions

        /// <summary>
        /// Keeps the state of this window's controls (check marks, selections, slider values, the
        /// tag list) in User.config.
        /// </summary>
        private WindowSettings windowSettings;

        /// <summary>
        /// Leaves out values that can not be restored by name (unnamed elements, elements of
        /// other windows) and the playback direction, which always starts forward.
        /// </summary>
        private void WindowSettingsCollectingSetting(object sender, SettingCollectorCancelEventArgs e)
        {
            // Values are restored by element name, so unnamed elements cannot be matched back.
            if (e.Element == null || string.IsNullOrEmpty(e.Element.Name))
            {
                e.Cancel = true;
                return;
            }
            Window owner = Window.GetWindow(e.Element);
            // Elements of other windows would be saved under this window's settings, so they are
            // skipped.
            if (owner != null && owner != this)
            {
                e.Cancel = true;
                return;
            }
            if (e.Element.Name == "chkDirection")
                e.Cancel = true;
        }

        private string ToBeExecutedListPath
        {
            // GetMyDocPath ends with a backslash, so plain concatenation gives a valid file path.
            get { return GetMyDocPath() + "ToBeDeleted.txt"; }
        }

        /// <summary>
        /// A file that could not be deleted now (it was in use) is deleted at the next start.
        /// </summary>
        public void addFilePathToToBeExecutedList(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                // Each call appends one line; a duplicate path is harmless, since the reader below
                // removes repeats.
                File.AppendAllText(ToBeExecutedListPath, path + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "addFilePathToToBeExecutedList: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the files queued by addFilePathToToBeExecutedList; those still in use stay
        /// queued.
        /// </summary>
        private void ClearToBeExecutedList()
        {
            string listPath = ToBeExecutedListPath;
            if (!File.Exists(listPath))
                return;
            List<string> remaining = new List<string>();
            // Blank lines are skipped and each path is handled once; a path that no longer exists
            // counts as done.
            foreach (string path in File.ReadAllLines(listPath).Where(l => l.Trim().Length > 0).Distinct())
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    Utils.LogWrite(LogEventType.Information, "Deleted (queued): " + path);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, "ClearToBeExecutedList: " + path + " " + ex.Message);
                    // A file that still cannot be deleted stays queued for the next run.
                    remaining.Add(path);
                }
            }
            try
            {
                // The list is deleted when everything went through, otherwise rewritten with only
                // the leftovers. For example, three paths with one still locked leave a one-line
                // list.
                if (remaining.Count == 0)
                    File.Delete(listPath);
                else
                    File.WriteAllLines(listPath, remaining);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "ClearToBeExecutedList: " + ex.Message);
            }
        }

        /// <summary>
        /// The news feed read at start (DownloadRSSFeed).
        /// </summary>
        public System.ServiceModel.Syndication.SyndicationFeed notification_feed;

        #endregion Start: window settings and deferred deletions


        #region Record context menus

        /// <summary>
        /// Recording channels: 1 (mono) or 2 (stereo).
        /// </summary>
        private int recordChannels = 2;

        /// <summary>
        /// The context menu of the record switch: mono or stereo recording.
        /// </summary>
        private void SetRecordContext_Chnl()
        {
            ContextMenu menu = new ContextMenu();
            foreach (int channels in new[] { 1, 2 })
            {
                // Tag holds the channel count, and only the entry equal to recordChannels starts
                // checked.
                MenuItem item = new MenuItem { Header = channels == 1 ? "  Record Mono" : "  Record Stereo", IsCheckable = true, IsChecked = channels == recordChannels, Tag = channels };
                item.Click += (s, e) =>
                {
                    // A click on a checkable item toggles its own check first; the loop then
                    // re-checks exactly the entry matching recordChannels, so clicking the checked
                    // entry leaves it checked.
                    recordChannels = (int)((MenuItem)s).Tag;
                    foreach (object o in menu.Items)
                    {
                        MenuItem other = o as MenuItem;
                        if (other != null && other.Tag is int)
                            other.IsChecked = (int)other.Tag == recordChannels;
                    }
                };
                menu.Items.Add(item);
            }
            chkRecord.ContextMenu = menu;
        }

        /// <summary>
        /// Adds the record folder to the record switch's context menu; choosing it asks for a
        /// new folder (default: Recordings in the documents folder).
        /// </summary>
        private void SetRecordContext_Path()
        {
            // Defaults to a Recordings folder in the documents path; the folder is not created
            // here.
            if (wasapiRecordPath == "")
                wasapiRecordPath = GetMyDocPath() + "Recordings";
            // Normally SetRecordContext_Chnl has already made the menu; otherwise a new one is
            // created so the path item still appears.
            if (chkRecord.ContextMenu == null)
                chkRecord.ContextMenu = new ContextMenu();
            MenuItem item = new MenuItem { Header = "  Record Path: " + wasapiRecordPath };
            item.Click += (s, e) =>
            {
                Ookii.Dialogs.Wpf.VistaFolderBrowserDialog dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
                dialog.Description = "Choose the folder for recordings";
                dialog.SelectedPath = wasapiRecordPath;
                // Only a confirmed choice changes the path and the item's header; cancelling keeps
                // both as they were.
                if (dialog.ShowDialog() == true)
                {
                    wasapiRecordPath = dialog.SelectedPath;
                    item.Header = "  Record Path: " + wasapiRecordPath;
                }
            };
            chkRecord.ContextMenu.Items.Add(new Separator());
            chkRecord.ContextMenu.Items.Add(item);
        }

        #endregion Record context menus

        #region Cloud Pack Manager pipe

        /// <summary>
        /// Starts the pipe the Cloud Pack Manager connects to.
        /// </summary>
        private CPMPipeServer CreatePipeServer()
        {
            // The user name in the pipe name gives each Windows user a separate pipe.
            CPMPipeServer pipe = new CPMPipeServer("ElveZo_CPM_" + Environment.UserName);
            pipe.Start();
            return pipe;
        }

        /// <summary>
        /// A named pipe the Cloud Pack Manager connects to. Messages are text lines
        /// "COMMAND:::arg:::..." (BH_LM_COMMAND names); lines pushed while no client is connected
        /// wait in a queue and are sent once it connects.
        /// </summary>
        public class CPMPipeServer : IDisposable
        {
            private readonly string _name;
            /// <summary>
            /// Lines pushed while no client is connected; _lock guards this queue together with
            /// _stream and _writer.
            /// </summary>
            private readonly Queue<string> _pending = new Queue<string>();
            private readonly object _lock = new object();
            private System.IO.Pipes.NamedPipeServerStream _stream;
            private StreamWriter _writer;
            private Thread _thread;
            /// <summary>
            /// Volatile, because Dispose sets it on one thread and Run reads it on the pipe thread.
            /// </summary>
            private volatile bool _stopped;

            public CPMPipeServer(string name)
            {
                _name = name;
            }

            public bool IsConnected
            {
                // All three parts must hold: a writer has been made, the stream still exists, and
                // the client has not gone.
                get { lock (_lock) { return _writer != null && _stream != null && _stream.IsConnected; } }
            }

            public void Start()
            {
                // A background thread does not keep the process alive, so the pipe never blocks
                // the program from exiting.
                _thread = new Thread(Run) { IsBackground = true, Name = "CPMPipeServer" };
                _thread.Start();
            }

            private void Run()
            {
                // Each pass serves one client connection, then makes a fresh stream for the next.
                while (!_stopped)
                {
                    try
                    {
                        // Outbound only, with one instance allowed, so a second program instance
                        // under the same user fails here and retries every second.
                        System.IO.Pipes.NamedPipeServerStream stream = new System.IO.Pipes.NamedPipeServerStream(_name, System.IO.Pipes.PipeDirection.Out, 1);
                        lock (_lock) { _stream = stream; }
                        // Blocks until the companion connects, or until Dispose closes the stream,
                        // which throws into the catch below.
                        stream.WaitForConnection();
                        // Queued lines are flushed under the lock, so PushMessage cannot write
                        // between them and their order is kept.
                        lock (_lock)
                        {
                            _writer = new StreamWriter(stream) { AutoFlush = true };
                            while (_pending.Count > 0)
                                _writer.WriteLine(_pending.Dequeue());
                        }
                        // Polls every 200 ms until the client disconnects or the server stops.
                        while (!_stopped && stream.IsConnected)
                            Thread.Sleep(200);
                    }
                    catch (Exception ex)
                    {
                        // Errors caused by Dispose are not logged; the one-second pause keeps a
                        // failing pipe from looping at full speed.
                        if (!_stopped)
                            Utils.LogWrite(LogEventType.Warning, "CPMPipeServer: " + ex.Message);
                        Thread.Sleep(1000);
                    }
                    finally
                    {
                        // Whatever ended the connection, the writer and stream are cleared so that
                        // PushMessage queues lines until the next client connects.
                        lock (_lock)
                        {
                            _writer = null;
                            if (_stream != null) _stream.Dispose();
                            _stream = null;
                        }
                    }
                }
            }

            public void PushMessage(string message)
            {
                lock (_lock)
                {
                    try
                    {
                        // A line is written at once only while a client is connected.
                        if (_writer != null && _stream != null && _stream.IsConnected)
                        {
                            _writer.WriteLine(message);
                            return;
                        }
                    }
                    catch (IOException ex)
                    {
                        Utils.LogWrite(LogEventType.Warning, "CPMPipeServer.PushMessage: " + ex.Message);
                    }
                    // Queued lines are sent in order at the next connection; nothing limits how
                    // many wait.
                    _pending.Enqueue(message);
                }
            }

            public void Dispose()
            {
                // Set before closing the stream, so Run sees it when WaitForConnection throws,
                // exits its loop and does not log the error.
                _stopped = true;
                lock (_lock)
                {
                    // Lines still in the queue are dropped, not sent.
                    if (_stream != null) _stream.Dispose();
                    _stream = null;
                    _writer = null;
                }
            }
        }

        #endregion Cloud Pack Manager pipe

        #endregion MISC


    }
}
