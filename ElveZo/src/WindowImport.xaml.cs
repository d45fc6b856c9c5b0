/*
 * Runs the dialog that imports selected folders or files into the database, either as a new named
 * import or by adding paths to existing imports. The constructor with a name list switches the
 * window into add-to-import mode, while the other constructor creates a new import. The group
 * combo box is filled from the database with "(none)" at index 0, and its selection sets idGroup.
 * The import button resolves or creates the import id and then hands the paths to
 * WindowMain.importFiles. Opening the window dims the main window, and closing it restores the
 * main window and saves the shared settings.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Data;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ookii.Dialogs.Wpf;

namespace ElveZo
{
    /// <summary>
    ///     Interaction logic for WindowImport.xaml
    /// </summary>
    public partial class WindowImport : Window
    {
        /// <summary>
        /// Only used when the database opens. Every lookup and insert in btnImport_Click goes
        /// through it.
        /// </summary>
        private readonly DatabaseController _dbc;
        /// <summary>
        /// Names of existing imports that new paths get added to. It is only set by the
        /// add-to-import constructor.
        /// </summary>
        private readonly List<string> _imported_names;
        private readonly WindowMain _main;
        /// <summary>
        /// Group rows from the last BindGroups call. cmbSetGroup_SelectionChanged searches them to
        /// turn a name into an id.
        /// </summary>
        private DataTable groups;
        /// <summary>
        /// Id of the selected group, or 0 when "(none)" is chosen or the name has no single match.
        /// It is passed as text to insertIntoImports.
        /// </summary>
        private int idGroup;
        /// <summary>
        /// Set in btnImport_Click. It is -1 when no import is created or found, or else the id from
        /// the database.
        /// </summary>
        private int idImport;
        /// <summary>
        /// True only for windows built by the add-to-import constructor. It makes btnImport_Click
        /// append paths to an existing import instead of inserting a new one.
        /// </summary>
        private readonly bool isAddToImport;
        /// <summary>
        /// Set by the caller or by btnSelect_Click. Its first entry decides the recent-path
        /// setting, and the list must not be empty for an import to run.
        /// </summary>
        public List<string> paths = new List<string>();

        public WindowImport(DatabaseController dbc, WindowMain main, string labelContent, List<string> imported_names)
        {
            InitializeComponent();
            DataContext = WindowMain.settings;
            _dbc = dbc;
            _main = main;

            BindGroups();
            paths = new List<string>();

            if (!string.IsNullOrEmpty(labelContent))
            {
                lblFolder.Content = labelContent;
            }

            // One name shows that name. Several names show a placeholder. The box is locked in
            // both cases because the target imports are fixed. An empty list leaves the box
            // editable.
            if (imported_names.Count == 1)
            {
                txtImportName.Text = imported_names[0];
                txtImportName.IsEnabled = false;
            }
            else if (imported_names.Count > 1)
            {
                txtImportName.Text = "Multiple Import Names";
                txtImportName.IsEnabled = false;
            }

            ElveZo_Logo_Copy1.Content = "Adding to Import";
            ElveZo_Logo_Copy1.Foreground = new SolidColorBrush(Color.FromArgb(255, 157, 169, 142));

            // Folder picking is greyed out in this mode, so paths must already be filled by the
            // caller.
            btnSelect.IsEnabled = false;
            btnSelect.Opacity = 0.5;

            lblOptional1.Visibility = Visibility.Hidden;
            _imported_names = imported_names;

            Keyboard.Focus(this);
            Keyboard.Focus(txtImportName);

            isAddToImport = true;
        }
        public WindowImport(DatabaseController dbc, WindowMain main, string labelContent = "")
        {
            InitializeComponent();
            DataContext = WindowMain.settings;
            _dbc = dbc;
            _main = main;

            BindGroups();
            paths = new List<string>();

            if (!string.IsNullOrEmpty(labelContent))
            {
                lblFolder.Content = labelContent;
            }

            Keyboard.Focus(this);
            Keyboard.Focus(txtImportName);
        }

        /// <summary>
        /// Rebuilds the group combo box from the database and selects the group whose name matches
        /// newName without regard to case, or "(none)". The counter i starts at 1 because "(none)"
        /// is inserted at index 0 after the loop, which pushes every group down one place. With
        /// groups A, B, C and newName "b", j becomes 2, and index 2 holds B after the insert.
        /// </summary>
        public void BindGroups(string newName = "")
        {
            var j = 0;
            var i = 1;
            cmbSetGroup.Items.Clear();
            // If the database does not open, groups keeps its old table and the list holds only
            // "(none)".
            if (_dbc.Open())
            {
                var dt = _dbc.readGroupNamesOnly();
                groups = dt;
                foreach (DataRow row in dt.Rows)
                {
                    var _cbi = new ComboBoxItem();
                    _cbi.Content = Convert.ToString(row["GroupName"]);

                    cmbSetGroup.Items.Add(_cbi);
                    if (Convert.ToString(row["GroupName"]).ToLower().Equals(newName.ToLower()))
                    {
                        j = i;
                    }
                    i++;
                }
            }

            var cbi = new ComboBoxItem();
            cbi.Content = "(none)";
            cmbSetGroup.Items.Insert(0, cbi);

            if (j > 0)
            {
                cmbSetGroup.SelectedIndex = j;
            }
            else
            {
                cmbSetGroup.SelectedIndex = 0;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Checks for paths, warns about imports with several roots, checks INSERT rights, then
        /// resolves idImport in one of two ways. It creates a new import or appends to the first
        /// matching existing one. It then starts the file import. The window closes on every path
        /// except the early returns for no paths and a duplicate name.
        /// </summary>
        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            var ImportName = txtImportName.Text.Trim();

            if (paths.Count == 0)
            {
                lblFolder.Content = "No Folder Selected!!";
                SystemSounds.Beep.Play();
                return;
            }

            string filepath = lblFolder.Content.ToString();
            
            // The label reads "Multiple" when the caller passed several roots.
            if (filepath.Contains("Multiple") && txtImportName.Text.Length > 0)
            {
                SystemSounds.Beep.Play();
                MessageBox.Show("FYI: Creating an 'Import' without a single Root folder, like you are about to do, will prevent the ability to use the the 'Rescan' function!  8)");
            }

            var cbi = (ComboBoxItem) cmbSetGroup.SelectedItem;
            var groupName = Convert.ToString(cbi.Content) == "(none)" ? "" : Convert.ToString(cbi.Content);

            if (_main.ChkPrevileges("INSERT", _dbc, true))
            {
                if (!isAddToImport)
                {
                    // An empty name creates no import row, and the files are imported under id -1.
                    if (ImportName != "")
                    {
                        // Checks whether an import with this name already exists, so that two
                        // imports never share a name.
                        if (_dbc.CheckGroupOrImportExist(ImportName.Trim(), false))
                        {
                            SystemSounds.Beep.Play();
                            MessageBox.Show("An Import named '" + ImportName.Trim() +
                                            "' already exists!\nPlease choose another name!");
                            return;
                        }

                        idImport = _dbc.insertIntoImports(ImportName, paths, idGroup.ToString(), WindowMain.settings.useDriveId, true);

                        _main.ReadImports();
                    }
                    else
                    {
                        idImport = -1;
                    }
                }

                else
                {
                    // Names that resolve to -1 are skipped, and only the first id found gets the
                    // new paths.
                    var act_ids = new List<int>();

                    foreach (var item in _imported_names)
                    {
                        var act_id = _dbc.GetImportIDFromName(item);
                        if (act_id != -1)
                        {
                            act_ids.Add(act_id);
                        }
                    }
                    if (act_ids.Count > 0)
                    {
                        idImport = act_ids[0];

                        var currentPaths = _dbc.GetImportFolderPathById(idImport);
                        // The new paths are joined onto the stored value with commas. For example,
                        // "C:\a" plus ["D:\b","E:\c"] becomes "C:\a,D:\b,E:\c".
                        currentPaths += "," + string.Join(",", paths.ToArray());

                        _dbc.UpdateFolderPathOfImportTableByID(idImport, currentPaths);
                    }
                    else
                    {
                        idImport = -1;
                    }
                }

                if (idImport != 0)
                {
                    var windowMainImportRecentPath = paths[0];

                    
                    // If the first path is a file and not a folder, its containing directory is
                    // stored as the recent path. btnSelect_Click later opens the folder dialog
                    // there.
                    System.IO.FileAttributes fa = System.IO.File.GetAttributes(paths[0]);
                    if((fa & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
                    {
                        System.IO.FileInfo file = new System.IO.FileInfo(paths[0]);
                        windowMainImportRecentPath = file.DirectoryName;
                    }

                    WindowMain.settings.ImportRecentPath = windowMainImportRecentPath;
                    // Tells WindowMain that the import came from this window before importFiles
                    // runs.
                    WindowMain.self.isFromImportWindow = true;

                    _main.groupName = groupName;
                    _main.importFiles(paths, this, idImport);
                    WindowMain.self.treeImports.IsExpanded = true;
                }
            }
            ImportName = "";
            Close();
        }

        private void btnCreateGroup_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var w = new WindowGroupColors(this);
            w.ShowDialog();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        public void ShowDialog(Window owner)
        {
            Owner = owner;
            ShowDialog();
        }

#pragma warning restore 1591

        /// <summary>
        /// Dims the main window and syncs the radio buttons and menu checks with the saved
        /// settings.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowMain.self.BlackOut(true);
            txtBlockMoreInfo.Visibility = Visibility.Hidden;
            txtImportName.Focus();

            if(WindowMain.settings.useDriveId == 0)
            {
                rbDriveLetters.IsChecked = true;
            }
            else
            {
                rbHardDriveID.IsChecked = true;
            }

            // The handlers are attached after the first radio state is set, so that assignment
            // does not run them through these subscriptions.
            rbDriveLetters.Checked += rbDriveLetters_Checked;
            rbHardDriveID.Checked += rbHardDriveID_Checked;


            mnuRemoveDuplicates.IsChecked = WindowMain.settings.removeDuplicates;

            mnuDecapDescriptions.IsChecked = WindowMain.settings.decapDescriptions;

            // Long-path support shows as checked only when the system supports it, it is turned
            // on, and the saved setting is set. Otherwise the item is unchecked, and it is also
            // disabled when there is no support.
            if(Utils.isLongPathsSupported)
            {
                mnuLongPathsSupport.IsEnabled = true;
                if (Utils.longPathsEnabled)
                {
                    mnuLongPathsSupport.IsChecked = WindowMain.settings.LongPathsEnabled;
                }
                else
                {
                    mnuLongPathsSupport.IsChecked = false;
                }
            }
            else
            {
                mnuLongPathsSupport.Header = "Long paths support disabled";
                mnuLongPathsSupport.IsChecked = false;
                mnuLongPathsSupport.IsEnabled = false;
            }
        }

        private void rbHardDriveID_Checked(object sender, RoutedEventArgs e)
        {
            if (rbHardDriveID.IsChecked == true)
            {
                WindowMain.settings.useDriveId = 1;
            }
        }

        private void rbDriveLetters_Checked(object sender, RoutedEventArgs e)
        {
            if (rbDriveLetters.IsChecked == true)
            {
                WindowMain.settings.useDriveId = 0;
            }
        }

        /// <summary>
        /// Opens the folder dialog at the last import path if one is saved. A chosen folder
        /// replaces paths with that single folder. Cancelling changes only the label and keeps the
        /// earlier paths.
        /// </summary>
        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            var d = new VistaFolderBrowserDialog();
            d.Description = "Select a Folder to Import into the Current Database";
            d.ShowNewFolderButton = false;
            if (!string.IsNullOrEmpty(WindowMain.settings.ImportRecentPath))
            {
                d.SelectedPath = WindowMain.settings.ImportRecentPath;
            }
            if (d.ShowDialog() == true)
            {
                lblFolder.Content = "Selected Folder: " + d.SelectedPath;
                paths = new List<string> { d.SelectedPath };
            }
            else
            {
                lblFolder.Content = "Select a Folder to Import...";
            }
        }

        /// <summary>
        /// Maps the chosen name to idGroup by filtering the groups table. Single quotes are doubled
        /// so that names such as O'Neil do not break the filter text. Zero matches, several
        /// matches, or no table all give 0.
        /// </summary>
        private void cmbSetGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cbi = (ComboBoxItem)cmbSetGroup.SelectedItem;
            if (cbi != null && groups != null)
            {
                var groupName = Convert.ToString(cbi.Content) == "(none)" ? "" : Convert.ToString(cbi.Content);
                var ray = groups.Select("groupname='" + groupName.Replace("'", "''") + "'");
                if (ray.Length == 1)
                {
                    idGroup = Convert.ToInt32(ray[0]["idGroup"]);
                    return;
                }
            }
            idGroup = 0;
        }

        private void cmbColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Each of these menu handlers writes the item's checked state back to the shared settings,
        /// which are saved when the window closes.
        /// </summary>
        private void mnuRemoveDuplicates_Checked(object sender, RoutedEventArgs e)
        {
            if (mnuRemoveDuplicates != null)
            {
                mnuRemoveDuplicates.IsChecked = true;
            }
            WindowMain.settings.removeDuplicates = mnuRemoveDuplicates.IsChecked;
        }
        private void mnuRemoveDuplicates_Unchecked(object sender, RoutedEventArgs e)
        {
            if (mnuRemoveDuplicates != null)
            {
                mnuRemoveDuplicates.IsChecked = false;
            }

            WindowMain.settings.removeDuplicates = mnuRemoveDuplicates.IsChecked;
        }
        /// <summary>
        /// Restores the main window and saves the settings, including the toggles changed here,
        /// together with the main window's grids.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WindowMain.self.BlackOut(false);
            WindowMain.settings.SaveSettings(WindowMain.self.dataGridResults, WindowMain.self.dgdDetails, WindowMain.self.dgdBrowser);
        }
        private void mnuDecapDescriptions_Checked(object sender, RoutedEventArgs e)
        {
            if (mnuDecapDescriptions != null)
            {
                mnuDecapDescriptions.IsChecked = true;
            }

            WindowMain.settings.decapDescriptions = mnuDecapDescriptions.IsChecked;
        }
        private void mnuDecapDescriptions_Unchecked(object sender, RoutedEventArgs e)
        {
            if (mnuDecapDescriptions != null)
            {
                mnuDecapDescriptions.IsChecked = false;
            }

            WindowMain.settings.decapDescriptions = mnuDecapDescriptions.IsChecked;
        }
        private void btnSettingsMetadata_Click(object sender, RoutedEventArgs e)
        {
            var w = new WindowChunks
            {
                bTop = true
            };
            w.ShowDialog(this);
        }
        /// <summary>
        /// When the system has no long-path support, the item is forced back to unchecked, so the
        /// setting can only become true where it is supported.
        /// </summary>
        private void mnuLongPathsSupport_Checked(object sender, RoutedEventArgs e)
        {
            if (Utils.isLongPathsSupported)
            {
                mnuLongPathsSupport.IsChecked = true;
            }
            else
            {
                mnuLongPathsSupport.IsChecked = false;
            }
            WindowMain.settings.LongPathsEnabled = mnuLongPathsSupport.IsChecked;
        }
        private void mnuLongPathsSupport_Unchecked(object sender, RoutedEventArgs e)
        {
            mnuLongPathsSupport.IsChecked = false;
            WindowMain.settings.LongPathsEnabled = mnuLongPathsSupport.IsChecked;
        }
        private void imageInfo_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            txtBlockMoreInfo.Visibility = Visibility.Visible;
        }
        private void imageInfo_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            txtBlockMoreInfo.Visibility = Visibility.Hidden;
        }
    }
}
