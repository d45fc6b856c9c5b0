/*
 * Lets the user replace a database that failed compatibility checks: pick an entry from the
 * most-recently-used list, open or create a local SQLite file, upgrade the current one in the
 * background, or quit. Each choice writes the static clsGetConnection fields (whichCon, dbName
 * and, for server entries, address and credentials) and the shared
 * WindowMain.settings.MRUDatabases list, then records the chosen list position in indexDatabase
 * and closes. Opened and selected local files are checked by CheckDatabase, which restores
 * clsGetConnection on failure. Loading darkens the main window with BlackOut(true) and closing
 * undoes it, so those two handlers must stay paired.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ElveZo.Configuration;
using Microsoft.Win32;
using Sid.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using Path = System.IO.Path;
using System.Windows.Interop;

namespace ElveZo
{
    public partial class WindowIncompatibleDatabase : Window
    {
        /// <summary>
        /// Set only by Cancel_Click, so it stays false when the window closes through any other
        /// path.
        /// </summary>
        public bool isCancel = false;
        private readonly WindowMain mainWindowObj;
        /// <summary>
        /// Signature of SetDBLabel, used to queue the label update through the dispatcher in
        /// btnUpgrade_Click.
        /// </summary>
        private delegate void UpdateDBLabelDelegate(String content);
        /// <summary>
        /// Stays -1 until a database is selected, opened, created or upgraded; otherwise it holds a
        /// position in MRUDatabases.
        /// </summary>
        public int indexDatabase = -1;
        public bool showQuitButton = false;
        /// <summary>
        /// Written by InsertDatabaseItem with the full path, or with the "(S)"-prefixed name for a
        /// server database.
        /// </summary>
        public string nameDatabase = "";
        private const int GWL_STYLE = -16; //WPF's Message code for Title Bar's Style
        private const int GWL_EXSTYLE = -20; //WPF's Message code for Title Bar's Extended Style
        private const int WS_SYSMENU = 0x80000; //Title Bar' Context Menu
        private const int WS_EX_DLGMODALFRAME = 0x0001; //Modal Window

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        public WindowIncompatibleDatabase(WindowMain mainwindow)
        {
            // The window handle exists only once SourceInitialized fires, so the style change has
            // to wait for this event rather than run in the constructor.
            this.SourceInitialized += new EventHandler(WindowIncompatibleDatabase_SourceInitialized);

            InitializeComponent();
            // When server databases are enabled, the configured server address and credentials are
            // handed to the main window before the list is bound.
            if (WindowMain.settings.EnableServerDB == 1)
            {
                mainwindow.ConnectAndBindDB(2, WindowMain.settings.strServerIP, WindowMain.settings.strServerUser, WindowMain.settings.strServerPass, false);
            }

            // Items must be empty before ItemsSource is assigned, because WPF throws if a bound
            // ItemsControl already has direct items.
            cmbDBHotSwap.Items.Clear();
            cmbDBHotSwap.ItemsSource = WindowMain.settings.MRUDatabases;
            cmbDBHotSwap.DisplayMemberPath = "Name";
            int index = -1;
            // Case-insensitive search for the current database; for example, if entry 2's path
            // differs from strDatabase only in letter case, entry 2 is preselected, and with no
            // match entry 0 is.
            for (int i = 0; i < WindowMain.settings.MRUDatabases.Count; i++)
            {
                if (WindowMain.settings.MRUDatabases[i].Path.ToLower().CompareTo(WindowMain.settings.strDatabase.ToLower()) == 0)
                {
                    index = i;
                    break;
                }
            }
            cmbDBHotSwap.SelectedIndex = index == -1 ? 0 : index;
            // An empty list leaves nothing to select, so the list and the Select button are
            // disabled.
            if (WindowMain.settings.MRUDatabases.Count == 0)
            {
                btnSelect.IsEnabled = false;
                cmbDBHotSwap.IsEnabled = false;
            }
            mainWindowObj = mainwindow;
            // Shows the database currently held by the global connection, which is the one that
            // failed to load.
            txtDatabasePath.Text = clsGetConnection.dbName;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (showQuitButton == false)
                btnQuit.Visibility = System.Windows.Visibility.Hidden;
            WindowMain.self.BlackOut(true);
            // Shifts the window 100 device-independent units up from the position WPF gave it.
            this.Top = this.Top - 100;
        }

        private void WindowIncompatibleDatabase_SourceInitialized(object sender, EventArgs e)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var value = GetWindowLong(hwnd, GWL_STYLE);
            // Clearing WS_SYSMENU removes the title bar's system menu, and with it the close,
            // minimize and maximize buttons, so the window can only be left through its own
            // buttons.
            SetWindowLong(hwnd, GWL_STYLE, (int)(value & ~WS_SYSMENU)); //removes Title Bar's Context Menu 
        }

        private void cmbDBHotSwap_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cmbDBHotSwapItem item = (cmbDBHotSwapItem)cmbDBHotSwap.SelectedItem;

            // project is not created
            if (item == null || WindowMain.settings.MRUDatabases == null)
                return;

            // file don't exists
            if (!File.Exists(item.Path) && item.type != "s")
            {
                int index = -1;
                for (int i = 0; i < WindowMain.settings.MRUDatabases.Count; i++)
                {
                    if (WindowMain.settings.MRUDatabases[i].Path.ToLower().CompareTo(item.Path.ToLower()) == 0)
                    {
                        index = i;
                        break;
                    }
                }
                if (index != -1)
                {
                    // A missing local file is dropped from the list. Setting SelectedIndex to 0
                    // afterwards can raise this handler again, so the new first entry is checked
                    // in turn.
                    WindowMain.settings.MRUDatabases.RemoveAt(index);
                    cmbDBHotSwap.Items.Refresh();
                    if (WindowMain.settings.MRUDatabases.Count == 0)
                    {
                        btnSelect.IsEnabled = false;
                        cmbDBHotSwap.IsEnabled = false;
                    }
                    else
                    {
                        cmbDBHotSwap.SelectedIndex = 0;
                    }
                }
            }
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            // The Select button is disabled whenever the list is empty, so an item is expected to
            // be selected here.
            cmbDBHotSwapItem co = (cmbDBHotSwapItem)cmbDBHotSwap.SelectedItem;
            if (co.type != "s")
            {
                if (!File.Exists(co.Path))
                {
                    WindowMain.ShowError("Database not found", co.Path);
                    return;
                }
                // CheckDatabase already points the global connection at the file; the next two
                // lines set the same values again.
                if (!CheckDatabase(co.Path))
                    return;
                clsGetConnection.whichCon = "sqlite";
                clsGetConnection.dbName = co.Path;
            }
            else
            {
                // Server entries connect by name with the server address and credentials taken
                // from settings.
                clsGetConnection.whichCon = "cube";
                clsGetConnection.dbName = co.Name;
                clsGetConnection.ipAddress = WindowMain.settings.strServerIP;
                clsGetConnection.userName = WindowMain.settings.strServerUser;
                clsGetConnection.pass = WindowMain.settings.strServerPass;
            }

            // Public, so it can be read after the window has closed.
            this.indexDatabase = this.cmbDBHotSwap.SelectedIndex;

            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.isCancel = true;
            Close();
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            string path = clsGetConnection.dbName;

            if (clsGetConnection.whichCon == "cube")
            {
                // The "(S)" prefix marks the server database when its name is added to the list
                // below.
                path = "(S)" + path;
                if (WindowMain.ShowQuestion("Are you sure you want to Upgrade a Server Database??  This could  affect other users.\r\n\r\nPlease make sure no other clients are connected to the Database you wish to upgrade before you proceed.", "") != TaskDialogResult.Yes)
                {
                    return;
                }
            }

            string tmp = txtDatabasePath.Text;
            UpdateDBLabelDelegate _updateDB = new UpdateDBLabelDelegate(SetDBLabel);
            // Queued at Normal priority, so the label changes after this handler returns, not
            // before the worker starts.
            txtDatabasePath.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, _updateDB, "Upgrading Database....Please Wait...");

            BackgroundWorker upgradeDBWorker = new BackgroundWorker();
            upgradeDBWorker.WorkerSupportsCancellation = false;
            upgradeDBWorker.WorkerReportsProgress = false;
            upgradeDBWorker.DoWork += new DoWorkEventHandler(upgradeDBWorker_UpgradeDB);
            upgradeDBWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(upgradeDBWorker_UpgradeDBCompleted);
            upgradeDBWorker.RunWorkerAsync();

            // Runs at once on the UI thread, without waiting for the upgrade to finish or checking
            // whether it succeeded.
            indexDatabase = InsertDatabaseItem(path);
        }

        public void upgradeDBWorker_UpgradeDB(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread. An exception here reaches the completion handler as
            // e.Error.
            e.Result = mainWindowObj.dbc.upgradeDatabase();
        }

        public void upgradeDBWorker_UpgradeDBCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                WindowMain.ShowError("Upgrade Database", e.Error.Message);
                return;
            }
            // A null or empty result leaves the window open with no message; any other result is
            // shown and the window closes.
            if (!string.IsNullOrEmpty(System.Convert.ToString(e.Result)))
            {
                WindowMain.ShowMessage(LogEventType.Information, "Upgrade Database", "Database Upgrade was Successful!!\r\n\r\n" + e.Result, null);
                this.Close();
            }
        }

        /// <summary>
        /// Points the global connection at the file before opening it; after a failed check
        /// clsGetConnection is set back to its previous database.
        /// </summary>
        private bool CheckDatabase(string strDatabase)
        {
            // Saved so that both failure paths below can put the global connection back as it was.
            string oldDbName = clsGetConnection.dbName;
            string oldWhichCon = clsGetConnection.whichCon;
            using (DatabaseController Dbc = new DatabaseController())
            {
                clsGetConnection.dbName = strDatabase;
                clsGetConnection.whichCon = "sqlite";
                if (!Dbc.Open())
                {
                    WindowMain.ShowError("Couldn't connect to database", strDatabase, "Wrong format or file locked");
                    clsGetConnection.dbName = oldDbName;
                    clsGetConnection.whichCon = oldWhichCon;
                    return false;
                }
                else
                {
                    // The file opened but failed the column check; it is refused just like a file
                    // that could not be opened.
                    if (!Dbc.CheckIsAllColumnsExist())
                    {
                        WindowMain.ShowError("This is also an Incompatible Database!\r\n'Select' a different one or create a 'New' one.", strDatabase, "");
                        clsGetConnection.dbName = oldDbName;
                        clsGetConnection.whichCon = oldWhichCon;
                        return false;
                    }
                }
            }
            // On success, clsGetConnection is left pointing at strDatabase with the "sqlite"
            // connection.
            return true;
        }

        /// <summary>
        /// Static, so it can run without an instance of this window. Any exception is shown as an
        /// error and turned into false.
        /// </summary>
        public static bool CreateDatabase(string path)
        {
            try
            {
                using (DatabaseController Dbc = new DatabaseController())
                {
                    if (!Dbc.Create(path))
                    {
                        WindowMain.ShowError("Couldn't create database", path);
                        return false;
                    }
                    Dbc.Close(1);
                }
            }
            catch (Exception ex)
            {
                WindowMain.ShowError("CreateDatabase", ex.Message);
                return false;
            }
            return true;
        }

        private void Open_Click(object sender_, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Builds LocalApplicationData plus "\ElveZo 5.x\". The second check always appends,
            // because the added folder name never ends in a backslash.
            if (!path.EndsWith("\\"))
                path += "\\";
            path += "ElveZo 5.x";
            if (!path.EndsWith("\\"))
                path += "\\";
            dialog.InitialDirectory = path;
            dialog.Filter = "Database files (*.db)|*.db|All files (*.*)|*.*";
            dialog.FilterIndex = 1;
            dialog.RestoreDirectory = true;
            // Only an existing file can be chosen; CheckDatabase then decides whether it is
            // usable.
            dialog.CheckFileExists = true;
            dialog.DefaultExt = "db";
            dialog.Title = "Open ElveZo Version 5.x SQLite Database";
            bool? result = dialog.ShowDialog();
            if (result != true)
                return;

            if (!CheckDatabase(dialog.FileName))
                return;

            indexDatabase = InsertDatabaseItem(dialog.FileName);
            Close();
        }

        /// <summary>
        /// Returns the list position of dbname. For example, with [A.db, B.db], inserting "b.DB"
        /// finds a case-insensitive match and returns 1; inserting C.db replaces entry 0, giving
        /// [C.db, B.db], and returns 0.
        /// </summary>
        private int InsertDatabaseItem(string dbname)
        {
            int index = -1;
            nameDatabase = dbname;
            for (int i = 0; i < WindowMain.settings.MRUDatabases.Count; i++)
            {
                if (WindowMain.settings.MRUDatabases[i].Path.ToLower().CompareTo(nameDatabase.ToLower()) == 0)
                {
                    index = i;
                    break;
                }
            }
            if (index == -1)
            {
                cmbDBHotSwapItem new_item = new cmbDBHotSwapItem();
                // The display name is the file name only, while Path keeps the full string.
                new_item.Name = Path.GetFileName(nameDatabase);
                new_item.Path = nameDatabase;
                if (WindowMain.settings.MRUDatabases.Count > 0)
                {
                    // A new path takes slot 0, so the entry that was there is dropped rather than
                    // shifted down.
                    WindowMain.settings.MRUDatabases[0] = new_item;
                }
                else
                {
                    WindowMain.settings.MRUDatabases.Add(new_item);
                }
                index = 0;
            }
            return index;
        }
        private void btnCreateNewDB_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!path.EndsWith("\\"))
                path += "\\";
            path += "ElveZo 5.x";
            if (!path.EndsWith("\\"))
                path += "\\";
            dialog.InitialDirectory = path;
            dialog.Filter = "Database files (*.db)|*.db|All files (*.*)|*.*";
            dialog.FilterIndex = 1;
            dialog.RestoreDirectory = true;
            // Lets the user type a name that does not exist yet.
            dialog.CheckFileExists = false;
            dialog.DefaultExt = "db";
            dialog.Title = "Create ElveZo Version 5.x SQLite Database";
            bool? result = dialog.ShowDialog();
            if (result != true)
                return;

            // If creation failed, the path is not added to the MRU list and the dialog stays
            // open.
            if (!CreateDatabase(dialog.FileName))
                return;
            // The new file is not passed through CheckDatabase, and clsGetConnection is not
            // changed here.
            indexDatabase = InsertDatabaseItem(dialog.FileName);
            Close();
        }
        private void SetDBLabel(String content)
        {
            // Runs on the dispatcher thread, which owns the text box.
            txtDatabasePath.Text = content;
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            // This window closes before WindowMain.quit runs, so Window_Closing has already undone
            // the BlackOut.
            Close();
            WindowMain.self.quit(null, null);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // After this window has gone, WindowMain.parentwindowForMsg points back to the main
            // window.
            WindowMain.parentwindowForMsg = WindowMain.self;
        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove lets the window be dragged by any point. It requires the left button to be
            // down, which this handler guarantees.
            DragMove();
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Reverses the BlackOut(true) from Window_Loaded on every close path.
            WindowMain.self.BlackOut(false);
        }

        
    }
}
